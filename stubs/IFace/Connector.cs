// Stand-in for the host's connectors: each service registers its one server, and clients in the
// same process connect to it.
namespace Ixvera.IFace
{
    public abstract class Connector<TServer> where TServer : class
    {
        private static volatile TServer mServer;

        public static void RegisterServer(TServer server)
        {
            mServer = server;
        }

        public static void UnregisterServer()
        {
            mServer = null;
        }

        /// <summary>
        /// Gives the registered server, or null when none is registered.
        /// </summary>
        public static TServer Connect()
        {
            return mServer;
        }
    }
}

namespace Ixvera.IFace.Auditi
{
    public sealed class AuditServiceConnector : Connector<IAuditService>
    {
    }
}

namespace Ixvera.IFace.Accounti
{
    public sealed class AccountServiceConnector : Connector<IAccountService>
    {
    }
}
