// Stand-in for the controller's AA authentication service (another part of the controller) and
// its connector: the host registers one AAService, a client connects, registers and takes the
// password handler from its session.
using System.Collections.Generic;

namespace Ixvera.IFace.Aai
{
    /// <summary>
    /// Handles the passwords of local users. The AA configuration part only keeps the handler it
    /// is given and calls nothing on it, so the interface has no members here.
    /// </summary>
    public interface IPasswordHandler
    {
    }

    /// <summary>
    /// A client's registration with the AA service.
    /// </summary>
    public interface IServerSession
    {
        IPasswordHandler GetPasswordHandler();

        void Unregister();
    }

    public interface IAAService
    {
        IServerSession RegisterClient(string clientName);
    }

    /// <summary>
    /// Holds the one AA service of the process.
    /// </summary>
    public sealed class AAServiceConnector : Connector<IAAService>
    {
    }

    /// <summary>
    /// The AA service: it keeps its registered clients and gives every session the service's one
    /// password handler, which stays usable after the session is unregistered.
    /// </summary>
    public class AAService : IAAService
    {
        private readonly object mLock = new object();
        private readonly List<Session> mSessions = new List<Session>();
        private readonly IPasswordHandler mPasswordHandler = new PasswordHandler();

        public IServerSession RegisterClient(string clientName)
        {
            var session = new Session(this, clientName);
            lock (mLock)
            {
                mSessions.Add(session);
            }
            return session;
        }

        private void Unregister(Session session)
        {
            lock (mLock)
            {
                mSessions.Remove(session);
            }
        }

        private sealed class Session : IServerSession
        {
            private readonly AAService mService;
            private readonly string mClientName;

            public Session(AAService service, string clientName)
            {
                mService = service;
                mClientName = clientName;
            }

            public IPasswordHandler GetPasswordHandler()
            {
                return mService.mPasswordHandler;
            }

            public void Unregister()
            {
                mService.Unregister(this);
            }
        }

        private sealed class PasswordHandler : IPasswordHandler
        {
        }
    }
}
