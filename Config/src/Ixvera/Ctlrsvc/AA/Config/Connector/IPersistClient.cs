using Ixvera.IFace.Aai;
using Ixvera.IFace.Auditi;
using Ixvera.IFace.Userlogin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Ixvera.Ctlrsvc.AA.Config.Connector
{
    /// <summary>
    /// This class is a proxy for AA configurations.
    /// </summary>
    public interface IPersistClient : IDisposable
    {
        /// <summary>
        /// Retreives the entries stored in the SMTP server table
        /// </summary>
        /// <param name="filter">Optional filter that returns matching for all entries (*).</param>
        /// <returns>A list of all entries contained in the SMTP server table.</returns>
        List<EmailRecipient> GetEmailAddresses(string filter, bool onlyCheckUserId);

        /// <summary>
        /// Reads and parses the emailaddresses in remlocal0 as csv to transform the persisted data to a format that can be used by various applications and services.
        /// </summary>
        /// <returns>A DataTimet containing all the email addresses split into <see cref="DataRow"/> elements.</returns>
        CsvTable GetEmailAddressList();

        /// <summary>
        /// Writes the contents of <paramref name="table"/> to the emailaddresses in remlocal0.
        /// </summary>
        /// <param name="table">The table which should be persisted as emailaddresses.</param>
        void SetEmailAddressList(CsvTable table);

        /// <summary>
        /// Adds a group to the group table
        /// </summary>
        /// <param name="groupToAdd">The group to add</param>
        /// <returns>The result of the command</returns>
        EditGroupResult AddGroup(Group groupToAdd);

        /// <summary>
        /// Updates a group in the group table
        /// </summary>
        /// <param name="groupToUpdate">The group to update</param>
        /// <returns>The result of the command</returns>
        EditGroupResult UpdateGroup(Group groupToUpdate);

        /// <summary>
        /// Get the system serial number
        /// </summary>
        string GetProductSerialNumber();

        /// <summary>
        /// Gets the One-time password expiration time in seconds 
        /// </summary>
        int GetOtpExpirationTimeInSeconds();

        /// <summary>
        /// Retreives the list of local users
        /// </summary>
        /// <returns>The list</returns>
        List<LocalUser> GetLocalUsers();

        /// <summary>
        /// Gets the current authentication mode
        /// </summary>
        /// <returns>The current auth mode</returns>
        AuthenticationMode GetAuthenticationMode();

        /// <summary>
        /// Sets the current authentication mode
        /// </summary>
        /// <param name="mode">The authentication mode to use</param>
        void SetAuthenticationMode(AuthenticationMode mode);

        /// <summary>
        /// Gets whether chat specific session expiration timers are in use
        /// </summary>
        /// <returns>If true then chat specific timers are used</returns>
        bool GetUserSessionExpirationTimersEnabled();

        /// <summary>
        /// Sets whether chat specific session expiration timers are to be used
        /// </summary>
        /// <param name="enabled">If true then chat specific timers are to be used</param>
        void SetUserSessionExpirationTimersEnabled(bool enabled);

        /// <summary>
        /// Gets user session expiry timeout
        /// </summary>
        /// <returns>User session expiry timeout</returns>
        int GetUserSessionExpirationTimer();

        /// <summary>
        /// Sets the chat client session expiration timer
        /// </summary>
        /// <param name="timeout">The timeout of a chat client session expires (in seconds)</param>
        void SetUserSessionExpirationTimer(int timeout);

        /// <summary>
        /// Deletes a list of groups from the table of groups
        /// </summary>
        /// <param name="groupIds">IDs of groups to remove</param>
        void RemoveGroups(List<int> groupIds);

        /// <summary>
        /// Sets the password handler
        /// </summary>
        /// <param name="passwordHandler">The password handler</param>
        void SetPasswordHandler(IPasswordHandler passwordHandler);

        /// <summary>
        /// Sets the audit server session.
        /// </summary>
        /// <param name="audiServerSession"></param>
        void SetAuditServerSession(Ixvera.IFace.Auditi.IServerSession audiServerSession);

        /// <summary>
        /// Retreives the list of groups
        /// </summary>
        /// <returns>The list of groups</returns>
        List<Group> GetGroups();

        /// <summary>
        /// Adds a user to the user table
        /// </summary>
        /// <param name="userToAdd">The user to update</param>
        /// <returns>The result of the command</returns>
        /// <exception cref="System.ArgumentException">Thrown if required parameters are missing</exception>
        EditUserResult AddUser(LocalUser userToAdd);

        /// <summary>
        /// Updates user password.
        /// </summary>
        /// <param name="userId">User ID to update.</param>
        /// <param name="oneWayEncryptedNewPassword">Password to update.</param>
        void UpdateUserPassword(int userId, string oneWayEncryptedNewPassword);

        /// <summary>
        /// Updates a user in the user table
        /// </summary>
        /// <param name="userToUpdate">The user to update</param>
        /// <returns>The result of the command</returns>
        EditUserResult UpdateUser(LocalUser userToUpdate);

        /// <summary>
        /// Deletes a list of users from the users table
        /// </summary>
        /// <param name="userIds">IDs of users to remove</param>
        void RemoveUsers(List<int> userIds);

        /// <summary>
        /// Set the group a user will be a member of.
        /// </summary>
        /// <param name="userId">The userId of the user to set group membership for.</param>
        /// <param name="memberOfGroups">The list of groups (userId's) the user shall be a member of</param>
        /// <returns></returns>
        EditGroupMembershipResult SetUserGroupMembership(int userId, List<int> memberOfGroups);

        /// <summary>
        /// Set the users a group shall have as members.
        /// </summary>
        /// <param name="groupId">The group to set users for.</param>
        /// <param name="usersInGroup">A list of userIds that shall be a member of a group.</param>
        /// <param name="usersRemovedFromGroup">The list of userIds that was removed from the group, sent to caller for proper notifications to be sent.</param>
        /// <returns></returns>
        EditGroupMembershipResult SetGroupMembers(int groupId, List<int> usersInGroup, out List<int> usersRemovedFromGroup);

        /// <summary>
        /// Returns whether SMB file sharing is enabled; SetSmbFilesharingEnabled changes it.
        /// </summary>
        bool GetSmbFilesharingEnabled();

        /// <summary>
        /// Returns whether WebDAV file sharing is enabled; SetWebdavFilesharingEnabled changes it.
        /// </summary>
        bool GetWebdavFilesharingEnabled();

        /// <summary>
        /// Returns the IDs of the groups the given user belongs to; the counterpart of
        /// SetUserGroupMembership.
        /// </summary>
        List<int> GetUserGroupMembership(int id);

        /// <summary>
        /// Returns the privileges of the given groups, looked up by group ID.
        /// </summary>
        IEnumerable<Privilege> GetGroupPrivileges(List<int> groupIds);

        /// <summary>
        /// Returns the privileges of the given users, looked up by user ID.
        /// </summary>
        IEnumerable<Privilege> GetUserPrivileges(List<int> userIds);

        /// <summary>
        /// Gets if users should be auto-disabled after too many failed logon attempts.
        /// </summary>
        /// <returns>True if users should be auto-disabled.</returns>
        bool GetDisableUserAfterTooManyFailedPasswordAttempts();

        /// <summary>
        /// Get userid of a user.
        /// </summary>
        /// <param name="user">The UserId of the user whos UserID to get</param>
        /// <param name="found">true if the UserID was found in the database</param>
        /// <returns>the userid</returns>
        int GetUserId(UserLoginId user, out bool found);

        /// <summary>
        /// Get the password of a user
        /// </summary>
        /// <param name="userId">The id of the user to get password of</param>
        /// <returns>The encrypted password</returns>
        string GetEncryptedUserPassword(int userId);

        /// <summary>
        /// Get the FullUserName of a user
        /// </summary>
        /// <param name="userId">User to get FullUserName of</param>
        /// <returns>the FullUserName of the user</returns>
        string GetFullUserName(int userId);

        /// <summary>
        /// Get the E-mail address of a user
        /// </summary>
        /// <param name="userId">User to get e-mail address of</param>
        /// <returns>the E-mail address of the user</returns>
        string GetEmailAddress(int userId);

        /// <summary>
        /// Gets the timestamp when a user password was changed
        /// </summary>
        /// <param name="userId">User to check</param>
        /// <returns>The time when the password was changed</returns>
        DateTime GetPasswordTimestamp(int userId);

        /// <summary>
        /// Get the groups privileges
        /// </summary>
        /// <param name="fullyQualifiedDomainName">Domain Name of the user this should apply to</param>
        /// <param name="memberOfGroups">The groups</param>
        /// <returns>The privileges</returns>
        List<Privilege> GetGroupPrivileges(string fullyQualifiedDomainName, List<string> memberOfGroups);

        /// <summary>
        /// Get the maximum number of failed password attempts
        /// </summary>
        /// <returns>The maxinmum number of failed attempts</returns>
        int GetMaxNofFailedPasswordAttempts();

        /// <summary>
        /// Checks if an user account is enabled.
        /// </summary>
        /// <param name="userId">User to check.</param>
        /// <returns>True if the user account is enabled.</returns>
        bool IsAccountEnabled(int userId);

        /// <summary>
        /// Gets an local user.
        /// </summary>
        /// <param name="userId">Id of the user to get.</param>
        /// <returns>User object.</returns>
        LocalUser GetLocalUser(int userId);

        /// <summary>
        /// Gets if the specified user was validated with One-time password
        /// </summary>
        /// <param name="userId">The user id</param>
        /// <returns>If true then the user loggout in from chat, required a One-time password </returns>
        bool UseOneTimePassword(int userId);

        /// <summary>
        /// Disable an account for a given userid
        /// </summary>
        /// <param name="userId">User to disable</param>
        void DisableAccount(int userId);

        /// <summary>
        /// Enable or disable auto-disable users after a given number of failed logon-attempts.
        /// </summary>
        /// <param name="enabled">If one should force auto-disablingof users.</param>
        void SetDisableUserAfterTooManyFailedPasswordAttempts(bool enabled);

        /// <summary>
        /// Set the maximum number of failed password attempts before auto-disabling a user.
        /// </summary>
        /// <param name="max">The new value.</param>
        void SetMaxNofFailedPasswordAttempts(int max);

        /// <summary>
        /// Set if the system should check the complexity of new and changed passwords
        /// </summary>
        /// <param name="enabled">If password complexity should be checked</param>
        void SetCheckPasswordComplexityEnabled(bool enabled);

        /// <summary>
        /// Get if passwords should be checked for compexity
        /// </summary>
        /// <returns>If password complexity should be checked</returns>
        bool GetCheckPasswordComplexityEnabled();

        /// <summary>
        /// Set if the system should check that new and changed passwords only contains printable (typable) characters
        /// </summary>
        /// <param name="enabled">If we should check for typable</param>
        void SetCheckPasswordTypableEnabled(bool enabled);

        /// <summary>
        /// Check if passwords should be checked typable
        /// </summary>
        /// <returns>If passwords should be checked typable</returns>
        bool GetCheckPasswordTypableEnabled();

        /// <summary>
        /// Sets min length for a valid password.
        /// </summary>
        /// <param name="minLength">min length.</param>
        void SetPasswordMinLength(int minLength);

        /// <summary>
        /// Gets min length for a valid password.
        /// </summary>
        /// <returns>Returns the min length.</returns>
        int GetPasswordMinLength();

        /// <summary>
        /// Sets if password mixing is required.
        /// </summary>
        /// <param name="required">If password mixing is required on passwords.</param>
        void SetPasswordRequireMixed(bool required);

        /// <summary>
        /// Gets if password mixing is required.
        /// </summary>
        /// <returns>Returns if mixing is required on passwords.</returns>
        bool GetPasswordRequireMixed();

        /// <summary>
        /// Sets how much digits required for a valid password.
        /// </summary>
        /// <param name="minDigits">The required number of digits.</param>
        void SetPasswordMinDigits(int minDigits);

        /// <summary>
        /// Gets how much digits required for a valid password.
        /// </summary>
        /// <returns>return the min number of digits.</returns>
        int GetPasswordMinDigits();

        /// <summary>
        /// Sets the min number of special charactres for a valid password.
        /// </summary>
        /// <param name="minSpecial">the required number of special charactres.</param>
        void SetPasswordMinSpecial(int minSpecial);

        /// <summary>
        /// Gets the min number of special charactres for a valid password.
        /// </summary>
        /// <returns>Returns the min number of special charactres.</returns>
        int GetPasswordMinSpecial();

        /// <summary>
        /// Sets the min password warning time to trigger password_warning_age = 5.
        /// </summary>
        /// <param name="warnAgeDays">the min warning age.</param>
        void SetPasswordWarnAgeDays(int warnAgeDays);

        /// <summary>
        /// Gets the min password warning time to trigger password_warning_age = 5.
        /// </summary>
        /// <returns>Returns the min warning age.</returns>
        int GetPasswordWarnAgeDays();

        /// <summary>
        /// Remove e-mail addresses to the SMTP server table.
        /// </summary>
        /// <param name="addresses">List of addresses to remove.</param>
        void DeleteEmailAddresses(List<EmailRecipient> addresses);

        /// <summary>
        /// Add e-mail addresses to the SMTP server table.
        /// </summary>
        /// <param name="addresses">List of addresses to add.</param>
        void AddEmailAddresses(List<EmailRecipient> addresses);

        /// <summary>
        /// Get the SAM-ID in the SAM Manager Integration section
        /// </summary>
        /// <returns>The SAM-ID</returns>
        int GetSamId(int userId);

        /// <summary>
        /// Returns the SAM-only authentication setting.
        /// </summary>
        bool GetSamOnlyAuthentication();
        /// <summary>
        /// Returns the license binding type for the given user as an aaLicenseBindingType value.
        /// </summary>
        aaLicenseBindingType GetSamBindingType(int UserId);

        /// <summary>
        /// The cluster key is stored and returned in encrypted form; SetEncryptedClusterKey expects
        /// the same form.
        /// </summary>
        string GetEncryptedClusterKey();
        void SetEncryptedClusterKey(string clusterKey);

        /// <summary>
        /// Returns the cluster name; SetClusterName replaces it.
        /// </summary>
        string GetClusterName();
        void SetClusterName(string clusterName);

        /// <summary>
        /// Returns the hardware hash of the controller.
        /// </summary>
        string GetControllerHardwareHash();

        /// <summary>
        /// Sets whether job owners must be fully qualified; GetRequireFullyQualifiedJobOwner reads
        /// it back.
        /// </summary>
        void SetRequireFullyQualifiedJobOwner(bool b);
        bool GetRequireFullyQualifiedJobOwner();

        /// <summary>
        /// Retreives a mapping of all the domains from the REM registry.
        /// </summary>
        /// <returns>A Dictionary containing of mapping of all known domains.</returns>
        Dictionary<int, Domain> GetDomainsFromRem();

        /// <summary>
        /// Deletes a specified domain from the REM registry.
        /// </summary>
        /// <param name="domainsToDelete">The list of domains that should be deleted.</param>
        void DeleteDomainsOnRem(List<int> domainsToDelete);

        /// <summary>
        /// Inserts a domain to the REM registry and updates the registry key idx for all domains.
        /// </summary>
        /// <param name="id">The id of the domain to save</param>
        /// <param name="domain">The domain to save</param>
        void SaveDomainOnRem(int id, Domain domain);

        /// <summary>
        /// Set SMB fileshare enabled status
        /// </summary>
        /// <param name="filesharingEnabled">new status</param>
        void SetSmbFilesharingEnabled(bool filesharingEnabled);

        /// <summary>
        /// Set WebDAV fileshare enabled status
        /// </summary>
        /// <param name="filesharingEnabled">new status</param>
        void SetWebdavFilesharingEnabled(bool filesharingEnabled);

        /// <summary>
        /// Add new hotfolder
        /// </summary>
        /// <param name="folderId">Id of the folder associated with the hotfolder</param>
        /// <param name="hotfolderName">Name of the hotfolder</param>
        /// <param name="workflowName">Workflow to run on the hotfolder</param>
        /// <param name="restrictToGroupId">Restrict access to this group</param>
        void AddHotfolder(int folderId, string hotfolderName, string workflowName, int? restrictToGroupId);

        /// <summary>
        /// Update hotfolder
        /// </summary>
        /// <param name="folderId">Id of the folder associated with the hotfolder</param>
        /// <param name="hotfolderName">Name of the hotfolder</param>
        /// <param name="workflowName">Workflow to run on the hotfolder</param>
        /// <param name="restrictToGroupId">Restrict access to this group</param>
        void UpdateHotfolder(int folderId, string hotfolderName, string workflowName, int? restrictToGroupId);

        /// <summary>
        /// Delete hotfolder
        /// </summary>
        /// <param name="hotfolderId">Is of the folder the hotfolder is associated with</param>
        void DeleteHotfolder(int hotfolderId);

        /// <summary>
        ///  Get and call back for every saved hotfolder.
        ///  The call back takes the folder id full path to the hotfolder, name and workflow as the parameters.
        /// </summary>
        /// <param name="hotfolderRetreived">Will be called once for every hotfolder</param>
        /// <returns>The number of hotfolders calledback.</returns>
        int GetAllHotfolders(Action<int, string, string, int?> hotfolderRetreived);

        /// <summary>
        /// Set the ID of the Group to use for unknown SmartCard groups if feature is enabled
        /// </summary>
        /// <param name="groupId">The ID of the group from <see cref="AddGroup"/> or <see cref="GetGroups"/></param>
        void SetGroupForUnknownSmartCardGroups(int groupId);

        /// <summary>
        /// Returns the ID of the currently configured Unknown SmartCard group
        /// </summary>
        /// <returns>The ID of the currently configured Unknown SmartCard group</returns>
        int GetGroupForUnknownSmartCardGroups();

        /// <summary>
        /// Returns whether the feature for using an Unknwon group is enabled
        /// </summary>
        /// <returns>Whether or not the feature is enabled</returns>
        bool GetEnableGroupForUnknownSmartCardGroups();

        /// <summary>
        /// Set whether or not the feature for using an Unknown group is enabled.<br/>
        /// Changes to properties of the group will not change any settings of this.
        /// </summary>
        /// <param name="enabled">Whether or not the feature should be enabled</param>
        void SetEnableGroupForUnknownSmartCardGroups(bool enabled);

        /// <summary>
        /// Get whether require SmartCard to include a PIN-code
        /// </summary>
        /// <returns>Whether or not SmartCards must include a PIN-code</returns>
        bool GetEnableSmartCardPinCode();

        /// <summary>
        /// Set whether SmartCards must include a PIN-code when authenticating.
        /// This will replace the current settings.
        /// </summary>
        /// <param name="enabled">Whether or not SmartCards must include a PIN-code</param>
        void SetEnableSmartCardPinCode(bool enabled);

        /// <summary>
        /// Get whether require NfcCard to include a PIN-code
        /// </summary>
        /// <returns>Whether or not NfcCards must include a PIN-code</returns>
        bool GetEnableNfcCardPinCode();

        /// <summary>
        /// Get whether require NfcCard to include a PIN-code. This will replace the current settings.
        /// </summary>
        /// <param name="enabled"></param>
        void SetEnableNfcCardPinCode(bool enabled);
    }
}
