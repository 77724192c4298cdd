/*
 * Forwards audit requests from one named client to a shared AuditServer, one IServerSession method
 * per audited event. The session keeps only the client name and the server reference, and each
 * method passes its arguments through unchanged, usually after a Trace3 line. GetAuditlogFile is
 * the only method that catches exceptions. Every other method lets a server exception reach the
 * caller.
 */
using Ixvera.Proglibs.Dus;

using System;
using System.Collections.Generic;

using Ixvera.IFace.Auditi;

/// <summary>
/// Each instance stands for one client of the server. All state and all logging work live in
/// AuditServer, so changing how an event is recorded means changing the server, not this class.
/// </summary>
class AuditServerSession : IServerSession {
    /// <summary>
    /// Set once in the constructor. Every method, Unregister included, goes through this reference.
    /// </summary>
    private readonly AuditServer mAuditServer;

    /// <summary>
    /// The private setter means the name is fixed for the life of the session.
    /// </summary>
    public string ClientName { get; private set; }

    /// <summary>
    /// The trace runs before the fields are assigned. The name is stored exactly as given, with no
    /// check.
    /// </summary>
    public AuditServerSession(AuditServer auditServer, string clientName) {
        Dus.Trace3(string.Format("AuditServerSession constructed for {0}", clientName));
        this.ClientName = clientName;
        this.mAuditServer = auditServer;
    }

    /// <summary>
    /// Passes this session object itself to UnregisterClient. Nothing in this class is cleared, so
    /// ClientName and the server reference stay set afterwards.
    /// </summary>
    public void Unregister() {
        mAuditServer.UnregisterClient(this);
    }

    public void ClearAuditlog(UserIdentification requestedBy) {
        // The trace reads requestedBy.UserPrincipalName, so a null requestedBy throws here before
        // the server is called.
        Dus.Trace3("Clear audit log request for user: " + requestedBy.UserPrincipalName);
        mAuditServer.ClearAuditlog(requestedBy);
    }

    /// <summary>
    /// Any exception from the server is reported through Dus.NonFatalException and turned into
    /// FileResult.Error, so callers always get a result value and never an exception.
    /// </summary>
    public FileResult GetAuditlogFile(UserIdentification requestedBy, string filepath) {
        Dus.Trace3("Get audit log request for user: " + requestedBy.UserPrincipalName);
        try {
            return mAuditServer.GetAuditlogFile(requestedBy, filepath);
        } catch (Exception e) {
            Dus.NonFatalException(e);
            return FileResult.Error;
        }
    }

    /// <summary>
    /// The user argument is dereferenced for the trace, so it must be non-null. The same holds for
    /// LogLogout.
    /// </summary>
    public void LogLogin(UserIdentification user, string warnings, EventOutcome outcome) {
        Dus.Trace3("Log login request for user: " + user.UserPrincipalName);
        mAuditServer.LogLogin(user, warnings, outcome);
    }

    public void LogLogout(UserIdentification user, EventOutcome outcome) {
        Dus.Trace3("Log logout request for user: " + user.UserPrincipalName);
        mAuditServer.LogLogout(user, outcome);
    }

    public void LogEditUserPassword(UserIdentification requestedBy, EventOutcome outcome) {
        // The outcome is appended through its ToString text, so the trace shows the enum value's
        // name.
        Dus.Trace3("Log edit User password: successful=" + outcome);
        mAuditServer.LogEditUserPassword(requestedBy, outcome);
    }

    public void LogSendUserPasswordResetEmail(string emailAddress, UserIdentification requestedBy, EventOutcome outcome) {
        // Only the requesting host address is traced. The email address goes to the server but is
        // not written to the trace.
        Dus.Trace3("Log Send User Password Reset Email. RequestingHostname=" + requestedBy.HostAddress);
        mAuditServer.LogSendUserPasswordResetEmail(emailAddress, requestedBy, outcome);
    }

    /// <summary>
    /// Like the next several methods, this one traces an empty message and forwards its arguments
    /// without recording them in the trace.
    /// </summary>
    public void LogActionTriggered(UserIdentification requestedBy, EventOutcome outcome, string actionId) {
        Dus.Trace3("");
        mAuditServer.LogActionTriggered(requestedBy, outcome, actionId);
    }

    public void LogReinstallationConfirmed() {
        Dus.Trace3("");
        mAuditServer.LogReinstallationConfirmed();
    }

    public void LogIntegrityGuardTriggered() {
        Dus.Trace3("");
        mAuditServer.LogIntegrityGuardTriggered();
    }

    public void LogSystemSecureWipe(UserIdentification requestedBy) {
        Dus.Trace3("");
        mAuditServer.LogSystemSecureWipe(requestedBy);
    }

    public void LogSystemReinstalled(ReinstallReason reason) {
        Dus.Trace3("");
        mAuditServer.LogSystemReinstalled(reason);
    }

    public void LogConfigurationChanged(UserIdentification requestedBy, List<ChangedItem> items) {
        Dus.Trace3("");
        mAuditServer.LogConfigurationChanged(requestedBy, items);
    }

    /// <summary>
    /// No trace here. The server time arrives as a string and is forwarded unparsed together with
    /// the severity.
    /// </summary>
    public void LogRawMessage(string rawMessage, string serverTime, EventSeverity severity) {
        mAuditServer.LogRawMessage(rawMessage, serverTime, severity);
    }

    public void LogPasswordChange(UserIdentification user, EventOutcome outcome) {
        mAuditServer.LogPasswordChange(user, outcome);
    }

    /// <summary>
    /// Every LogEdit*Configuration method takes the same four arguments in the same order. This is
    /// the only one of them that traces before forwarding.
    /// </summary>
    public void LogEditDomainConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        Dus.Trace3("Log edit domain configuration");
        mAuditServer.LogEditDomainConfiguration(requestedBy, name, action, outcome);
    }

    /// <summary>
    /// From here to the end, each method forwards straight to the same-named server method with no
    /// trace and no exception handling.
    /// </summary>
    public void LogEditUserConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditUserConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditOperatorPanelConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditOperatorPanelConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditGroupConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditGroupConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditWorkflowConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditWorkflowConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditHotfolderConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditHotfolderConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditRemoteManagerConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditRemoteManagerConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditBackups(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditBackups(requestedBy, name, action, outcome);
    }

    public void LogEditSystemUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditSystemUpdates(requestedBy, name, action, outcome);
    }

    public void LogEditRemoteUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditRemoteUpdates(requestedBy, name, action, outcome);
    }

    public void LogEditWindowsUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditWindowsUpdates(requestedBy, name, action, outcome);
    }

    /// <summary>
    /// Both the item and its status are plain strings, passed as given.
    /// </summary>
    public void LogSystemStatusChanged(string item, string status) {
        mAuditServer.LogSystemStatusChanged(item, status);
    }

    /// <summary>
    /// Reports one job and its new status. No user is attached, unlike LogJobAction.
    /// </summary>
    public void LogJobStatusChanged(Job item, JobStatus status) {
        mAuditServer.LogJobStatusChanged(item, status);
    }

    /// <summary>
    /// The list reference itself is handed to the server, so any later change to that list by the
    /// caller is visible through it.
    /// </summary>
    public void LogJobAction(UserIdentification requestedBy, List<Job> items, JobAction action) {
        mAuditServer.LogJobAction(requestedBy, items, action);
    }

    public void LogEditSecureDocboxConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditSecureDocboxConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditCopyDestinationConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditCopyDestinationConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditScanProfilesConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditScanProfilesConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditSmbConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditSmbConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditFontConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditFontConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditTrustedCertificates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditTrustedCertificates(requestedBy, name, action, outcome);
    }

    public void LogEditIpsecConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditIpsecConfiguration(requestedBy, name, action, outcome);
    }

    public void LogEditWebdavConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome) {
        mAuditServer.LogEditWebdavConfiguration(requestedBy, name, action, outcome);
    }
}
