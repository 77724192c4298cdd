/*
 * Reads and writes the access configuration kept in a persistence server's resource tree. This
 * covers email recipients, local users and groups with their memberships and privileges, password
 * and session policy values, directory domain definitions, smart-card and cluster settings, and
 * hotfolders. The constructor connects, registers one session, caches handles to the resources it
 * uses most, then seeds the user and group ID cursors from the highest stored IDs. Public methods
 * translate between interface types and stored resources through paired Get/Set accessors,
 * Read/Write record helpers and enum switches. Group membership is stored on each user record as a
 * child list of group IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Ixvera.IFace.Aai;
using Ixvera.IFace.Persisti;
using Ixvera.IFace.Userlogin;
using Ixvera.Ctlrsvc.AA.Config.Connector;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.Proglibs.Dus;
using static Ixvera.ctlrsvc.Persist.Types.Attributes;

namespace Ixvera.Ctlrsvc.AA.Config
{
    /// <summary>
    /// Holds one registered session for its whole lifetime. Calls go through it synchronously, and
    /// only the domain methods take a lock.
    /// </summary>
    public class PersistClient : IPersistClient, IDisposable
    {
        /// <summary>
        /// Four hours (14400 / 3600). GetOtpExpirationTimeInSeconds returns this constant as is; it
        /// is not read from the store.
        /// </summary>
        const int OTP_EXPIRATION_TIME_IN_SECONDS = 14400;

        /// <summary>
        /// Serializes the domain list methods. C# locks are reentrant, so SaveDomainOnRem can call
        /// CreateNewDomainResource, which locks the same object again, without deadlocking.
        /// </summary>
        private readonly object mDomainsLock = new object();

        /// <summary>
        /// One-to-one map from the stored authentication mode to the interface mode. Each value
        /// appears once, so SetAuthenticationMode can search it backwards and find a unique key.
        /// </summary>
        private readonly Dictionary<RemAuthenticationModeTypeEnum, AuthenticationMode> mAuthenticationModePersist2Aai = new Dictionary<RemAuthenticationModeTypeEnum, AuthenticationMode>{{RemAuthenticationModeTypeEnum.network, AuthenticationMode.NETWORK},{RemAuthenticationModeTypeEnum.local, AuthenticationMode.LOCAL},{RemAuthenticationModeTypeEnum.mixed, AuthenticationMode.MIXED}};
        private IPersist mPersistServer;
        /// <summary>
        /// Set in the constructor and cleared by Dispose; every lookup by path and every
        /// CreateResource call goes through it.
        /// </summary>
        private Ixvera.IFace.Persisti.IServerSession mPersistServerSession;
        /// <summary>
        /// Cached handle to the RES_AA node; the policy, cluster and smart-card accessors read and
        /// write its attributes directly.
        /// </summary>
        private readonly IResource mAaSettings;
        private readonly IResource mAccountingSettings;
        private readonly IResource mCtlrsvcSettings;
        /// <summary>
        /// Parent of all user account records, each keyed by its ATTR_RUID value.
        /// </summary>
        private readonly IResource mUserList;
        /// <summary>
        /// Parent of all group records, each keyed by its ATTR_LGID value; privileges live in a
        /// child list under each group.
        /// </summary>
        private readonly IResource mGroupList;
        /// <summary>
        /// Holds the file-sharing switches and the controller hardware hash.
        /// </summary>
        private readonly IResource mServicesSettings;
        /// <summary>
        /// Domain records keyed by ATTR_DOMAIN_KEY; the domain methods read and change it only
        /// while holding mDomainsLock.
        /// </summary>
        private readonly IResource mDomainsList;
        /// <summary>
        /// Hotfolder records keyed by ATTR_FOLDER_ID, with an optional ATTR_LGID group restriction.
        /// </summary>
        private readonly IResource mHotfolderList;
        /// <summary>
        /// Lets Dispose run its teardown only once.
        /// </summary>
        private bool mDisposed;
        private IPasswordHandler mPasswordHandler;
        private Ixvera.IFace.Auditi.IServerSession mAuditServerSession;
        /// <summary>
        /// Cursor for user ID allocation. It starts at the highest stored RUID and moves to each ID
        /// that GetNextFreeUserId hands out, so the next search begins just past it.
        /// </summary>
        private int mLastUsedUserId;
        /// <summary>
        /// Cursor for group ID allocation, kept the same way as mLastUsedUserId by
        /// GetNextFreeGroupId.
        /// </summary>
        private int mLastUsedGroupId;

        public PersistClient()
        {
            // The connection must exist before the next line registers the "AA" session that every
            // later lookup uses.
            mPersistServer = PersistConnector.Connect();
            mPersistServerSession = mPersistServer.RegisterClient("AA");

            bool success;
            // Each path names resources from the root of the tree, separated by slashes; the
            // handles found here are kept for the object's lifetime.
            mAccountingSettings = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_AA/RES_ACCOUNTING_SETTINGS", out success);
            mAaSettings = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_AA", out success);
            mCtlrsvcSettings = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS", out success);
            mGroupList = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_USER_GROUPS", out success);
            mUserList = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_USER_ACCOUNTS", out success);
            mServicesSettings = mPersistServerSession.GetResourceByPath("RES_SERVICES_SETTINGS", out success);
            Dus.Assert(success);
            mDomainsList = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_LIST_DOMAINS", out success);
            Dus.Assert(success);
            mHotfolderList = mPersistServerSession.GetResourceByPath("RES_DP_SETTINGS/RES_LIST_HOTFOLDERS", out success);
            Dus.Assert(success, "Could not find Hotfolder Resource List");

            // The cursors are seeded only after mUserList and mGroupList are assigned, since the
            // Max helpers read them. Enumerable.Max throws InvalidOperationException if a list has
            // no children.
            mLastUsedUserId = GetMaxUserId();
            Dus.Trace3(
                "mLastUsedUserId = "
                + mLastUsedUserId);

            mLastUsedGroupId = GetMaxGroupId();
            Dus.Trace3(
                "mLastUsedGroupId = "
                + mLastUsedGroupId);
        }

        /// <summary>
        /// Projects every user's RUID and takes the largest. Example: users with RUIDs 1, 4 and 2
        /// give 4, so the first allocation probes 5.
        /// </summary>
        private int GetMaxUserId()
        {
            return mUserList.GetAllChildResources().Select(res => res.GetIntAttribute((int)ATTR_RUID)).Max();
        }

        /// <summary>
        /// Same as GetMaxUserId over the groups' LGIDs.
        /// </summary>
        private int GetMaxGroupId()
        {
            return mGroupList.GetAllChildResources().Select(res => res.GetIntAttribute((int)ATTR_LGID)).Max();
        }

        /// <summary>
        /// Rejects null through Dus.Assert and keeps the handler in a field.
        /// </summary>
        public void SetPasswordHandler(IPasswordHandler handler)
        {
            Dus.Assert(handler != null, "Passwordhandler not initialized");
            mPasswordHandler = handler;
        }

        /// <summary>
        /// Rejects null through Dus.Assert and keeps the audit session in a field.
        /// </summary>
        public void SetAuditServerSession(Ixvera.IFace.Auditi.IServerSession audiServerSession)
        {
            Dus.Assert(audiServerSession != null, "AudiServerSession not initialized");
            mAuditServerSession = audiServerSession;
        }

        /// <summary>
        /// Looks up the email list by path on each call rather than caching it. It keeps the
        /// entries that MatchesFilter accepts and turns each into an EmailRecipient. No match gives
        /// an empty list.
        /// </summary>
        public List<EmailRecipient> GetEmailAddresses(string filter, bool onlyCheckUserId)
        {
            Dus.Trace2(string.Format("Getting email addresses for filter '{0}'",
                filter));
            bool success;
            var emailAddresses = mPersistServerSession.GetResourceByPath(
                "RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_EMAILS",
                out success);
            Dus.Assert(success);
            return emailAddresses.GetAllChildResources()
                .Where(r => MatchesFilter(r, filter, onlyCheckUserId))
                .Select(r => CreateEmailRecipient(r))
                .ToList();
        }

        /// <summary>
        /// An entry matches when its RUID equals the filter exactly. Unless onlyCheckUserId is set,
        /// it also matches when its address or its comment contains every word of the filter.
        /// Example: with onlyCheckUserId true, filter "12" matches only RUID "12", not an entry
        /// whose address merely contains 12.
        /// </summary>
        private bool MatchesFilter(IResource r, string filter, bool onlyCheckUserId)
        {
            return HasFullFilterMatch(r, ATTR_EMAIL_RUID, filter) ||
                (!onlyCheckUserId && HasPartialFilterMatch(r, ATTR_EMAIL, filter)) ||
                (!onlyCheckUserId && HasPartialFilterMatch(r, ATTR_EMAIL_COMMENT, filter));
        }

        /// <summary>
        /// Case-insensitive word match. Both sides are upper-cased and commas count as spaces, and
        /// each word must occur somewhere in the value, in any order. An entry without the
        /// attribute never matches.
        /// </summary>
        private bool HasPartialFilterMatch(IResource res, Ixvera.ctlrsvc.Persist.Types.Attributes attrId,
            string filter)
        {
            if (!res.HasAttribute((int)attrId))
            {
                Dus.Trace3(string.Format("RES_EMAIL with RUID {0} does not match filter on {1} because attribute is not present",
                    res.GetStringAttribute((int)ATTR_EMAIL_RUID), attrId.ToString()));
                return false;
            }
            var resourceValue = res.GetStringAttribute((int)attrId).ToUpper();
            // Collects the distinct whitespace characters in the filter so each word can be
            // trimmed of them.
            var whitespaceInFilter = filter.Where(c => Char.IsWhiteSpace(c)).Distinct().ToArray();
            // Split() with no arguments splits on any whitespace and keeps empty strings between
            // adjacent separators. Example: "smith, john" becomes "SMITH  JOHN" and then SMITH, an
            // empty word, and JOHN.
            var filterWords = filter.Replace(",", " ").ToUpper().Split().Select(x => x.Trim(whitespaceInFilter)).ToList();
            // An empty word is contained in any string, so it never rejects; an empty filter
            // therefore matches every entry that has the attribute. Example: JOHN.SMITH@HOST
            // contains both SMITH and JOHN, so it matches.
            var matchesFilter = filterWords.TrueForAll(resourceValue.Contains);
            Dus.Trace3(string.Format("RES_EMAIL with {2} value {0} {1} match filter", resourceValue,
                matchesFilter ? "does" : "does not", attrId.ToString()));
            return matchesFilter;
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the attribute text with the whole filter.
        /// MatchesFilter uses it for the RUID, so user IDs never match partially.
        /// </summary>
        private bool HasFullFilterMatch(IResource r, Ixvera.ctlrsvc.Persist.Types.Attributes attrId, string filter)
        {
            bool matchesFilter = r.GetStringAttribute((int)attrId).Equals(filter);
            Dus.Trace3(string.Format("RES_EMAIL with RUID {0} {1} match filter on {2}", r.GetStringAttribute((int)ATTR_EMAIL_RUID),
                matchesFilter ? "does" : "does not", attrId.ToString()));
            return matchesFilter;
        }

        /// <summary>
        /// Falls back to the address as display name when no comment is stored.
        /// GetCorrespondingResource rebuilds the display name the same way when matching recipients
        /// for deletion.
        /// </summary>
        private EmailRecipient CreateEmailRecipient(IResource r)
        {
            var email = r.GetStringAttribute((int)ATTR_EMAIL);
            var emailRecipient = new EmailRecipient
            {
                UserId = r.GetStringAttribute((int)ATTR_EMAIL_RUID),
                EmailAdddress = email,
                UserDisplayName = r.HasAttribute((int)ATTR_EMAIL_COMMENT) ? 
                    r.GetStringAttribute((int)ATTR_EMAIL_COMMENT) : email
            };
            Dus.Trace2(string.Format("Created aai.EmailRecipient({0})", emailRecipient.ToString()));
            return emailRecipient;
        }

        /// <summary>
        /// Each recipient removes at most one stored entry: the first exact match that
        /// GetCorrespondingResource finds. Recipients with no match are passed over without error.
        /// Two identical stored entries need two identical recipients in toRemove to remove both.
        /// </summary>
        public void DeleteEmailAddresses(List<EmailRecipient> toRemove)
        {
            Dus.Trace2(string.Format("Removing email addresses {0}",
                string.Join(", ", toRemove)));
            bool succes;
            var addressList = mPersistServerSession.GetResourceByPath(
                "RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_EMAILS", out succes);
            Dus.Assert(succes, "Error retrieving RES_LIST_EMAILS");
            toRemove.ForEach(addr =>
            {
                var matchingRes = GetCorrespondingResource(addr, addressList);
                if (matchingRes != null) 
                {
                    succes = addressList.RemoveChildResource(matchingRes);
                    Dus.Assert(succes, string.Format("Error removing RES_EMAIL of EmailRecipient {0}", addr.ToString()));
                }
            });
        }

        /// <summary>
        /// Finds the first stored entry whose address, RUID and display name as read all equal the
        /// recipient's fields exactly. The comparisons are case-sensitive and ordinal.
        /// </summary>
        private IResource GetCorrespondingResource(EmailRecipient addr, IResource addressList)
        {
            return addressList.GetAllChildResources()
                .Where(res => addr.EmailAdddress.Equals(res.GetStringAttribute((int)ATTR_EMAIL)))
                .Where(res => addr.UserId.Equals(res.GetStringAttribute((int)ATTR_EMAIL_RUID)))
                .Where(res => addr.UserDisplayName.Equals(CreateEmailRecipient(res).UserDisplayName))
                .FirstOrDefault();
        }

        /// <summary>
        /// Appends one new entry per recipient without checking for an identical stored entry, so
        /// adding the same recipient twice stores it twice.
        /// </summary>
        public void AddEmailAddresses(List<EmailRecipient> toAdd)
        {
            Dus.Trace2(string.Format("Adding email addresses {0}", string.Join(", ", toAdd)));
            bool succes;
            var addressList = mPersistServerSession.GetResourceByPath(
                "RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_EMAILS", out succes);
            Dus.Assert(succes, "Error retrieving RES_LIST_EMAILS");
            toAdd.ForEach(addr =>
            {
                var addressResource = CreateAddressResource(addr);
                succes = addressList.AddChildResource(addressResource);
                Dus.Assert(succes, string.Format("Error adding new resource for EmailRecipient {0} to RES_LIST_EMAILS",
                    addr.ToString()));
            });
        }

        /// <summary>
        /// Builds a detached RES_EMAIL resource with read-only, backed-up attributes for RUID,
        /// address and comment; the caller attaches it. The comment is always written from
        /// UserDisplayName, so a recipient whose display name came from the address fallback stores
        /// that address as its comment.
        /// </summary>
        private IResource CreateAddressResource(EmailRecipient addr)
        {
            var resourceProperties = new ResourceProperties()
            {
                DynamicList = false,
                Backup = BackupType.Backup,
                Temporary = false,
                Access = AccessType.Read_Only,
            };
            bool success = false;
            var addressResource = mPersistServerSession.CreateResource((int)Resources.RES_EMAIL,
                resourceProperties, out success);
            Dus.Assert(success, string.Format("Could not create resource for EmailRecipient {0}", addr.ToString()));
            // One properties instance is shared by all three attributes created below.
            var attributeProperties = new AttributeProperties
            {
                Access = AccessType.Read_Only,
                Backup = BackupType.Backup,
                Temporary = false,
                Notification = false
            };
            var ruid = new AttributeItem()
            {
                Id = (int)ATTR_EMAIL_RUID,
                Properties = attributeProperties,
                Value = addr.UserId
            };
            success = addressResource.CreateAttribute(ruid);
            Dus.Assert(success, string.Format("Could not create ATTR_RUID for EmailRecipient {0}", addr.ToString()));
            var email = new AttributeItem()
            {
                Id = (int)ATTR_EMAIL,
                Properties = attributeProperties,
                Value = addr.EmailAdddress
            };
            success = addressResource.CreateAttribute(email);
            Dus.Assert(success, string.Format("Could not create ATTR_EMAIL for EmailRecipient {0}", addr.ToString()));
            var comment = new AttributeItem()
            {
                Id = (int)ATTR_EMAIL_COMMENT,
                Properties = attributeProperties,
                Value = addr.UserDisplayName
            };
            success = addressResource.CreateAttribute(comment);
            Dus.Assert(success, string.Format("Could not create ATTR_COMMENT for EmailRecipient {0}", addr.ToString()));
            return addressResource;
        }


        /// <summary>
        /// Flattens the email list into a three-column table: column 0 holds the RUID, column 1 the
        /// address and column 2 the comment. Unlike CreateEmailRecipient, a missing comment leaves
        /// column 2 unassigned instead of copying the address.
        /// </summary>
        public CsvTable GetEmailAddressList()
        {
            bool success;
            var addressList = mPersistServerSession.GetResourceByPath(
                "RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_EMAILS", out success);
            Dus.Assert(success, "RES_LIST_EMAILS should always be present");

            var addressListTable = new CsvTable(3);
            var emailResources = addressList.GetAllChildResources();
            Dus.Trace3(string.Format("Found {0} items", emailResources.Count));
            foreach (IResource res in emailResources)
            {
                var row = addressListTable.NewRow();
                row[0] = res.GetStringAttribute((int)ATTR_EMAIL_RUID);
                row[1] = res.GetStringAttribute((int)ATTR_EMAIL);
                if (res.HasAttribute((int)ATTR_EMAIL_COMMENT))
                {
                    row[2] = res.GetStringAttribute((int)ATTR_EMAIL_COMMENT);
                }
                addressListTable.Rows.Add(row);
            }
            Dus.Trace3(String.Format("Created table with {0} rows", addressListTable.Rows.Count));
            return addressListTable;
        }

        /// <summary>
        /// Rebuilds the whole list from the table and then swaps it in. Every row becomes a new
        /// RES_EMAIL under a fresh RES_LIST_EMAILS. Only after all rows are added does
        /// ReplaceChildResource put the new list where the old one was, so the old list stays
        /// untouched while the new one is built.
        /// </summary>
        public void SetEmailAddressList(CsvTable table)
        {
            Dus.Trace2();

            var resourceProperties = new ResourceProperties
            {
                DynamicList = false,
                Backup = BackupType.Backup,
                Temporary = false,
                Access = AccessType.Read_Only
            };
            bool succes = false;
            var addressList = mPersistServerSession.CreateResource((int)Resources.RES_LIST_EMAILS,
                resourceProperties, out succes);
            Dus.Assert(succes, "Cannot create resource Resources.RES_LIST_EMAIL");
            foreach (DataRow row in table.Rows)
            {
                var emailRes = mPersistServerSession.CreateResource((int)Resources.RES_EMAIL,
                resourceProperties, out succes);
                Dus.Assert(succes, "Cannot create resource resources.RES_EMAIL");
                var attributeProperties = new AttributeProperties
                {
                    Access = AccessType.Read_Only,
                    Backup = BackupType.Backup,
                    Temporary = false,
                    Notification = false
                };
                var ruid = new AttributeItem();
                var email = new AttributeItem();
                ruid.Properties = attributeProperties;
                email.Properties = attributeProperties;

                // Columns 0 and 1 are converted with ToString, so a DBNull cell is stored as an
                // empty string.
                ruid.Value = row[0].ToString();
                ruid.Id = (int)ATTR_EMAIL_RUID;
                emailRes.CreateAttribute(ruid);
                email.Value = row[1].ToString();
                email.Id = (int)ATTR_EMAIL;
                emailRes.CreateAttribute(email);

                // The comment is written only when the row has a third column holding a real
                // value. This matches the optional comment that GetEmailAddressList leaves unset.
                if (row.ItemArray.Length > 2 && row[2] != null && row[2] != DBNull.Value)
                {
                    var comment = new AttributeItem
                    {
                        Properties = attributeProperties, Value = row[2].ToString(),
                        Id = (int)ATTR_EMAIL_COMMENT
                    };
                    emailRes.CreateAttribute(comment);
                }
                addressList.AddChildResource(emailRes);
            }
            var aaSettings = mPersistServerSession.GetResourceByPath(
                "RES_CTLRSVC_SETTINGS/RES_AA", out succes);
            Dus.Assert(succes, "cannot find resource RES_CTLRSVC_SETTINGS/RES_AA");
            // Finds the current list under RES_AA by resource type; ReplaceChildResource then puts
            // the new list in its position.
            var oldList = aaSettings.GetChildResource((int)Resources.RES_LIST_EMAILS);
            aaSettings.ReplaceChildResource(oldList, addressList);
            Dus.Trace3("Replaced old email list with new email list");
        }

        /// <summary>
        /// The serial number is stored as an integer and returned as its decimal string.
        /// </summary>
        public string GetProductSerialNumber()
        {
            bool success;
            var sysConfig = mPersistServerSession.GetResourceByPath(
                "RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG", out success);
            Dus.Assert(sysConfig.HasAttribute((int)ATTR_SERIAL_NUMBER),
                "RES_CTLRSVC_SETTINGS / RES_SYSTEMCONFIG should have ATTR_SERIAL_NUMBER", Dus.SDSCat.COUPLING);
            return sysConfig.GetIntAttribute((int)ATTR_SERIAL_NUMBER).ToString();
        }

        public int GetOtpExpirationTimeInSeconds()
        {
            return OTP_EXPIRATION_TIME_IN_SECONDS;
        }

        /// <summary>
        /// Reads the mode as text and parses it into the stored enum. Enum.TryParse also accepts a
        /// numeric string and succeeds for numbers with no named member, so the dictionary check is
        /// needed before the lookup. Example: "mixed" parses to mixed and maps to MIXED.
        /// </summary>
        public AuthenticationMode GetAuthenticationMode()
        {
            var authenticationModeString = mAaSettings.GetStringAttribute((int)ATTR_AUTHENTICATION_MODE);
            RemAuthenticationModeTypeEnum modeType;
            Dus.Assert(Enum.TryParse(authenticationModeString, out modeType),
                String.Format("Cannot parse {0} into a RemAuthenticationModeTypeEnum",
                authenticationModeString));
            Dus.Assert(mAuthenticationModePersist2Aai.ContainsKey(modeType),
                "Cannot convert RemAuthenticationModeTypeEnum." + modeType + " into aai.AuthenticationMode");
            return mAuthenticationModePersist2Aai[modeType];
        }

        /// <summary>
        /// Searches the map backwards for the requested interface value and writes the matching
        /// stored enum as an integer. The network default before the loop is replaced whenever the
        /// assertion holds. Example: LOCAL finds local and stores (int)local.
        /// </summary>
        public void SetAuthenticationMode(AuthenticationMode mode)
        {
            Dus.Assert(mAuthenticationModePersist2Aai.ContainsValue(mode),
                string.Format("Cannot find aai.AuthenticationMode.{0} in mAuthenticationModePersist2Aai dictionary", mode));
            var remAuthenticationMode = RemAuthenticationModeTypeEnum.network;
            foreach (var kvp in mAuthenticationModePersist2Aai)
            {
                //Find corr enum from dic
                if (kvp.Value.Equals(mode))
                {
                    remAuthenticationMode = kvp.Key;
                    break;
                }
            }
            mAaSettings.SetIntAttribute((int)ATTR_AUTHENTICATION_MODE, (int)remAuthenticationMode);
        }

        /// <summary>
        /// Stored as an integer flag. Only 1 counts as enabled, so 0 or any other number reads as
        /// disabled.
        /// </summary>
        public bool GetUserSessionExpirationTimersEnabled()
        {
            bool enabled = mAaSettings.GetIntAttribute((int)ATTR_USER_SESSION_EXPIRATION_TIMER_ENABLED) == 1;
            Dus.Trace3(String.Format("enabled = {0}", enabled ? "enabled" : "disabled"));
            return enabled;
        }

        /// <summary>
        /// Writes 1 or 0, so GetUserSessionExpirationTimersEnabled reads back the same value.
        /// </summary>
        public void SetUserSessionExpirationTimersEnabled(bool enabled)
        {
            Dus.Trace3(String.Format("enabled = {0}", enabled ? "enabled" : "disabled"));
            mAaSettings.SetIntAttribute((int)ATTR_USER_SESSION_EXPIRATION_TIMER_ENABLED, enabled ? 1 : 0);
        }

        /// <summary>
        /// Returns the stored timer as is; this class does no range check on it.
        /// </summary>
        public int GetUserSessionExpirationTimer()
        {
            var timeout = mAaSettings.GetIntAttribute((int)ATTR_USER_SESSION_EXPIRATION_TIMER);
            Dus.Trace3(String.Format("timeout = {0}", timeout));
            return timeout;
        }

        /// <summary>
        /// Any integer is written, including zero or negative values.
        /// </summary>
        public void SetUserSessionExpirationTimer(int timeout)
        {
            Dus.Trace3(String.Format("timeout = {0}", timeout));
            mAaSettings.SetIntAttribute((int)ATTR_USER_SESSION_EXPIRATION_TIMER, timeout);
        }

        /// <summary>
        /// Same convention as the session timer flag: only a stored 1 means enabled.
        /// </summary>
        public bool GetDisableUserAfterTooManyFailedPasswordAttempts()
        {
            var enabled = mAaSettings.GetIntAttribute((int)ATTR_DISABLE_USER_AFTER_LOGIN_FAILURES) == 1;
            Dus.Trace3(String.Format("enabled = {0}", enabled ? "enabled" : "disabled"));
            return enabled;
        }

        /// <summary>
        /// Writes 1 or 0 so the getter above reads it back unchanged.
        /// </summary>
        public void SetDisableUserAfterTooManyFailedPasswordAttempts(bool enabled)
        {
            Dus.Trace3(String.Format("enabled = {0}", enabled ? "enabled" : "disabled"));
            mAaSettings.SetIntAttribute((int)ATTR_DISABLE_USER_AFTER_LOGIN_FAILURES,
                (enabled ? 1 : 0));
        }

        /// <summary>
        /// Stores the flag as 1 or 0; GetRequireFullyQualifiedJobOwner treats only 1 as set.
        /// </summary>
        public void SetRequireFullyQualifiedJobOwner(bool require)
        {
            Dus.Trace3(String.Format("require = {0}", require ? "yes" : "no"));
            mAaSettings.SetIntAttribute((int)ATTR_USE_FULLY_DOMAIN_QUALIFIED_JOB_OWNER, require ? 1 : 0);
        }

        public bool GetRequireFullyQualifiedJobOwner()
        {
            var require = mAaSettings.GetIntAttribute((int)ATTR_USE_FULLY_DOMAIN_QUALIFIED_JOB_OWNER) == 1;
            Dus.Trace3(String.Format("require = {0}", require ? "yes" : "no"));
            return require;
        }

        /// <summary>
        /// Returns the stored limit unchanged; its setter below writes any integer without
        /// validation.
        /// </summary>
        public int GetMaxNofFailedPasswordAttempts()
        {
            var max = mAaSettings.GetIntAttribute((int)ATTR_MAX_NO_LOGIN_FAILURES);
            Dus.Trace3(String.Format("max = {0}", max));
            return max;
        }

        public void SetMaxNofFailedPasswordAttempts(int max)
        {
            Dus.Trace3(String.Format("max = {0}", max));
            mAaSettings.SetIntAttribute((int)ATTR_MAX_NO_LOGIN_FAILURES, max);
        }

        /// <summary>
        /// The password policy accessors from here down call the store's boolean and integer
        /// accessors directly, with no tracing or validation. The setters accept any value.
        /// </summary>
        public void SetCheckPasswordComplexityEnabled(bool enabled)
        {
            mAaSettings.SetBooleanAttribute((int)ATTR_CHECK_PASSWORD_COMPLEXITY, enabled);
        }

        public bool GetCheckPasswordComplexityEnabled()
        {
            return mAaSettings.GetBooleanAttribute((int)ATTR_CHECK_PASSWORD_COMPLEXITY);
        }

        public void SetCheckPasswordTypableEnabled(bool enabled)
        {
            mAaSettings.SetBooleanAttribute((int)ATTR_CHECK_PASSWORD_TYPABLE, enabled);
        }

        public bool GetCheckPasswordTypableEnabled()
        {
            return mAaSettings.GetBooleanAttribute((int)ATTR_CHECK_PASSWORD_TYPABLE);
        }

        /// <summary>
        /// The minimum length is written unchecked, so zero or a negative number is stored as
        /// given.
        /// </summary>
        public void SetPasswordMinLength(int minLength)
        {
            mAaSettings.SetIntAttribute((int)ATTR_PASSWORD_MIN_LENGTH, minLength);
        }

        public int GetPasswordMinLength()
        {
            return mAaSettings.GetIntAttribute((int)ATTR_PASSWORD_MIN_LENGTH);
        }

        public void SetPasswordRequireMixed(bool required)
        {
            mAaSettings.SetBooleanAttribute((int)ATTR_PASSWORD_REQUIRE_MIXED_CASE, required);
        }
        public bool GetPasswordRequireMixed()
        {
            return mAaSettings.GetBooleanAttribute((int)ATTR_PASSWORD_REQUIRE_MIXED_CASE);
        }
        public void SetPasswordMinDigits(int minDigits)
        {
            mAaSettings.SetIntAttribute((int)ATTR_PASSWORD_MIN_DIGITS, minDigits);
        }

        public int GetPasswordMinDigits()
        {
            return mAaSettings.GetIntAttribute((int)ATTR_PASSWORD_MIN_DIGITS);
        }

        public void SetPasswordMinSpecial(int minSpecial)
        {
            mAaSettings.SetIntAttribute((int)ATTR_PASSWORD_MIN_SPECIAL, minSpecial);
        }

        public int GetPasswordMinSpecial()
        {
            return mAaSettings.GetIntAttribute((int)ATTR_PASSWORD_MIN_SPECIAL);
        }

        public void SetPasswordWarnAgeDays(int warnAgeDays)
        {
            mAaSettings.SetIntAttribute((int)ATTR_PASSWORD_AGEING_WARN_DAYS, warnAgeDays);
        }

        public int GetPasswordWarnAgeDays()
        {
            return mAaSettings.GetIntAttribute((int)ATTR_PASSWORD_AGEING_WARN_DAYS);
        }

        /// <summary>
        /// Reads every group record in store order through ReadGroup; an empty group list gives an
        /// empty result.
        /// </summary>
        public List<Group> GetGroups()
        {
            Dus.Trace2();
            var result = new List<Group>();
            mGroupList.GetAllChildResources().ForEach(res => result.Add(ReadGroup(res)));
            return result;
        }

        /// <summary>
        /// Builds a Group from one record. The name and custom name depend on the stored group
        /// type, and domain details are copied only for user-defined domain groups. Each stored
        /// privilege ID is translated to the interface privilege. The record needs a
        /// RES_LIST_PRIVILEGES child, which WriteGroupAttributes creates when one is absent.
        /// </summary>
        private Group ReadGroup(IResource res)
        {
            Dus.Trace3();
            var result = new Group();

            result.Id = res.GetIntAttribute((int)ATTR_LGID);
            result.Name = GetAaiEnum((RemGroupNameEnum)res.GetIntAttribute((int)ATTR_GROUP_TYPE));

            // Built-in group types store an empty name, so CustomName is read only for the two
            // user-defined types and otherwise keeps its default.
            if (result.Name == GroupName.USER_DEFINED_LOCAL 
                || result.Name == GroupName.USER_DEFINED_DOMAIN)
            {
                result.CustomName = res.GetStringAttribute((int)ATTR_GROUPNAME);
            }
            result.Description = res.GetStringAttribute((int)ATTR_COMMENT);
            if (result.Name == GroupName.USER_DEFINED_DOMAIN)
            {
                result.FullyQualifiedDomainName = res.GetStringAttribute((int)ATTR_FQDN);
                result.DistinguishedName = res.GetStringAttribute((int)ATTR_DN);
            }
            result.Privileges = new List<Privilege>();
            res.GetChildResource((int)Resources.RES_LIST_PRIVILEGES)
                .GetAllChildResources()
                .ForEach(privilegeRes =>
                {
                    var privilege = RemAndAaiPrivilegeTranslator.Translate(
                        (RemPrivilegeIdEnum)privilegeRes.GetIntAttribute((int)ATTR_PRIVILEGE_ID));
                    result.Privileges.Add(privilege);
                });

            return result;
        }

        /// <summary>
        /// Maps each stored group enum one to one onto the interface enum; GetRemEnum is the
        /// inverse. An unmapped value calls Dus.Fatal and then throws, so no group is returned for
        /// it.
        /// </summary>
        private GroupName GetAaiEnum(RemGroupNameEnum remValue)
        {
            switch (remValue)
            {
                case RemGroupNameEnum.administrators: return GroupName.ADMINISTRATORS;
                case RemGroupNameEnum.backupoperators: return GroupName.BACKUPOPERATORS;
                case RemGroupNameEnum.dieelgon: return GroupName.DIEELGON;
                case RemGroupNameEnum.externalaccounting: return GroupName.EXTERNALACCOUNTING;
                case RemGroupNameEnum.operatorgroup: return GroupName.OPERATORGROUP;
                case RemGroupNameEnum.opticians: return GroupName.OPTICIANS;
                case RemGroupNameEnum.powerusers: return GroupName.POWERUSERS;
                case RemGroupNameEnum.superusers: return GroupName.SUPERUSERS;
                case RemGroupNameEnum.users: return GroupName.USERS;
                case RemGroupNameEnum.userdef_local: return GroupName.USER_DEFINED_LOCAL;
                case RemGroupNameEnum.userdef_domain: return GroupName.USER_DEFINED_DOMAIN;
                default:
                    Dus.Fatal("Unexpected value RemGroupNameEnum." + remValue);
                    throw new System.Exception();
            }
        }

        /// <summary>
        /// Refuses a group whose type and custom name already exist, ignoring case. Otherwise it
        /// assigns the next free ID, creates the record with its attributes and privilege list, and
        /// attaches it. Example: with a user-defined local group "Sales" stored, adding
        /// user-defined local "SALES" returns DUPLICATE_GROUP_NAME and leaves groupToAdd without an
        /// ID.
        /// </summary>
        public EditGroupResult AddGroup(Group groupToAdd)
        {
            Dus.Assert(!groupToAdd.HasId, "Groups to add are not supposed to have an ID already");

            // check for existing name
            if (mGroupList.GetAllChildResources()
                .Where(r => GroupNameEquals(r, groupToAdd))
                .Count() != 0)
            {
                return EditGroupResult.DUPLICATE_GROUP_NAME;
            }

            // The ID is written into groupToAdd itself, so the caller sees it after the call.
            groupToAdd.Id = GetNextFreeGroupId();
            Dus.Trace3("groupToAdd.Id.Value = " + groupToAdd.Id.Value);

            bool success;
            var destination = mPersistServerSession.CreateResource((int)Resources.RES_USER_GROUP, GetDefaultResourceProperties(), out success);
            Dus.Assert(success);
            WriteGroupAttributes(destination, groupToAdd);
            success = mGroupList.AddChildResource(destination);
            Dus.Assert(success);
            return EditGroupResult.OK;
        }

        /// <summary>
        /// Searches upward from the cursor first, which finds a free ID in one probe while IDs are
        /// handed out in order. Only then does it scan from 1, reusing gaps left by removed groups.
        /// Example: cursor 3 with groups 1, 2 and 3 returns 4. Each probe is one store lookup, and
        /// the upward scan stops below int.MaxValue.
        /// </summary>
        private int GetNextFreeGroupId()
        {
            // fast search for id > mLastUsedGroupId
            for (var id = mLastUsedGroupId + 1; id < int.MaxValue; ++id)
            {
                if (!GroupExists(id))
                {
                    mLastUsedGroupId = id;

                    Dus.Trace2("returning " + id);
                    return id;
                }
            }
            // search for id <= mLastUsedGroupId
            for (var id = 1; id <= mLastUsedGroupId; ++id)
            {
                // Reached only after the upward scan found nothing. The cursor moves down to the
                // reused ID, so the next call searches upward from there.
                if (!GroupExists(id))
                {
                    mLastUsedGroupId = id;

                    Dus.Trace2("returning " + id);
                    return id;
                }
            }

            // Reached only when every ID probed by both scans is already taken.
            Dus.Fatal("No free group ID found; are there really " + (int.MaxValue - 1) + " groups?");
            return 0;
        }

        /// <summary>
        /// Writes every group attribute, creating any that are absent, so it serves both new
        /// records and updates. A null custom name, FQDN or DN is stored as an empty string, which
        /// GroupNameEquals relies on. The privilege list is cleared and refilled from
        /// group.Privileges, so an update replaces the privileges rather than merging them.
        /// </summary>
        private void WriteGroupAttributes(IResource destination, Group group)
        {
            WriteAttribute(destination, ATTR_LGID, group.Id.Value);
            // The group type is passed as the enum member's name through the string overload,
            // which writes it with the unconverted setter.
            WriteAttribute(destination, ATTR_GROUP_TYPE, GetRemEnum(group.Name).ToString());
            WriteAttribute(destination, ATTR_GROUPNAME, group.CustomName ?? "");
            WriteAttribute(destination, ATTR_COMMENT, group.Description);
            WriteAttribute(destination, ATTR_FQDN, group.FullyQualifiedDomainName ?? "");
            WriteAttribute(destination, ATTR_DN, group.DistinguishedName ?? "");

            IResource privilegeList;
            // On an update the existing list stays in place and is only emptied; a new record gets
            // a list created here.
            if (destination.HasChildResource((int)Resources.RES_LIST_PRIVILEGES))
            {
                privilegeList = destination.GetChildResource((int)Resources.RES_LIST_PRIVILEGES);
                privilegeList.RemoveAllChildResources();
                Dus.Trace3("Reused privilegeList");
            }
            else
            {
                bool success;
                privilegeList = destination.CreateChildResource((int)Resources.RES_LIST_PRIVILEGES,
                     GetDefaultResourceProperties(), out success);
                Dus.Assert(success);
                Dus.Trace3("Created privilegeList");
            }
            group.Privileges.ForEach(p =>
            {
                Dus.Trace3("Adding privilege " + p.ToString());
                bool success;
                var privilege = privilegeList.CreateChildResource((int)Resources.RES_PRIVILEGE, GetDefaultResourceProperties(),
                    out success);
                Dus.Assert(success);
                WriteAttribute(privilege, ATTR_PRIVILEGE_ID,
                    RemAndAaiPrivilegeTranslator.Translate(p).ToString());
            });
        }

        /// <summary>
        /// Inverse of the stored-to-interface group mapping; an unmapped value calls Dus.Fatal and
        /// then throws.
        /// </summary>
        private RemGroupNameEnum GetRemEnum(GroupName aaiValue)
        {
            switch (aaiValue)
            {
                case GroupName.ADMINISTRATORS: return RemGroupNameEnum.administrators;
                case GroupName.BACKUPOPERATORS: return RemGroupNameEnum.backupoperators;
                case GroupName.DIEELGON: return RemGroupNameEnum.dieelgon;
                case GroupName.EXTERNALACCOUNTING: return RemGroupNameEnum.externalaccounting;
                case GroupName.OPERATORGROUP: return RemGroupNameEnum.operatorgroup;
                case GroupName.OPTICIANS: return RemGroupNameEnum.opticians;
                case GroupName.POWERUSERS: return RemGroupNameEnum.powerusers;
                case GroupName.SUPERUSERS: return RemGroupNameEnum.superusers;
                case GroupName.USERS: return RemGroupNameEnum.users;
                case GroupName.USER_DEFINED_LOCAL: return RemGroupNameEnum.userdef_local;
                case GroupName.USER_DEFINED_DOMAIN: return RemGroupNameEnum.userdef_domain;
                default:
                    Dus.Fatal("Unexpected aai.GroupName." + aaiValue);
                    throw new System.Exception();
            }
        }

        /// <summary>
        /// Returns a fresh object on each call because the string WriteAttribute sets Secret on it.
        /// A shared instance would carry Secret=true into later attributes.
        /// </summary>
        private AttributeProperties GetDefaultAttributeProperties()
        {
            return new AttributeProperties
            {
                Access = AccessType.Full_Access,
                Backup = BackupType.Backup,
                Temporary = false,
                Notification = false
            };
        }

        /// <summary>
        /// Creates the attribute with full-access defaults when it is absent, otherwise overwrites
        /// it; both paths assert success. Used for integer keys such as ATTR_LGID, ATTR_RUID and
        /// ATTR_FOLDER_ID.
        /// </summary>
        private void WriteAttribute(IResource res, Attributes attrId, int value)
        {
            if (!res.HasAttribute((int)attrId))
            {
                var attribute = new AttributeItem
                {
                    Id = (int)attrId,
                    Properties = GetDefaultAttributeProperties(),
                    Value = value.ToString()
                };
                Dus.Assert(res.CreateAttribute(attribute));
                return;
            }
            Dus.Assert(res.SetIntAttribute((int)attrId, value));
        }

        /// <summary>
        /// Same as the string WriteAttribute, but marks a newly created attribute as secret and
        /// writes it through the secret setter.
        /// </summary>
        private void WriteAttributeSecret(IResource res, Attributes attrId, string value)
        {
            WriteAttribute(res, attrId, value, true);
        }

        /// <summary>
        /// An absent attribute is first created with the placeholder "0". The real value is then
        /// written through the unconverted setter, or its secret variant, on both paths, so new and
        /// existing attributes get the same write. The secret flag only sets Secret on an attribute
        /// created here.
        /// </summary>
        private void WriteAttribute(IResource res, Attributes attrId, string value, bool secret = false)
        {
            Dus.Trace2();
            if (!res.HasAttribute((int)attrId))
            {
                var properties = GetDefaultAttributeProperties();
                properties.Secret = secret;
                var attribute = new AttributeItem
                {
                    Id = (int)attrId,
                    Properties = properties,
                    Value = "0"
                };
                Dus.Assert(res.CreateAttribute(attribute));
            }
            if (secret)
            {
                res.SetStringAttributeUnconvertedSecret((int)attrId, value);
                return;
            }
            res.SetStringAttributeUnconverted((int)attrId, value);
        }

        /// <summary>
        /// Processes the IDs in order. For an ID with no group, SetGroupMembers returns
        /// GROUP_DOES_NOT_EXIST and the removal has no record to match. The list of users taken out
        /// of the group is discarded.
        /// </summary>
        public void RemoveGroups(List<int> ids)
        {
            ids.ForEach(id =>
            {
                // Emptying the group first takes it out of its members' lists.
                SetGroupMembers(id, new List<int>(), out _);
                mGroupList.RemoveChildResourceByAttributeValue((int)ATTR_LGID, id.ToString());
            });
        }

        /// <summary>
        /// Reports GROUP_DOES_NOT_EXIST if no record has this ID. It rejects the update if another
        /// group has the same type and custom name, ignoring case; the group's own record is
        /// excluded, so saving it unchanged succeeds. On success all attributes and the privilege
        /// list are rewritten.
        /// </summary>
        public EditGroupResult UpdateGroup(Group groupToUpdate)
        {
            Dus.Assert(groupToUpdate.HasId, "When updating a group an ID must be provided." +
                " Use CreateGroup to create a new one.");

            // check if group to update exists
            bool success;
            var destination = mGroupList.GetChildResourceByAttributeValue((int)ATTR_LGID,
                groupToUpdate.Id.ToString(), out success);
            if (!success)
            {
                return EditGroupResult.GROUP_DOES_NOT_EXIST;
            }

            // check for other group with new name
            if (mGroupList.GetAllChildResources().Where(r => r.GetIntAttribute((int)ATTR_LGID) != groupToUpdate.Id)
                .Where(r => GroupNameEquals(r, groupToUpdate))
                .Count() != 0)
            {
                return EditGroupResult.DUPLICATE_GROUP_NAME;
            }

            WriteGroupAttributes(destination, groupToUpdate);

            return EditGroupResult.OK;
        }

        /// <summary>
        /// Two groups clash when the stored type integer equals the mapped enum and the names are
        /// equal after upper-casing. An absent custom name compares as empty, matching what
        /// WriteGroupAttributes stores, so two built-in groups of the same type clash.
        /// </summary>
        private bool GroupNameEquals(IResource rem, Group aaiValue)
        {
            var customName = aaiValue.HasCustomName ? aaiValue.CustomName : "";
            return rem.GetIntAttribute((int)ATTR_GROUP_TYPE) == (int)GetRemEnum(aaiValue.Name)
                && rem.GetStringAttribute((int)ATTR_GROUPNAME).ToUpper().Equals(customName.ToUpper());
        }

        /// <summary>
        /// Returns every user record through ReadUser, including each stored secret password value.
        /// </summary>
        public List<LocalUser> GetLocalUsers()
        {
            Dus.Trace2();
            var result = new List<LocalUser>();
            mUserList.GetAllChildResources().ForEach(res => result.Add(ReadUser(res)));
            return result;
        }

        /// <summary>
        /// Asserts that the ID exists; ReadUser then builds the result from that record.
        /// </summary>
        public LocalUser GetLocalUser(int userId)
        {
            Dus.Trace2();
            bool success;
            var destination = mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID,
                userId.ToString(), out success);
            Dus.Assert(success, "userId must refer to an existing user.");
            return ReadUser(destination);
        }

        /// <summary>
        /// Builds a LocalUser from one record; integer flags count as true only at 1.
        /// ATTR_NETWORK_USER and ATTR_SAMID may be absent: a missing network flag reads as false,
        /// and a missing SAM ID leaves SamId at its default.
        /// </summary>
        private LocalUser ReadUser(IResource res)
        {
            Dus.Trace3();
            var result = new LocalUser();

            result.Id = res.GetIntAttribute((int)ATTR_RUID);
            // ATTR_USERNAME is read as an integer, cast to the stored enum, and then mapped.
            result.Name = GetAaiEnum((RemUserNameEnum)res.GetIntAttribute((int)ATTR_USERNAME));

            if (result.Name == UserName.USER_DEFINED)
            {
                result.CustomName = res.GetStringAttribute((int)ATTR_USER_CUSTOM_NAME);
            }
            result.Password = res.GetStringAttributeSecret((int)ATTR_PASSWORD);
            result.FullName = res.GetStringAttribute((int)ATTR_FULLNAME);
            result.Description = res.GetStringAttribute((int)ATTR_COMMENT);
            result.EmailAddress = res.GetStringAttribute((int)ATTR_EMAIL);
            result.Enabled = res.GetIntAttribute((int)ATTR_USER_ENABLED) == 1;
            result.UseOtp = res.GetIntAttribute((int)ATTR_USE_ONE_TIME_PASSWORD) == 1;
            if (res.HasAttribute((int)ATTR_NETWORK_USER))
            {
                result.NetworkEnabled = res.GetIntAttribute((int)ATTR_NETWORK_USER) == 1;
            }
            else
            {
                result.NetworkEnabled = false;
            }
            if (res.HasAttribute((int)ATTR_SAMID))
            {
                result.SamId = res.GetStringAttribute((int)ATTR_SAMID);
            }
            return result;
        }

        /// <summary>
        /// Maps each stored user-name enum one to one onto the interface enum; an unmapped value
        /// calls Dus.Fatal and then throws.
        /// </summary>
        private UserName GetAaiEnum(RemUserNameEnum remValue)
        {
            switch (remValue)
            {
                case RemUserNameEnum.administrator: return UserName.ADMINISTRATOR;
                case RemUserNameEnum.all_user: return UserName.ALL_USER;
                case RemUserNameEnum.dsa: return UserName.DSA;
                case RemUserNameEnum.netMonitor: return UserName.NET_MONITOR;
                case RemUserNameEnum.network: return UserName.NETWORK;
                case RemUserNameEnum.opticsSystemName: return UserName.OPTICS_SYSTEMNAME;
                case RemUserNameEnum.postscript: return UserName.POSTSCRIPT;
                case RemUserNameEnum.remote: return UserName.REMOTE;
                case RemUserNameEnum.webServer: return UserName.WEBSERVER;
                case RemUserNameEnum.userdefined: return UserName.USER_DEFINED;
                default:
                    Dus.Fatal("Unexpected RemUsernameEnum " + remValue);
                    throw new System.Exception();
            }
        }

        /// <summary>
        /// Full-access, backed-up, non-temporary properties for user, group, membership and
        /// privilege records. A new instance is returned on each call.
        /// </summary>
        private ResourceProperties GetDefaultResourceProperties()
        {
            return new ResourceProperties()
            {
                DynamicList = false,
                Backup = BackupType.Backup,
                Temporary = false,
                Access = AccessType.Full_Access
            };
        }

        /// <summary>
        /// Rejects a user with the same name type and custom name, ignoring case. Otherwise it
        /// assigns the next free RUID to the caller's object and creates and attaches a full
        /// record. Passing true to WriteUserAttributes skips the password timestamp, so a new user
        /// has none until the password changes.
        /// </summary>
        public EditUserResult AddUser(LocalUser user)
        {
            Dus.Assert(!user.HasId, "User to add is not supposed to have an ID already");

            // check for existing name
            if (mUserList.GetAllChildResources()
                .Where(r => UserNameEquals(r, user))
                .Count() != 0)
            {
                return EditUserResult.DUPLICATE_USER_NAME;
            }

            user.Id = GetNextFreeUserId();

            bool success;
            var destination = mPersistServerSession.CreateResource((int)Resources.RES_USER_ACCOUNT, GetDefaultResourceProperties(),
                out success);
            Dus.Assert(success);
            WriteUserAttributes(destination, user, true);
            success = mUserList.AddChildResource(destination);
            Dus.Assert(success);
            return EditUserResult.OK;
        }

        /// <summary>
        /// Same test as GroupNameEquals, applied to a LocalUser's name type and custom name.
        /// </summary>
        private bool UserNameEquals(IResource rem, LocalUser aaiValue)
        {
            var customName = aaiValue.HasCustomName ? aaiValue.CustomName : "";
            return rem.GetIntAttribute((int)ATTR_USERNAME) == (int)GetRemEnum(aaiValue.Name)
                && rem.GetStringAttribute((int)ATTR_USER_CUSTOM_NAME).ToUpper().Equals(customName.ToUpper());
        }

        /// <summary>
        /// Overload for login IDs, used by GetUserId; the comparison rules are the same.
        /// </summary>
        private bool UserNameEquals(IResource rem, UserLoginId aaiValue)
        {
            var customName = aaiValue.HasCustomName ? aaiValue.CustomName : "";
            return rem.GetIntAttribute((int)ATTR_USERNAME) == (int)GetRemEnum(aaiValue.Name)
                && rem.GetStringAttribute((int)ATTR_USER_CUSTOM_NAME).ToUpper().Equals(customName.ToUpper());
        }

        /// <summary>
        /// Writes all user attributes, creating any that are absent, for both new and existing
        /// records. The enabled, OTP and network flags are written as REM_TRUE or REM_FALSE text
        /// through the unconverted setter, while ReadUser reads them back as integers.
        /// </summary>
        private void WriteUserAttributes(IResource destination, LocalUser user, bool newUser)
        {
            WriteAttribute(destination, ATTR_RUID, user.Id.Value);
            WriteAttribute(destination, ATTR_USERNAME, GetRemEnum(user.Name).ToString());
            WriteAttribute(destination, ATTR_USER_CUSTOM_NAME, user.CustomName ?? "");
            WriteAttribute(destination, ATTR_FULLNAME, user.FullName);
            WriteAttribute(destination, ATTR_COMMENT, user.Description);
            WriteAttribute(destination, ATTR_EMAIL, user.EmailAddress);
            WriteAttribute(destination, ATTR_USER_ENABLED, user.Enabled ? "REM_TRUE" : "REM_FALSE");
            // The timestamp is set before the password is overwritten because the comparison needs
            // the old stored value. Example: an update with the same password keeps the old
            // timestamp; a changed password stores the current local time in round-trip "O"
            // format.
            if (!newUser && destination.GetStringAttributeSecret((int)ATTR_PASSWORD) != user.Password)
            {
                WriteAttribute(destination, ATTR_PASSWORD_TS, DateTime.Now.ToString("O"));
            }
            WriteAttributeSecret(destination, ATTR_PASSWORD, user.Password);
            WriteAttribute(destination, ATTR_USE_ONE_TIME_PASSWORD, user.UseOtp ? "REM_TRUE" : "REM_FALSE");
            WriteAttribute(destination, ATTR_NETWORK_USER, user.NetworkEnabled ? "REM_TRUE" : "REM_FALSE");
            // A SAM ID already on the record is kept; only a record without one gets 0.
            if (!destination.HasAttribute((int)ATTR_SAMID))
            {
                WriteAttribute(destination, ATTR_SAMID, 0);
            }

            // A user's group memberships live in this child list. It is created once here, and
            // later reads of GetChildResource(RES_LIST_MEMBER_OF) rely on it being present.
            if (!destination.HasChildResource((int)Resources.RES_LIST_MEMBER_OF))
            {
                var resProps = new ResourceProperties
                {
                    DynamicList = false,
                    Backup = BackupType.Backup,
                    Temporary = false,
                    Access = AccessType.Full_Access
                };
                bool success;
                destination.CreateChildResource((int)Resources.RES_LIST_MEMBER_OF,
                                                resProps,
                                                out success);
                Dus.Assert(success);
                Dus.Trace3("Created membership list");
            }
        }

        /***
         * pre: there exists at least 1 ID which is not used
         **/
        private int GetNextFreeUserId()
        {
            // fast search for id > mLastUsedUserId
            for (var id = mLastUsedUserId + 1; id < int.MaxValue; ++id)
            {
                // Same two-pass search as GetNextFreeGroupId: upward from the cursor, then from 1.
                // The cursor moves to whatever ID is found.
                if (!UserExists(id))
                {
                    mLastUsedUserId = id;

                    Dus.Trace2("returning " + id);
                    return id;
                }
            }
            // search for id <= mLastUsedUserId
            for (var id = 1; id <= mLastUsedUserId; ++id)
            {
                // After a gap such as 2 is reused here, the cursor is 2, so the next call searches
                // upward from 3.
                if (!UserExists(id))
                {
                    mLastUsedUserId = id;

                    Dus.Trace2("returning " + id);
                    return id;
                }
            }

            Dus.Fatal("No free user ID found; are there really " + int.MaxValue + " users?");
            return 0;
        }

        /// <summary>
        /// Inverse of the stored-to-interface user-name mapping; an unmapped value calls Dus.Fatal
        /// and then throws.
        /// </summary>
        private RemUserNameEnum GetRemEnum(UserName aaiValue)
        {
            switch (aaiValue)
            {
                case UserName.ADMINISTRATOR: return RemUserNameEnum.administrator;
                case UserName.ALL_USER: return RemUserNameEnum.all_user;
                case UserName.DSA: return RemUserNameEnum.dsa;
                case UserName.NET_MONITOR: return RemUserNameEnum.netMonitor;
                case UserName.NETWORK: return RemUserNameEnum.network;
                case UserName.OPTICS_SYSTEMNAME: return RemUserNameEnum.opticsSystemName;
                case UserName.POSTSCRIPT: return RemUserNameEnum.postscript;
                case UserName.REMOTE: return RemUserNameEnum.remote;
                case UserName.WEBSERVER: return RemUserNameEnum.webServer;
                case UserName.USER_DEFINED: return RemUserNameEnum.userdefined;
                default:
                    Dus.Fatal("Unexpected aai.LocalUserName " + aaiValue);
                    throw new System.Exception();
            }
        }

        /// <summary>
        /// Mirrors UpdateGroup: an unknown ID gives USER_DOES_NOT_EXIST and a name clash with
        /// another user gives DUPLICATE_USER_NAME. Otherwise the record is rewritten with newUser
        /// false, so a changed password also updates its timestamp.
        /// </summary>
        public EditUserResult UpdateUser(LocalUser user)
        {
            Dus.Assert(user.HasId, "When updating a user an ID must be provided." +
                " Use CreateLocalUser to create a new one.");

            // check if user to update exists
            bool success;
            var destination = mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID,
                user.Id.ToString(), out success);
            if (!success)
            {
                return EditUserResult.USER_DOES_NOT_EXIST;
            }

            // check for other user with new name
            if (mUserList.GetAllChildResources().Where(r => r.GetIntAttribute((int)ATTR_RUID) != user.Id)
                .Where(r => UserNameEquals(r, user))
                .Count() != 0)
            {
                return EditUserResult.DUPLICATE_USER_NAME;
            }

            WriteUserAttributes(destination, user, false);

            return EditUserResult.OK;
        }

        /// <summary>
        /// Writes the password as a secret and always refreshes the timestamp, even when the new
        /// password equals the old one. Unlike UpdateUser, an unknown ID fails the assertion
        /// instead of returning a result.
        /// </summary>
        public void UpdateUserPassword(int userId, string password)
        {
            bool success;
            var destination = mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID,
                userId.ToString(), out success);
            Dus.Assert(success, "userId must refer to an existing user.");
            WriteAttributeSecret(destination, ATTR_PASSWORD, password);
            WriteAttribute(destination, ATTR_PASSWORD_TS, DateTime.Now.ToString("O"));
        }

        /// <summary>
        /// Memberships live under each user record, so removing the record drops them too; group
        /// records are not changed.
        /// </summary>
        public void RemoveUsers(List<int> ids)
        {
            ids.ForEach(id =>
            {
                mUserList.RemoveChildResourceByAttributeValue((int)ATTR_RUID, id.ToString());
            });
        }

        /// <summary>
        /// Returns the LGIDs in the user's membership list in stored order; an unknown user gives
        /// an empty list. The IDs are not checked against the group list.
        /// </summary>
        public List<int> GetUserGroupMembership(int userId)
        {
            var groupIds = new List<int>();
            bool success;
            var target = mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID,
                userId.ToString(), out success);

            if (success)
            {
                target.GetChildResource((int)Resources.RES_LIST_MEMBER_OF).GetAllChildResources()
                    .ForEach(r => groupIds.Add(r.GetIntAttribute((int)ATTR_LGID)));
            }

            return groupIds;
        }

        /// <summary>
        /// Replaces the user's memberships: it clears the list, drops IDs that name no existing
        /// group, and writes the rest. Example: {3, 99, 3} with no group 99 stores one entry for
        /// group 3, because WriteGroupMembership skips an ID that is already present.
        /// </summary>
        public EditGroupMembershipResult SetUserGroupMembership(int userId, List<int> memberOfGroups)
        {
            bool success;
            var target = mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID,
                userId.ToString(), out success);
            if (!success)
            {
                return EditGroupMembershipResult.USER_DOES_NOT_EXIST;
            }

            IResource memberOfList = target.GetChildResource((int)Resources.RES_LIST_MEMBER_OF);
            memberOfList.RemoveAllChildResources();
            memberOfGroups.FindAll(i => GroupExists(i))
                .ForEach(i => WriteGroupMembership(memberOfList, i));
            return EditGroupMembershipResult.OK;
        }

        /// <summary>
        /// Adds an entry only when the list has none for this group, which keeps each group at most
        /// once per user.
        /// </summary>
        private void WriteGroupMembership(IResource memberOfList, int groupId)
        {
            bool success;
            memberOfList.GetChildResourceByAttributeValue((int)ATTR_LGID, groupId.ToString(), out success);
            if (!success)
            {
                bool resSuccess;
                var destination = memberOfList.CreateChildResource((int)Resources.RES_MEMBER_OF,
                    GetDefaultResourceProperties(), out resSuccess);
                Dus.Assert(resSuccess);
                WriteAttribute(destination, ATTR_LGID, groupId);
            }
        }

        /// <summary>
        /// Existence is a lookup by the LGID's text; the resource found is discarded.
        /// </summary>
        private bool GroupExists(int groupId)
        {
            bool success;
            mGroupList.GetChildResourceByAttributeValue((int)ATTR_LGID, groupId.ToString(), out success);
            return success;
        }

        /// <summary>
        /// Same lookup pattern as GroupExists, by RUID over the user list.
        /// </summary>
        private bool UserExists(int userId)
        {
            bool success;
            mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID, userId.ToString(), out success);
            return success;
        }

        /**#######################################################################################################**/
        /**#############################################  GROUP MEMBERSHIP  ######################################**/
        /**#######################################################################################################**/
        public EditGroupMembershipResult SetGroupMembers(int groupId,
                                                         List<int> usersInGroup,
                                                         out List<int> usersRemovedFromGroup)
        {
            // For an unknown group nothing is changed, and the removed list comes back empty.
            if (!GroupExists(groupId))
            {
                usersRemovedFromGroup = new List<int>();
                return EditGroupMembershipResult.GROUP_DOES_NOT_EXIST;
            }

            // Makes every listed user a member of the group. IDs that match no user are ignored,
            // and an existing membership stays a single entry.
            mUserList
                .GetAllChildResources()
                .FindAll(userRes => usersInGroup.Contains(userRes.GetIntAttribute((int)ATTR_RUID)))
                .ConvertAll(userRes => userRes.GetChildResource((int)Resources.RES_LIST_MEMBER_OF))
                .ForEach(memberOfList => WriteGroupMembership(memberOfList, groupId));

            // Every user not in usersInGroup is reported as removed, whether or not they were a
            // member before. Example: users 1, 2 and 3 with usersInGroup {2} report {1, 3}, even
            // if user 1 never belonged to the group.
            var usersRemovedFromGroupRes = mUserList
                .GetAllChildResources()
                .FindAll(userRes => !usersInGroup.Contains(userRes.GetIntAttribute((int)ATTR_RUID)));

            usersRemovedFromGroup =
                usersRemovedFromGroupRes.ConvertAll(userRes => userRes.GetIntAttribute((int)ATTR_RUID));

            // Removes the group from each such user's membership list; users who were not members
            // have no entry to remove.
            usersRemovedFromGroupRes
                .ConvertAll(userRes => userRes.GetChildResource((int)Resources.RES_LIST_MEMBER_OF))
                .ForEach(memberOfList => memberOfList.RemoveChildResourceByAttributeValue(
                    (int)ATTR_LGID, groupId.ToString()));

            return EditGroupMembershipResult.OK;
        }
        #region GetUserPrivileges(List<int> userIds)

        /// <summary>
        /// Collects the distinct LGIDs from the membership lists of the known users in userIds,
        /// skipping unknown IDs. It returns the privileges of those groups. Example: users in
        /// groups {1, 2} and {2} yield the privileges of groups 1 and 2, each group counted once.
        /// </summary>
        public IEnumerable<Ixvera.IFace.Userlogin.Privilege> GetUserPrivileges(List<int> userIds)
        {
            bool success = true;
            var groupMemberships = userIds
                .Where(id => UserExists(id))
                .Select(id => mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID, id.ToString(), out success))
                .Select(userRes => userRes.GetChildResource((int)Resources.RES_LIST_MEMBER_OF));

            Dus.Assert(success);

            // ToList runs the lazy membership queries at this point.
            var groupIds = groupMemberships.SelectMany(
                    memberOfListRes => memberOfListRes.GetAllChildResources()
                ).Select(memberOfRes => memberOfRes.GetIntAttribute((int)ATTR_LGID)).Distinct().ToList();

            return GetGroupPrivileges(groupIds);
        }

        /// <summary>
        /// Skips IDs with no group and gathers every privilege ID from the remaining groups' lists.
        /// Duplicates are removed before translation, and each ID is translated to the interface
        /// privilege. The result is lazy: it reads the store only when enumerated, and again on
        /// each enumeration.
        /// </summary>
        public IEnumerable<Ixvera.IFace.Userlogin.Privilege> GetGroupPrivileges(List<int> groupIds)
        {
            bool success = true;
            var privilegeLists = groupIds
                .Where(id => GroupExists(id))
                .Select(id => mGroupList.GetChildResourceByAttributeValue((int)ATTR_LGID, id.ToString(), out success))
                .Select(groupRes => groupRes.GetChildResource((int)Resources.RES_LIST_PRIVILEGES));

            Dus.Assert(success);

            return privilegeLists
                .SelectMany(privListRes => privListRes.GetAllChildResources())
                .Select(privRes => (RemPrivilegeIdEnum)privRes.GetIntAttribute((int)ATTR_PRIVILEGE_ID))
                .Distinct()
                .Select(remVal => RemAndAaiPrivilegeTranslator.Translate(remVal));
        }

        /// <summary>
        /// Finds groups by stored distinguished name and drops names with no stored group. It keeps
        /// only user-defined domain groups whose FQDN equals fullyQualifiedDomainName exactly, with
        /// case counting. It returns their distinct translated privileges as a list. Each DN is
        /// looked up once in the filter and again in the projection.
        /// </summary>
        public List<Privilege> GetGroupPrivileges(string fullyQualifiedDomainName, 
            List<string> groupDistinguishedNames)
        {

            var matchingGroups = groupDistinguishedNames.Where(dn =>
                {
                    bool success = true;
                    mGroupList.GetChildResourceByAttributeValue((int)ATTR_DN, dn, out success); 
                    return success;
                })
                .Select(dn =>
                {
                    bool success = true;
                    var result = mGroupList.GetChildResourceByAttributeValue((int)ATTR_DN, dn, out success);
                    Dus.Assert(success); 
                    return result;
                });
                    // Count() runs the lazy query once for the trace; the return statement runs it
                    // again.
                    Dus.Trace3("Retrieved " + matchingGroups.Count() + " groups with the right name.");
            // The stored group type is compared as an integer with userdef_domain, so built-in and
            // local groups never contribute privileges here.
            return matchingGroups.Where(r => r.GetIntAttribute((int)ATTR_GROUP_TYPE) == 
                (int)RemGroupNameEnum.userdef_domain)
                .Where(r => fullyQualifiedDomainName.Equals(r.GetStringAttribute((int)ATTR_FQDN)))
                .Select(groupRes => groupRes.GetChildResource((int)Resources.RES_LIST_PRIVILEGES))
                .Select(privListRes => privListRes.GetAllChildResources())
                .SelectMany(res => res)
                .Select(privRes => (RemPrivilegeIdEnum)privRes.GetIntAttribute((int)ATTR_PRIVILEGE_ID))
                .Distinct()
                .Select(remVal => RemAndAaiPrivilegeTranslator.Translate(remVal))
                .ToList();
        }

        #endregion

        /// <summary>
        /// Finds the RUID of the user whose name type and custom name match, ignoring case. found
        /// says whether a match exists; without one the return value is 0. The query is lazy and
        /// runs again for each Count, for the join and for FirstOrDefault.
        /// </summary>
        public int GetUserId(UserLoginId user, out bool found)
        {
            Dus.Trace3(string.Format("user = {0}", user));
            IEnumerable<int> ids = mUserList
                .GetAllChildResources()
                .Where(r => UserNameEquals(r, user))
                .Select(r => r.GetIntAttribute((int)ATTR_RUID));

            Dus.Assert(ids.Count() == 0 || ids.Count() == 1
                , "UserName + CustomUserName combination must be unique");

            found = ids.Count() > 0;
            Dus.Trace3(string.Format("found = {0} ids = [{1}]",
                found, string.Join(",", ids)));
            return ids.FirstOrDefault();
        }

        /// <summary>
        /// Returns the secret password value of the user with this RUID. First throws
        /// InvalidOperationException if no user has it, and the same holds for the RUID lookups
        /// below that end in First.
        /// </summary>
        public string GetEncryptedUserPassword(int userId)
        {
            return mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .Select(r => r.GetStringAttributeSecret((int)ATTR_PASSWORD))
                .First();
        }

        public string GetFullUserName(int userId)
        {
            return mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .Select(r => r.GetStringAttribute((int)ATTR_FULLNAME))
                .First();
        }

        public string GetEmailAddress(int userId)
        {
            return mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .Select(r => r.GetStringAttribute((int)ATTR_EMAIL))
                .First();
        }

        /// <summary>
        /// Returns the stored change time, or DateTime.MinValue when the record has no timestamp or
        /// it does not parse. Records created by AddUser have none until a password change.
        /// </summary>
        public DateTime GetPasswordTimestamp(int userId)
        {
            bool success;
            IResource userRes =
                mUserList.GetChildResourceByAttributeValue((int)ATTR_RUID, userId.ToString(), out success);
            Dus.Assert(success, "userId must refer to an existing user.");
            DateTime dateTime;
            if (userRes.HasAttribute((int)ATTR_PASSWORD_TS)
                && DateTime.TryParse(userRes.GetStringAttributeSecret((int)ATTR_PASSWORD_TS),
                out dateTime))
            {
                return dateTime;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// True only when the stored flag is 1.
        /// </summary>
        public bool IsAccountEnabled(int userId)
        {
            return mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .Select(r => r.GetIntAttribute((int)ATTR_USER_ENABLED) == 1)
                .First();
        }

        /// <summary>
        /// Writes REM_FALSE through the string overload, in the same form that WriteUserAttributes
        /// uses.
        /// </summary>
        public void DisableAccount(int userId)
        {
            var res = mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .First();

            WriteAttribute(res, ATTR_USER_ENABLED, "REM_FALSE");
        }

        /// <summary>
        /// True only when the stored OTP flag is 1.
        /// </summary>
        public bool UseOneTimePassword(int userId)
        {
            return mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .Select(r => r.GetIntAttribute((int)ATTR_USE_ONE_TIME_PASSWORD) == 1)
                .First();
        }

        /// <summary>
        /// Users whose SAM ID was only initialized by WriteUserAttributes return 0.
        /// </summary>
        public int GetSamId(int userId)
        {
            return mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .Select(r => r.GetIntAttribute((int)ATTR_SAMID))
                .First();
        }

        /// <summary>
        /// Casts the stored integer to the stored binding enum and maps it; an unmapped value ends
        /// in Dus.Fatal and an exception.
        /// </summary>
        public aaLicenseBindingType GetSamBindingType(int userId)
        {
            return mUserList
                .GetAllChildResources()
                .Where(r => r.GetIntAttribute((int)ATTR_RUID) == userId)
                .Select(r => GetAaLicenseBindingType((RemLicenseBindingTypeEnum)r.GetIntAttribute((int)ATTR_SAM_BINDING_TYPE)))
                .First();
        }

        /// <summary>
        /// One-to-one map of the three stored binding types onto the interface enum.
        /// </summary>
        private aaLicenseBindingType GetAaLicenseBindingType(RemLicenseBindingTypeEnum remValue)
        {
            switch (remValue)
            {
                case RemLicenseBindingTypeEnum.SerialNumber: return aaLicenseBindingType.SerialNumber;
                case RemLicenseBindingTypeEnum.None: return aaLicenseBindingType.None;
                case RemLicenseBindingTypeEnum.hwhash: return aaLicenseBindingType.HardwareHash;
                default:
                    Dus.Fatal("Unexpected value RemLicenseBindingTypeEnum." + remValue);
                    throw new System.Exception();
            }
        }

        public bool GetSamOnlyAuthentication()
        {
            return mAaSettings.GetBooleanAttribute((int)ATTR_SAM_ONLY_AUTHENTICATION);
        }

        /// <summary>
        /// The key is read and written through the secret accessors and passed through as given. No
        /// encryption happens in this class.
        /// </summary>
        public string GetEncryptedClusterKey()
        {
            return mAaSettings.GetStringAttributeSecret((int)ATTR_CLUSTER_KEY);
        }

        public void SetEncryptedClusterKey(string clusterKey)
        {
            mAaSettings.SetStringAttributeSecret((int)ATTR_CLUSTER_KEY, clusterKey);
        }

        public string GetClusterName()
        {
            return mAaSettings.GetStringAttribute((int)ATTR_CLUSTER_NAME);
        }

        public void SetClusterName(string clusterName)
        {
            mAaSettings.SetStringAttribute((int)ATTR_CLUSTER_NAME, clusterName);
        }

        /// <summary>
        /// Stores the group ID as is, without checking that the group exists.
        /// </summary>
        public void SetGroupForUnknownSmartCardGroups(int groupId)
        {
            mAaSettings.SetIntAttribute((int)ATTR_GROUPID_UNKNOWN_SMARTCARD_USERS, groupId);
        }

        public int GetGroupForUnknownSmartCardGroups()
        {
            return mAaSettings.GetIntAttribute((int)ATTR_GROUPID_UNKNOWN_SMARTCARD_USERS);
        }

        public void SetEnableGroupForUnknownSmartCardGroups(bool enabled)
        {
            mAaSettings.SetBooleanAttribute((int)ATTR_ENABLE_GROUPID_UNKNOWN_SMARTCARD_USERS, enabled);
        }

        public bool GetEnableGroupForUnknownSmartCardGroups()
        {
            return mAaSettings.GetBooleanAttribute((int)ATTR_ENABLE_GROUPID_UNKNOWN_SMARTCARD_USERS);
        }

        public void SetEnableSmartCardPinCode(bool enabled)
        {
            mAaSettings.SetBooleanAttribute((int)ATTR_ENABLE_PINCODE, enabled);
        }

        public bool GetEnableSmartCardPinCode()
        {
            return mAaSettings.GetBooleanAttribute((int)ATTR_ENABLE_PINCODE);
        }

        public bool GetEnableNfcCardPinCode()
        {
            return mAaSettings.GetBooleanAttribute((int)ATTR_ENABLE_NFC_PINCODE);
        }

        public void SetEnableNfcCardPinCode(bool enabled)
        {
            mAaSettings.SetBooleanAttribute((int)ATTR_ENABLE_NFC_PINCODE, enabled);
        }

        /// <summary>
        /// Asserts that the hash attribute is present before reading it from the services settings.
        /// </summary>
        public string GetControllerHardwareHash()
        {
            Dus.Trace2("GetSerialNumber ");
            Dus.Assert(mServicesSettings.HasAttribute((int)ATTR_CONTROLLER_HARDWARE_HASH), "ATTR_CONTROLLER_HARDWARE_HASH missing");
            var hwHash = mServicesSettings.GetStringAttribute((int)ATTR_CONTROLLER_HARDWARE_HASH);
            Dus.Trace2("HW Hash: " + hwHash);
            return hwHash;
        }

        /// <summary>
        /// Builds a dictionary of Domain objects keyed by ATTR_DOMAIN_KEY while holding
        /// mDomainsLock. Some attributes are read only when present: the UPN suffix, the search
        /// base, the server name with its port and selection flag, and the login name with its
        /// secret password. Each paired attribute must exist once its partner does. Dictionary.Add
        /// throws ArgumentException if two records share a key.
        /// </summary>
        public Dictionary<int, Domain> GetDomainsFromRem()
        {

            var result = new Dictionary<int, Domain>();
            Dus.Trace2();
            lock (mDomainsLock)
            {
                foreach (var domainResource in mDomainsList.GetAllChildResources())
                {
                    var domain = new Domain();
                    domain.DomainName = domainResource.GetStringAttribute((int)ATTR_LOCAL_DOMAINNAME);
                    domain.Description = domainResource.GetStringAttribute((int)ATTR_COMMENT);
                    domain.FullyQualifiedDomainName = domainResource.GetStringAttribute((int)ATTR_FULL_DOMAINNAME);
                    if (domainResource.HasAttribute((int) ATTR_UPN_SUFFIX))
                    {
                        domain.UserNameSuffix = domainResource.GetStringAttribute((int) ATTR_UPN_SUFFIX);
                    }
                    if (domainResource.HasAttribute((int)ATTR_SERVERNAME))
                    {
                        domain.HostName = domainResource.GetStringAttribute((int)ATTR_SERVERNAME);
                        Dus.Assert(domainResource.HasAttribute((int)ATTR_PORT),
                            "When a hostname is present a port must be set too");
                        domain.Port = domainResource.GetIntAttribute((int)ATTR_PORT);
                        Dus.Assert(domainResource.HasAttribute((int)ATTR_SERVER_IS_SELECTED),
                            "When a hostname is present IsHostChosenFromDetectedList must be set too");
                        // The selection flag counts as true only at 1; the same holds for the two
                        // enable flags below.
                        domain.IsHostChosenFromDetectedList = domainResource.GetIntAttribute((int)ATTR_SERVER_IS_SELECTED) == 1;
                    }
                    domain.AuthenticationStrategy = Convert2CosDomainAuthenticationStrategy(
                        (RemDomainAuthenticationStrategyEnum)domainResource.GetIntAttribute((int)ATTR_AUTHENTICATION_TYPE));
                    if (domainResource.HasAttribute((int)ATTR_LOGIN_USERNAME))
                    {
                        domain.LoginUserName = domainResource.GetStringAttribute((int)ATTR_LOGIN_USERNAME);
                        Dus.Assert(domainResource.HasAttribute((int)ATTR_PASSWORD),
                            "When username is present password must be present also.");
                        domain.LoginPassword = domainResource.GetStringAttributeSecret((int)ATTR_PASSWORD);
                    }
                    if (domainResource.HasAttribute((int)ATTR_BASE_DN))
                    {
                        domain.SearchBase = domainResource.GetStringAttribute((int)ATTR_BASE_DN);
                    }

                    domain.EnableForOperatorLogin = domainResource.GetIntAttribute((int) ATTR_ENABLE_OL) == 1;
                    domain.OperatorLoginSearchFilter = domainResource.GetStringAttribute((int)ATTR_OL_SEARCH);
                    domain.DisplayNameAttribute = domainResource.GetStringAttribute((int)ATTR_DISPLAYNAME);
                    domain.MemberOfAttribute = domainResource.GetStringAttribute((int)ATTR_MEMBEROF);
                    domain.GroupsSearchFilter = domainResource.GetStringAttribute((int)ATTR_GROUP_SEARCH);
                    domain.GroupNameAttribute = domainResource.GetStringAttribute((int)ATTR_LDAP_GROUPNAME);
                    domain.GroupDescriptionAttribute = domainResource.GetStringAttribute((int)ATTR_DESCRIPTION);
                    domain.GroupDistinguishedNameAttribute = domainResource.GetStringAttribute((int)ATTR_OBJECT_DN);
                    domain.EnableForScanToEmail = domainResource.GetIntAttribute((int)ATTR_ENABLE_STE) == 1;
                    domain.EmailAddressAttribute = domainResource.GetStringAttribute((int)ATTR_SCAN_ENABLED);
                    domain.ScanToEmailSearchFilter = domainResource.GetStringAttribute((int)ATTR_STE_SEARCH);
                    domain.MaxNofEntries = domainResource.GetIntAttribute((int)ATTR_MAX_ENTRIES);
                    domain.Timeout = domainResource.GetIntAttribute((int)ATTR_SEARCH_TIMEOUT);
                    domain.NfcCardIdSearchFilter = domainResource.GetStringAttribute((int)ATTR_NFCCARD_SEARCH);


                    // The domain key, not the record's position, becomes the dictionary key, so
                    // callers address domains by the same ID that SaveDomainOnRem and
                    // DeleteDomainsOnRem take.
                    result.Add(domainResource.GetIntAttribute((int)ATTR_DOMAIN_KEY), domain);
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the stored strategy to the interface strategy; unknown values reach Dus.Fatal and
        /// then throw ArgumentOutOfRangeException.
        /// </summary>
        private DomainAuthenticationStrategy Convert2CosDomainAuthenticationStrategy(
            RemDomainAuthenticationStrategyEnum remValue)
        {
            switch (remValue)
            {
                case RemDomainAuthenticationStrategyEnum.delegat:
                    return DomainAuthenticationStrategy.DELEGATION;
                case RemDomainAuthenticationStrategyEnum.kerberos:
                    return DomainAuthenticationStrategy.KERBEROS;
                case RemDomainAuthenticationStrategyEnum.simple:
                    return DomainAuthenticationStrategy.SIMPLE;
                default:
                    Dus.Fatal("Unexpected RemDomainAuthenticationStrategyEnum " + remValue);
                    throw new ArgumentOutOfRangeException("remValue");
            }
        }

        /// <summary>
        /// Inverse of Convert2CosDomainAuthenticationStrategy; a value outside the three cases
        /// falls through to Dus.Fatal and the exception.
        /// </summary>
        private RemDomainAuthenticationStrategyEnum Convert2RemDomainAuthenticationStrategy(DomainAuthenticationStrategy cosiValue)
        {
            switch(cosiValue)
            {
                case DomainAuthenticationStrategy.DELEGATION: return RemDomainAuthenticationStrategyEnum.delegat;
                case DomainAuthenticationStrategy.KERBEROS: return RemDomainAuthenticationStrategyEnum.kerberos;
                case DomainAuthenticationStrategy.SIMPLE: return RemDomainAuthenticationStrategyEnum.simple;
            }

            Dus.Fatal("Unexpected cosi.DomainAuthenticationStrategy " + cosiValue);
            throw new ArgumentOutOfRangeException("cosiValue");
        }

        /// <summary>
        /// Removes the records carrying each key; keys with no record are passed over.
        /// </summary>
        public void DeleteDomainsOnRem(List<int> domainsToDelete)
        {
            Dus.Trace3();
            lock (mDomainsLock)
            {
                foreach (var id in domainsToDelete)
                {
                    // remove all resources where domain id matches "id"
                    mDomainsList.RemoveChildResourceByAttributeValue((int)ATTR_DOMAIN_KEY, id.ToString());
                }
            }
        }

        /// <summary>
        /// Acts as insert or replace. The new record is built first, then any record with the same
        /// key is removed and the new one is appended. A replaced domain therefore moves to the end
        /// of the list.
        /// </summary>
        public void SaveDomainOnRem(int id, Domain domain)
        {
            Dus.Trace3();
            lock (mDomainsLock)
            {
                var domainResource = CreateNewDomainResource(id, domain);
                mDomainsList.RemoveChildResourceByAttributeValue((int)ATTR_DOMAIN_KEY, id.ToString());
                mDomainsList.AddChildResource(domainResource);
            }
        }

        /// <summary>
        /// Builds a detached RES_DOMAIN with default properties and one read-only attribute per
        /// domain field. Optional fields are written only when present: a host name requires a port
        /// and selection flag, and a login name requires a password, mirroring the reads in
        /// GetDomainsFromRem. Integers, booleans (as 1 or 0) and the strategy enum are all written
        /// as text.
        /// </summary>
        private IResource CreateNewDomainResource(
            int id,
            Domain domain)
        {
            lock (mDomainsLock)
            {
                bool success;
                IResource domainResource;
                domainResource = mPersistServerSession.CreateResource((int)Resources.RES_DOMAIN, new ResourceProperties(), out success);
                Dus.Assert(success, "Failed to create RES_DOMAIN with id " + id);
                AddDomainAttribute(domainResource, ATTR_DOMAIN_KEY, id.ToString());
                AddDomainAttribute(domainResource, ATTR_LOCAL_DOMAINNAME, domain.DomainName);
                AddDomainAttribute(domainResource, ATTR_COMMENT, domain.Description);
                AddDomainAttribute(domainResource, ATTR_FULL_DOMAINNAME, domain.FullyQualifiedDomainName);
                if (domain.HasUserNameSuffix)
                {
                    AddDomainAttribute(domainResource, ATTR_UPN_SUFFIX, domain.UserNameSuffix);
                }
                if (domain.HasHostName)
                {
                    AddDomainAttribute(domainResource, ATTR_SERVERNAME, domain.HostName);
                    Dus.Assert(domain.HasPort, "When hostname is present port must be present also");
                    AddDomainAttribute(domainResource, ATTR_PORT, domain.Port.ToString());
                    Dus.Assert(domain.HasIsHostChosenFromDetectedList, "When hostname is present IsHostChosenFromDetectedList must be present also");
                    AddDomainAttribute(domainResource, ATTR_SERVER_IS_SELECTED, domain.IsHostChosenFromDetectedList.Value);
                }
                AddDomainAttribute(domainResource, ATTR_AUTHENTICATION_TYPE,
                    Convert2RemDomainAuthenticationStrategy(domain.AuthenticationStrategy));
                if (domain.HasLoginUserName)
                {
                    AddDomainAttribute(domainResource, ATTR_LOGIN_USERNAME, domain.LoginUserName);
                    Dus.Assert(domain.HasLoginPassword, "When username is present password must be present also");
                    // The login password is the only attribute here that is written as secret.
                    AddDomainAttribute(domainResource, ATTR_PASSWORD, domain.LoginPassword, secret:true);
                }
                if (domain.HasSearchBase)
                {
                    AddDomainAttribute(domainResource, ATTR_BASE_DN, domain.SearchBase);
                }
                
                AddDomainAttribute(domainResource, ATTR_ENABLE_OL, domain.EnableForOperatorLogin);
                AddDomainAttribute(domainResource, ATTR_OL_SEARCH, domain.OperatorLoginSearchFilter);
                AddDomainAttribute(domainResource, ATTR_DISPLAYNAME, domain.DisplayNameAttribute);
                AddDomainAttribute(domainResource, ATTR_MEMBEROF, domain.MemberOfAttribute);
                AddDomainAttribute(domainResource, ATTR_GROUP_SEARCH, domain.GroupsSearchFilter);
                AddDomainAttribute(domainResource, ATTR_LDAP_GROUPNAME, domain.GroupNameAttribute);
                AddDomainAttribute(domainResource, ATTR_DESCRIPTION, domain.GroupDescriptionAttribute);
                AddDomainAttribute(domainResource, ATTR_OBJECT_DN, domain.GroupDistinguishedNameAttribute);
                AddDomainAttribute(domainResource, ATTR_ENABLE_STE, domain.EnableForScanToEmail);
                AddDomainAttribute(domainResource, ATTR_SCAN_ENABLED, domain.EmailAddressAttribute);
                AddDomainAttribute(domainResource, ATTR_STE_SEARCH, domain.ScanToEmailSearchFilter);
                AddDomainAttribute(domainResource, ATTR_MAX_ENTRIES, domain.MaxNofEntries.ToString());
                AddDomainAttribute(domainResource, ATTR_SEARCH_TIMEOUT, domain.Timeout.ToString());
                AddDomainAttribute(domainResource, ATTR_NFCCARD_SEARCH, domain.NfcCardIdSearchFilter);
                return domainResource;
            }
        }

        /// <summary>
        /// Stores the strategy as its integer value in text, which GetDomainsFromRem reads back
        /// with GetIntAttribute.
        /// </summary>
        private void AddDomainAttribute(IResource domainResource, Attributes attributeId, RemDomainAuthenticationStrategyEnum value)
        {
            AddDomainAttribute(domainResource, attributeId, Convert.ToString((int)value));
        }

        /// <summary>
        /// Creates one read-only, backed-up attribute and asserts that the creation succeeded. The
        /// failure message prints *** in place of a secret value.
        /// </summary>
        private void AddDomainAttribute(IResource domainResource, Attributes attributeId, string value, bool secret = false)
        {
            var attributeValue = new AttributeItem();
            attributeValue.Id = (int)attributeId;
            attributeValue.Value = value;
            var attributeProps = new AttributeProperties();
            attributeProps.Backup = BackupType.Backup;
            attributeProps.Access = AccessType.Read_Only;
            attributeProps.Secret = secret;
            attributeValue.Properties = attributeProps;
            Dus.Assert(domainResource.CreateAttribute(attributeValue), "Error creating child attribute with id "+attributeId+" and value "+(secret ? "***" : value));
        }

        /// <summary>
        /// Booleans are stored as "1" or "0", matching the == 1 tests in GetDomainsFromRem.
        /// </summary>
        private void AddDomainAttribute(IResource domainResource, Attributes attributeId, bool value)
        {
            AddDomainAttribute(domainResource, attributeId, Convert.ToString(value ? 1 : 0));
        }

        public bool GetSmbFilesharingEnabled()
        {
            return mServicesSettings.GetBooleanAttribute((int)ATTR_ENABLE_SMB);
        }

        /// <summary>
        /// After the SMB flag is stored, the hotfolder input channel is enabled when either SMB or
        /// WebDAV is on. Example: turning SMB off while WebDAV is on keeps the channel enabled.
        /// </summary>
        public void SetSmbFilesharingEnabled(bool enabled)
        {
            Dus.Trace2(string.Format("enabled = {0}", enabled));
            mServicesSettings.SetBooleanAttribute((int)ATTR_ENABLE_SMB, enabled);
            SetHotfolderInputChannelEnabled(enabled || GetWebdavFilesharingEnabled());
        }

        public bool GetWebdavFilesharingEnabled()
        {
            return mServicesSettings.GetBooleanAttribute((int)ATTR_ENABLE_WEBDAV);
        }

        /// <summary>
        /// The WebDAV flag is written first, so the channel state combines the new value with the
        /// stored SMB flag.
        /// </summary>
        public void SetWebdavFilesharingEnabled(bool enabled)
        {
            Dus.Trace2(string.Format("enabled = {0}", enabled));
            mServicesSettings.SetBooleanAttribute((int)ATTR_ENABLE_WEBDAV, enabled);
            SetHotfolderInputChannelEnabled(enabled || GetSmbFilesharingEnabled());
        }

        /// <summary>
        /// Finds the input channel whose ATTR_MIME_TYPE is CHANNEL_SMB_HOTFOLDER, compared as raw
        /// text, and sets its enabled flag. Both lookups are asserted.
        /// </summary>
        private void SetHotfolderInputChannelEnabled(bool enabled)
        {
            bool success;
            var inputChannels = mPersistServerSession.GetResourceByPath("RES_LIST_INPUT_CHANNELS", out success);
            Dus.Assert(success, "RES_LIST_INPUT_CHANNELS not found");
            var hotfolderInputChannel = inputChannels.GetChildResourceByUnconvertedAttributeValue(
                (int)ATTR_MIME_TYPE, "CHANNEL_SMB_HOTFOLDER", ref success);
            Dus.Assert(success, "cannot find hotfolder input channel CHANNEL_SMB_HOTFOLDER");
            hotfolderInputChannel.SetBooleanAttribute((int)ATTR_ATTR_ENABLED, enabled);
        }

        /// <summary>
        /// Creates a hotfolder record with the given ID and names. An LGID is added only when
        /// restrictToGroupId has a value, and GetAllHotfolders reads its absence back as null. No
        /// check is made for an existing record with the same folder ID.
        /// </summary>
        public void AddHotfolder(int folderId, string hotfolderName, string workflowName,
            int? restrictToGroupId)
        {
            bool success;
            IResource hotfolder;
            hotfolder = mPersistServerSession.CreateResource((int)Resources.RES_HOTFOLDER, new ResourceProperties(), out success);
            Dus.Assert(success, "Could not create hotfolder resource");
            WriteAttribute(hotfolder, ATTR_FOLDER_ID, folderId);
            WriteAttribute(hotfolder, ATTR_HOTFOLDER_NAME, hotfolderName);
            WriteAttribute(hotfolder, ATTR_WORKFLOW_NAME, workflowName);
            if (restrictToGroupId != null)
            {
                WriteAttribute(hotfolder, ATTR_LGID, restrictToGroupId.Value);
            }
            mHotfolderList.AddChildResource(hotfolder);
        }

        /// <summary>
        /// Updates the names in place with plain setters, so the record must already have those
        /// attributes. A null group deletes the LGID attribute, so GetAllHotfolders then reports
        /// null for it.
        /// </summary>
        public void UpdateHotfolder(int folderId, string hotfolderName, string workflowName,
            int? restrictToGroupId)
        {
            bool success;
            IResource hotfolder;
            hotfolder = mHotfolderList.GetChildResourceByAttributeValue((int)ATTR_FOLDER_ID, folderId.ToString(), out success);
            Dus.Assert(success, "Unable to find hotfolder");
            hotfolder.SetStringAttribute((int)ATTR_HOTFOLDER_NAME, hotfolderName);
            hotfolder.SetStringAttribute((int)ATTR_WORKFLOW_NAME, workflowName);
            if (restrictToGroupId != null)
            {
                WriteAttribute(hotfolder, ATTR_LGID, restrictToGroupId.Value);
            }
            else
            {
                hotfolder.DeleteAttribute((int)ATTR_LGID);
            }
        }

        /// <summary>
        /// The removal result is only traced; an unknown ID does not fail.
        /// </summary>
        public void DeleteHotfolder(int hotfolderId)
        {
            var success = mHotfolderList.RemoveChildResourceByAttributeValue((int)ATTR_FOLDER_ID, hotfolderId.ToString());
            Dus.Trace2("Deleting hotfolderId " + hotfolderId + " from Rem. Success: " + success.ToString());
        }

        /// <summary>
        /// Calls the callback once per hotfolder with its ID, name, workflow and optional group. It
        /// returns one more than the largest ID seen, counting up from 0. Example: IDs 2 and 5
        /// return 6, and an empty list returns 1.
        /// </summary>
        public int GetAllHotfolders(Action<int, string, string, int?> hotfolderRetreived)
        {
            var maxFolderIndex = 0;
            foreach (var hotfolder in mHotfolderList.GetAllChildResources())
            {
                var hotfolderName = hotfolder.GetStringAttribute((int)ATTR_HOTFOLDER_NAME);
                var workflowName = hotfolder.GetStringAttribute((int)ATTR_WORKFLOW_NAME);
                var folderIndex = hotfolder.GetIntAttribute((int)ATTR_FOLDER_ID);
                int? groupId = null;
                if (hotfolder.HasAttribute((int)ATTR_LGID))
                {
                    groupId = hotfolder.GetIntAttribute((int)ATTR_LGID);
                }
                Dus.Trace2("found " + hotfolderName);
                hotfolderRetreived(folderIndex, hotfolderName, workflowName, groupId);
                if (folderIndex > maxFolderIndex)
                {
                    maxFolderIndex = folderIndex;
                }
            }
            return maxFolderIndex + 1;
        }

        /// <summary>
        /// A second call returns at once. The first call unregisters the session and drops the
        /// server references, so later calls that need the session find it null.
        /// </summary>
        public void Dispose()
        {
            if (mDisposed)
            {
                return;
            }
            mPersistServerSession.UnregisterClient();
            mPersistServerSession = null;
            mPersistServer = null;

            Dus.Trace2();
            mDisposed = true;
        }
    }
}
