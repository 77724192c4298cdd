using System;
using Ixvera.IFace.Aai;
using Ixvera.IFace.Cosi;
using Ixvera.IFace.Auditi;
using Ixvera.Proglibs.Dus;
using Ixvera.Ctlrsvc.AA.Config.Connector;

namespace Ixvera.Ctlrsvc.AA.Config
{
    /// <summary>
    /// Singleton module that wires the AA configuration to its services.
    /// </summary>
    public class AAConfigModule : IDisposable
    {

        /// <summary>
        /// Lazily created by Instance(); there is no locking, so two threads calling Instance() at
        /// the same time for the first time can each build a separate module.
        /// </summary>
        static AAConfigModule _mAAConfigModule = null;
        Connector.IPersistClient mRem;
        Ixvera.IFace.Cosi.IServerSession _mCosSession;
        ICos _mCosServer;
        Ixvera.IFace.Auditi.IServerSession _mAuditServerSession;

        /// <summary>
        /// Being AAConfigModule a singleton, it is instantiated through Instance().
        /// </summary>
        private AAConfigModule()
        {
        }

        public static AAConfigModule Instance()
        {
            if (_mAAConfigModule == null)
            {
                _mAAConfigModule = new AAConfigModule();
            }
            return _mAAConfigModule;
        }

        public void Init()
        {
            Dus.Trace1("initModule", "DUS");
            // mRem must exist before Connect(), which hands it the password handler and the audit
            // session, so Init() has to run first.
            mRem = new PersistClient();
            AAConfigurationConnector.SetAAConfiguration(mRem);
		    Dus.Trace1("initModule", "DUS");
        }

        public void Connect()
        {
            // Program id under which this module registers with the configuration service.
            string myProgramId = "aa2";
            IAAService aaService = AAServiceConnector.Connect();
            Dus.Assert(aaService != null, "Could not connect to AA Service", "DUS");

            // The session is held only long enough to fetch the password handler and is
            // unregistered straight after, so the handler given to mRem has to stay usable once
            // the session is gone.
            Ixvera.IFace.Aai.IServerSession session = aaService.RegisterClient("AAConfigModule");
            Dus.Assert(session != null, "Could Register to AA Service", "DUS");
            mRem.SetPasswordHandler(session.GetPasswordHandler());
            session.Unregister();
            // A failure while connecting to the configuration or audit service is reported as
            // fatal instead of being thrown to the caller.
            try
            {
                _mCosServer = CosConnector.Connect();
                _mCosSession = _mCosServer.RegisterClient(myProgramId);

                IAuditService auditService = AuditServiceConnector.Connect();
                _mAuditServerSession = auditService.RegisterClient("AA Server");
                mRem.SetAuditServerSession(_mAuditServerSession);
            }
            catch (Exception e)
            {
                Dus.FatalException(e, "DUS");
            }
        }

        /// <summary>
        /// Tears down what Connect() set up for the configuration service. It dereferences
        /// _mCosSession and _mAuditServerSession, so it assumes Connect() got as far as
        /// registering with the audit service.
        /// </summary>
        public void Disconnect()
        {
            AAConfigurationConnector.ClearAAConfiguration();
            _mCosSession.UnregisterClient();
            _mCosSession = null;
            _mCosServer = null;
            _mAuditServerSession.Unregister();
            _mAuditServerSession = null;
        }

        public void Terminate()
        {
        }


        #region "DISPOSE METHOD"

        /// <summary>
        /// Exposes the Dispose interface for this instance.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
