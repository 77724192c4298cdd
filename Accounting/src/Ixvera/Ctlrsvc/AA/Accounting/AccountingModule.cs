/*
 * Hosts the accounting server in the lifecycle of the Module base class. Init creates the
 * AccountingServer and InfraRegister registers it with AccountServiceConnector. Register, Connect,
 * Prepare and Disconnect forward to the server's matching handlers, and Terminate unregisters and
 * releases it. Each step confirms to the base class only after its own work is done.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Pri2;
using Ixvera.IFace.Accounti;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    public class AccountingModule : Module
    {
        /// <summary>
        /// Null before Init and after Terminate; the forwarding steps use it without a null check.
        /// </summary>
        private AccountingServer mAccountingServer;

        public AccountingModule()
        {
            Dus.Trace2("Construct AccountingModule");
        }

        protected override void Init()
        {
            Dus.Trace2("Init AccountingServer");
            mAccountingServer = new AccountingServer();
            ConfirmInit();
            Dus.Trace2("Server initialized");
        }

        protected override void InfraRegister()
        {
            Dus.Trace2("InfraRegister AccountingServer");
            // The connector learns of the server here, before Register calls the server's own
            // OnRegister.
            AccountServiceConnector.RegisterServer(mAccountingServer);
            ConfirmInfraRegister();
            Dus.Trace2("Server infraregistered");
        }

        protected override void Register()
        {
            Dus.Trace2("Register AccountingServer");
            mAccountingServer.OnRegister();
            ConfirmRegister();
            Dus.Trace2("Server registered");
        }

        protected override void Connect()
        {
            Dus.Trace2("Connect AccountingServer");
            mAccountingServer.OnConnect();
            ConfirmConnect();
            Dus.Trace2("Server connected");
        }

        protected override void Prepare()
        {
            Dus.Trace2("Prepare AccountingServer");
            mAccountingServer.SendInitialUpdates();
            ConfirmPrepare();
            Dus.Trace2("Server prepared");
        }

        protected override void Disconnect()
        {
            Dus.Trace2("Disconnect AccountingServer");
            // Disconnect leaves the server registered; unregistering happens only in Terminate.
            mAccountingServer.OnDisconnect();
            ConfirmDisconnect();
        }

        protected override void Terminate()
        {
            Dus.Trace2("Terminate AccountingServer");
            // Unregistered before the field is cleared, while the module still holds the server.
            AccountServiceConnector.UnregisterServer();
            mAccountingServer = null;
            ConfirmTerminate();
        }
    }
}
