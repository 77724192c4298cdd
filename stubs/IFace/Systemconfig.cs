// Stand-in for the controller's system configuration: the controller serial number, read from the
// persist store, and the accounting licence, which is not granted unless a test's own call sets it.
using System.Linq;
using Ixvera.IFace.Persisti;

namespace Ixvera.IFace.Systemconfig
{
    public interface ILicenseConfig
    {
        bool IsAccountingLicensed();
    }

    public interface IControllerConfig
    {
        int GetSerialnumberInDigits();
    }

    public interface IServerSession
    {
        ILicenseConfig GetLicenseConfiguration();
        IControllerConfig GetControllerConfiguration();
        void UnregisterClient();
    }

    public interface ISystemConfig
    {
        IServerSession RegisterClient(string name);
    }

    public class SystemConfig : ISystemConfig, IServerSession, ILicenseConfig, IControllerConfig
    {
        private volatile bool mAccountingLicensed;

        public IServerSession RegisterClient(string name)
        {
            return this;
        }

        public ILicenseConfig GetLicenseConfiguration()
        {
            return this;
        }

        public IControllerConfig GetControllerConfiguration()
        {
            return this;
        }

        public void UnregisterClient()
        {
        }

        public bool IsAccountingLicensed()
        {
            return mAccountingLicensed;
        }

        /// <summary>
        /// For tests only: grants or withdraws the accounting licence.
        /// </summary>
        public void SetAccountingLicensed(bool licensed)
        {
            mAccountingLicensed = licensed;
        }

        public int GetSerialnumberInDigits()
        {
            bool exists;
            var session = PersistConnector.Connect().RegisterClient("SystemConfig");
            var systemConfig = session.GetRoot().GetChildResourceByPath("RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG", out exists);
            string serial = exists ? systemConfig.GetStringAttribute(127) : null;
            session.UnregisterClient();
            string digits = new string((serial ?? "").Where(char.IsDigit).ToArray());
            return digits.Length == 0 ? 0 : int.Parse(digits);
        }
    }

    public sealed class SystemConfigConnector : Connector<ISystemConfig>
    {
    }
}
