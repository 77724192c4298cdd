// Stand-in for the controller's AA authentication service (another part of the controller) and
// its connector: the host registers one AAService, a client connects, registers and takes the
// password handler from its session.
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
    /// The AA service: every session gets the service's one password handler, which stays usable
    /// after the session is unregistered.
    /// </summary>
    public class AAService : IAAService
    {
        private readonly IPasswordHandler mPasswordHandler = new PasswordHandler();

        public IServerSession RegisterClient(string clientName)
        {
            return new Session(mPasswordHandler);
        }

        private sealed class Session : IServerSession
        {
            private readonly IPasswordHandler mPasswordHandler;

            public Session(IPasswordHandler passwordHandler)
            {
                mPasswordHandler = passwordHandler;
            }

            public IPasswordHandler GetPasswordHandler()
            {
                return mPasswordHandler;
            }

            public void Unregister()
            {
            }
        }

        private sealed class PasswordHandler : IPasswordHandler
        {
        }
    }
}
