// Stand-in for the host's audit interface library: the types a client of the audit service and
// the audit service itself exchange.
using System.Collections.Generic;
using Ixvera.IFace.Persisti;

namespace Ixvera.IFace.Auditi
{
    public enum EventOutcome { Success, Failure }

    public enum ActionDetail { Add, Edit, Delete }

    public enum EventSeverity { Ignore, Low, Medium, High, Critical }

    public enum FileResult { Success, Error }

    public enum JobAction { Print, Delete, Move, Hold, Release }

    public enum JobStatus { Printed, Deleted, Aborted, Stopped }

    public enum ReinstallReason { Upgrade, Downgrade, WindowsUpdate, Recovery }

    public class UserIdentification
    {
        public string UserPrincipalName { get; set; }
        public string HostAddress { get; set; }
    }

    public class Job
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
    }

    public class ChangedItem
    {
        public string Item { get; set; }
        public string NewValue { get; set; }
        public EventOutcome Outcome { get; set; }
    }

    public interface ISettings
    {
        PossibleValues GetPossibleValues(string key);
        List<SettingItem> GetSetting(List<string> keys);
        void SetSetting(List<SettingItem> items);
    }

    public interface IAuditService
    {
        IServerSession RegisterClient(string name);
        ISettings GetSettingsServer(string name);
    }

    public interface IServerSession
    {
        void Unregister();
        void ClearAuditlog(UserIdentification requestedBy);
        FileResult GetAuditlogFile(UserIdentification requestedBy, string filepath);
        void LogLogin(UserIdentification user, string warnings, EventOutcome outcome);
        void LogLogout(UserIdentification user, EventOutcome outcome);
        void LogEditUserPassword(UserIdentification requestedBy, EventOutcome outcome);
        void LogSendUserPasswordResetEmail(string emailAddress, UserIdentification requestedBy, EventOutcome outcome);
        void LogActionTriggered(UserIdentification requestedBy, EventOutcome outcome, string actionId);
        void LogReinstallationConfirmed();
        void LogIntegrityGuardTriggered();
        void LogSystemSecureWipe(UserIdentification requestedBy);
        void LogSystemReinstalled(ReinstallReason reason);
        void LogConfigurationChanged(UserIdentification requestedBy, List<ChangedItem> items);
        void LogRawMessage(string rawMessage, string serverTime, EventSeverity severity);
        void LogPasswordChange(UserIdentification user, EventOutcome outcome);
        void LogEditDomainConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditUserConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditOperatorPanelConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditGroupConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditWorkflowConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditHotfolderConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditRemoteManagerConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditBackups(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditSystemUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditRemoteUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditWindowsUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogSystemStatusChanged(string item, string status);
        void LogJobStatusChanged(Job item, JobStatus status);
        void LogJobAction(UserIdentification requestedBy, List<Job> items, JobAction action);
        void LogEditSecureDocboxConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditCopyDestinationConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditScanProfilesConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditSmbConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditFontConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditTrustedCertificates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditIpsecConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
        void LogEditWebdavConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome);
    }
}
