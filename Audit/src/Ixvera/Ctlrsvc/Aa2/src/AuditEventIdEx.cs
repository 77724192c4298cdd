/*
 * Enumerates the kinds of audit event: service lifecycle, log state and transfer, logins and
 * passwords, configuration edits, and job and system status changes.
 */
namespace Ixvera.Ctlrsvc.Aa2.src 
{
    public enum AuditEventIdEx
    {
        /// <summary>
        /// Members take implicit values counting up from zero, so ServiceStarted is 0, Login is 14
        /// and EditWebdavConfiguration is 48.
        /// </summary>
        ServiceStarted,
        ServiceStartedUncontrolled,
        ServiceStopped,
        LogCorrupted,
        EventOverwritten,
        LogTransferred,
        ExportConnectionUnreachable,
        ExportConnectionEstablished,
        Extended,
        SystemSecureWipe,
        HansiplastConfirmed,
        Full,
        LogCleared,
        LogRetrieved,
        Login,
        Logout,
        SendUserPasswordResetEmail,
        EditUserPassword,
        PasswordChange,
        HansiPlastReasonUpgrade,
        HansiPlastReasonDowngrade,
        HansiPlastReasonRecovery,
        HansiPlastReasonWindowsUpdate,
        EditDomainConfiguration,
        EditUserConfiguration,
        EditOperatorPanelConfiguration,
        EditWorkflowConfiguration,
        EditHotfolderConfiguration,
        EditGroupConfiguration,
        EditRemoteManagerConfiguration,
        EditBackups,
        EditSystemUpdates,
        EditRemoteUpdates,
        EditWindowsUpdates,
        ActionTriggered,
        ConfigurationChanged,
        Raw,
        JobAction,
        JobStatusChanged,
        SystemStatusChanged,
        EditCopyDestinationConfiguration,
        EditScanProfilesConfiguration,
        EditFontConfiguration,
        EditSecureDocboxConfiguration,
        EditSmbConfiguration,
        EditTrustedCertificatesConfiguration,
        EditIpsecConfiguration,
        IntegrityGuardTriggered,
        /// <summary>
        /// Add new members after this one, because inserting one earlier shifts the numeric value
        /// of every member that follows.
        /// </summary>
        EditWebdavConfiguration
    }
    
}
