/*
 * Connects to the system configuration service, registers under the client name
 * "AccountingServer", and caches the license and controller configuration objects that the session
 * returns. OnConnect must run before the query methods, which assert that their cached object is
 * set. OnDisconnect unregisters the session and drops the connection references.
 */
using Ixvera.IFace.Systemconfig;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    public class AccountingSystemConfigClient
    {
        ISystemConfig mSystemConfigServer;
        IServerSession mSystemConfigServerSession;
        ILicenseConfig mLicenseConfig;
        IControllerConfig mControllerConfig;

        internal AccountingSystemConfigClient()
        {
            Dus.Trace2("");
        }

        internal void OnConnect()
        {
            Dus.Trace2("Register as SystemConfigI client");

            mSystemConfigServer = SystemConfigConnector.Connect();
            // The returned session is the source of both configuration objects, so it has to exist
            // before the two lines below read them.
            mSystemConfigServerSession = mSystemConfigServer.RegisterClient("AccountingServer");
            mLicenseConfig = mSystemConfigServerSession.GetLicenseConfiguration();
            mControllerConfig = mSystemConfigServerSession.GetControllerConfiguration();
        }

        internal void OnDisconnect()
        {
            mSystemConfigServerSession.UnregisterClient();

            mSystemConfigServerSession = null;
            mSystemConfigServer = null;
            mLicenseConfig = null;
        }

        internal bool IsAccountingLicensed()
        {
            // Catches calls made before OnConnect, or after OnDisconnect has cleared the cached
            // license configuration.
            Dus.Assert(mLicenseConfig != null, "mLicenseConfig cannot be null");
            return mLicenseConfig.IsAccountingLicensed();
        }

        internal int GetSerialnumberInDigits()
        {
            Dus.Assert(mControllerConfig != null, "mControllerConfig cannot be null");
            return mControllerConfig.GetSerialnumberInDigits();
        }
    }
}
