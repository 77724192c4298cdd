/*
 * Bridges the accounting server and the persist store's accounting settings resource, reading and
 * writing its attributes and its list of account ids. The constructor connects and registers a
 * persist session, finds the settings resource, subscribes for attribute changes, snapshots the
 * header format and log directory, and builds a table of "method" keys. The ISettings entry points
 * route each key by prefix: "rem" keys are read or written directly as unconverted string
 * attributes by path, while "method" keys go through get and set delegates that call into
 * AccountingServer and convert values to and from strings. Attribute change notifications are
 * translated and forwarded to the observer set through SetObserver, and are dropped while none is
 * set. OnDisconnect unsubscribes and nulls the session, so session-based calls made after it will
 * fail.
 */
using System;
using System.Collections.Generic;

using Ixvera.IFace.Accounti;
using Ixvera.IFace.Persisti;

using Dus = Ixvera.Proglibs.Dus.Dus;
using RemAccBehaviourEnum = Ixvera.ctlrsvc.Persist.Types.RemAccBehaviourEnum;
using RemAccNewFileEnum = Ixvera.ctlrsvc.Persist.Types.RemAccNewFileEnum;
using RemAccHeaderFormatEnum = Ixvera.ctlrsvc.Persist.Types.RemAccHeaderFormatEnum;
using RemBoolEnum = Ixvera.ctlrsvc.Persist.Types.RemBoolEnum;
using SDSCat = Ixvera.Proglibs.Dus.Dus.SDSCat;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    #region Local class

    /// <summary>
    /// Implements ISettings for keyed get and set requests and INotifyAttribute so that it can
    /// receive change callbacks from the settings resource it subscribes to.
    /// </summary>
    internal sealed class AccountingPersistClient : Ixvera.IFace.Accounti.ISettings, Ixvera.IFace.Persisti.INotifyAttribute
    {
        #region Attributes

        /// <summary>
        /// Maps a "method:/" key to the delegates and string converters for that setting; filled
        /// once by PopulateSettingsDictionary at the end of construction.
        /// </summary>
        private readonly Dictionary<string, SettingFunctions> mSettingsFunctions;

        private readonly AccountingServer mAccountingServer;
        /// <summary>
        /// Registered in the constructor and set to null by OnDisconnect; every path-based read and
        /// write and every new account resource goes through it.
        /// </summary>
        private Ixvera.IFace.Persisti.IServerSession mPersistServerSession;
        /// <summary>
        /// The RES_ACCOUNTING_SETTINGS resource, resolved once in the constructor; the typed
        /// getters and setters and the account id list all hang off it.
        /// </summary>
        private readonly IResource mAccountingSettings;

        private IPersistObserver mObserver;

        /// <summary>
        /// Prefix for "rem" keys; appending "/ATTR_..." gives the full path handed to the session's
        /// path-based attribute calls.
        /// </summary>
        private readonly string mResAccountingSettings = "rem:/RES_CTLRSVC_SETTINGS/RES_AA/RES_ACCOUNTING_SETTINGS";

        /// <summary>
        /// One-to-one map from the persisted behaviour enum to the accounting interface's
        /// behaviour; used in both directions, and its three entries bound which persisted values
        /// can be converted.
        /// </summary>
        private readonly Dictionary<Ixvera.ctlrsvc.Persist.Types.RemAccBehaviourEnum, AccountingBehavior> mPersist2Accounti;

        /// <summary>
        /// Captured once during construction, so later changes on persist are not reflected here.
        /// </summary>
        internal readonly RemAccHeaderFormatEnum AccountingHeaderFormat;
        /// <summary>
        /// Snapshot taken at construction; GetAccountingLogDirectory reads the live attribute
        /// instead.
        /// </summary>
        internal readonly string AccountingLogDirectory;

        #endregion

        #region Interface

        /// <summary>
        /// The session must be registered before any GetSetting call, because GetSetting reads
        /// through it; the header format and log directory reads therefore come after registration
        /// and the subscription.
        /// </summary>
        internal AccountingPersistClient(AccountingServer accountingServer)
        {
            Dus.Trace2();     

            mSettingsFunctions = new Dictionary<string, SettingFunctions>();

            mAccountingServer = accountingServer;

            IPersist persist = PersistConnector.Connect();
            mPersistServerSession = persist.RegisterClient("AccountingServer");

            bool result = false;
            // The same path that mResAccountingSettings names, but without the "rem:/" prefix, as
            // GetResourceByPath expects.
            mAccountingSettings = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_AA/RES_ACCOUNTING_SETTINGS", out result);
            Dus.Assert(result, "Cannot find 'RES_CTLRSVC_SETTINGS/RES_AA/RES_ACCOUNTING_SETTINGS' on persist");
            // From here on AttributeChanged can be called, although it ignores notifications until
            // SetObserver has supplied an observer.
            mAccountingSettings.SubscribeAttributeChanged(this);

            mPersist2Accounti = new Dictionary<RemAccBehaviourEnum, AccountingBehavior>()
            {
                {RemAccBehaviourEnum.REM_ACC_BEHAVIOUR_DISABLED,    AccountingBehavior.DISABLED},
                {RemAccBehaviourEnum.REM_ACC_BEHAVIOUR_OPTIONAL,    AccountingBehavior.OPTIONAL},
                {RemAccBehaviourEnum.REM_ACC_BEHAVIOUR_MANDATORY,   AccountingBehavior.MANDATORY},
            };

            string headerFormat = GetSetting($"{mResAccountingSettings}/ATTR_ACCOUNTING_HEADER_FORMAT").Value;
            // Parses the stored text as a member name of the header format enum and assigns the
            // readonly field through the out parameter.
            result = RemAccHeaderFormatEnum.TryParse(headerFormat, out AccountingHeaderFormat);
            Dus.Assert(result, $"Cannot parse {headerFormat} into a RemAccHeaderFormatEnum");

            AccountingLogDirectory = GetSetting($"{mResAccountingSettings}/ATTR_ACCOUNTING_LOG_DIRECTORY").Value;

            // Runs last, so "method" keys cannot be served until construction has finished.
            PopulateSettingsDictionary();
        }

        /// <summary>
        /// Registers the two "method" keys. Each entry pairs a getter and a setter on
        /// AccountingServer, or on this class, with converters to and from the string form used in
        /// SettingItem.Value.
        /// </summary>
        private void PopulateSettingsDictionary()
        {
            //
            // Identification            
            //
            Func<object> identificationFunction = () =>                
            {
                return mAccountingServer.GetAaAccountingIdentificationIsEnabled();
            };

            Action<object> identificationAction = (enabled) =>
            {
                mAccountingServer.SetAaAccountingIdentificationIsEnabled((bool)enabled);
            };

            // Identification is exchanged as "1" or "0": true becomes "1", and only the exact
            // string "1" reads back as true, so "true" or "TRUE" sets it to false.
            SettingFunctions setting = new SettingFunctions(identificationFunction, identificationAction, ConvertBoolToRemString, ConvertRemStringToBool);
            mSettingsFunctions.Add("method:/aa.accounting#IdentificationIsEnabled", setting);

            //
            // New account log file
            //
            Func<object> loggingFunction = () =>
            {
                return GetNewAccountLogFile();
            };

            Action<object> loggingAction = (period) =>
            {
                mAccountingServer.SetNewAccountLogFile((RemAccNewFileEnum)period);
            };

            // The new-file period is exchanged as the enum member name, formatted with the
            // invariant culture and parsed back by ConvertStringToAccNewFileEnum.
            setting = new SettingFunctions(loggingFunction, loggingAction, o => ConvertToString((RemAccNewFileEnum)o), ConvertStringToAccNewFileEnum);
            mSettingsFunctions.Add("method:/newAccountLogFile", setting);
        }

        internal void SetObserver(IPersistObserver observer)
        {
            mObserver = observer;
        }

        /// <summary>
        /// Unsubscribes before unregistering so that no callback arrives on a session that is being
        /// torn down; afterwards any method using mPersistServerSession will throw.
        /// </summary>
        internal void OnDisconnect()
        {
            mAccountingSettings.UnsubscribeAttributeChanged(this);
            mPersistServerSession.UnregisterClient();
            mPersistServerSession = null;
        }

        /// <summary>
        /// Each of these getters reads the current attribute through the session on every call, so
        /// callers see live values and nothing is cached.
        /// </summary>
        internal bool GetAccountingEnabled()
        {
            // The stored value counts as enabled only if it matches the REM_BOOL_ENUM_TRUE member
            // name without regard to case; any other text, including "1", gives false.
            bool enabled = ConvertRemBoolStringToBool(GetSetting($"{mResAccountingSettings}/ATTR_ENABLED").Value);
            Dus.Trace2($"GetAccountingEnabled: {enabled}");
            return enabled;
        }

        internal bool GetAccountingSuppressJobName()
        {
            bool suppressJobName = ConvertRemBoolStringToBool(GetSetting($"{mResAccountingSettings}/ATTR_JOBNAME_HIDING_ENABLED").Value);
            Dus.Trace2($"GetAccountingSuppressJobName: '{suppressJobName}'");
            return suppressJobName;
        }        

        internal bool GetAccountingSuppressUserName()
        {
            bool suppressUserName = ConvertRemBoolStringToBool(GetSetting($"{mResAccountingSettings}/ATTR_USERNAME_HIDING_ENABLED").Value);
            Dus.Trace2($"GetAccountingSuppressUserName: '{suppressUserName}'");
            return suppressUserName;
        }        

        internal string GetAccountingFieldSeparator()
        {
            string fieldSeparator = GetSetting($"{mResAccountingSettings}/ATTR_FIELD_SEPARATOR").Value;
            Dus.Trace2($"GetAccountingFieldSeparator: '{fieldSeparator}'");
            return fieldSeparator;
        }        

        internal bool GetAccountingUtf8Header()
        {
            bool utf8Header = ConvertRemBoolStringToBool(GetSetting($"{mResAccountingSettings}/ATTR_ACCOUNTING_UTF8_HEADER").Value);
            Dus.Trace2($"GetAccountingUtf8Header: '{utf8Header}'");
            return utf8Header;
        }        

        /// <summary>
        /// Returns a boxed enum so that it can serve as the from-string converter in the
        /// SettingFunctions table as well as a helper for GetNewAccountLogFile.
        /// </summary>
        private object ConvertStringToAccNewFileEnum(string newFileString)
        {
            RemAccNewFileEnum period;
            Dus.Assert(Enum.TryParse(newFileString, out period), $"Cannot parse {newFileString} into a RemAccNewFileEnum");
            return period;
        }

        /// <summary>
        /// Both this getter and SetNewAccountLogFile go through the "rem" path of
        /// ATTR_ACCOUNTING_NEW_FILE, storing the member name as text.
        /// </summary>
        internal RemAccNewFileEnum GetNewAccountLogFile()
        {
            return (RemAccNewFileEnum)ConvertStringToAccNewFileEnum(GetSetting($"{mResAccountingSettings}/ATTR_ACCOUNTING_NEW_FILE").Value);
        }

        internal void SetNewAccountLogFile(RemAccNewFileEnum period)
        {
            SetSetting(new SettingItem()
            {
                Key = $"{mResAccountingSettings}/ATTR_ACCOUNTING_NEW_FILE",
                Value = period.ToString()
            });
        }

        /// <summary>
        /// Translates the interface behaviour back to the persisted enum and writes it as an
        /// integer attribute, which then raises ATTR_ACCOUNTING_BEHAVIOUR notifications to
        /// subscribers.
        /// </summary>
        internal void SetAccountingBehavior(AccountingBehavior behavior)
        {
            // The reverse lookup below scans the map for the first key with this value; the map is
            // one-to-one, so exactly one key matches. DISABLED is only the starting value before that
            // scan.
            Dus.Assert(mPersist2Accounti.ContainsValue(behavior), "Cannot find accounti.AccountingBehaviour." + behavior + " in mPersist2Accounti dictionary");
            RemAccBehaviourEnum remBehaviour = RemAccBehaviourEnum.REM_ACC_BEHAVIOUR_DISABLED;
            foreach (KeyValuePair<Ixvera.ctlrsvc.Persist.Types.RemAccBehaviourEnum, AccountingBehavior> item in mPersist2Accounti)
            {
                if (item.Value == behavior)
                {
                    remBehaviour = item.Key;
                    break;
                }
            }
            mAccountingSettings.SetIntAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_BEHAVIOUR, (int)remBehaviour);
        }

        /// <summary>
        /// Reads as a string the same attribute that SetAccountingBehavior writes as an integer;
        /// Enum.TryParse accepts either a member name or a numeric string, and the result is then
        /// mapped through mPersist2Accounti.
        /// </summary>
        internal AccountingBehavior GetAccountingBehavior()
        {
            string value = mAccountingSettings.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_BEHAVIOUR);

            RemAccBehaviourEnum remBehaviour;
            Dus.Assert(Enum.TryParse(value, out remBehaviour), "Cannot parse " + value + " into a RemAccBehaviourEnum");

            Dus.Assert(mPersist2Accounti.ContainsKey(remBehaviour), "Cannot convert RemAccBehaviourEnum." + remBehaviour + " into accounti.AccountingBahaviour");
            return mPersist2Accounti[remBehaviour];
        }

        internal string GetFieldSeparator()
        {
            Dus.Trace2("Get field separator");
            return mAccountingSettings.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_FIELD_SEPARATOR);
        }

        /// <summary>
        /// Stores the flag as the integer value of the REM boolean enum rather than as text, in
        /// contrast to the string-based boolean getters above.
        /// </summary>
        internal void SetVerificationLevel(bool level)
        {
            RemBoolEnum remLevel = level ? RemBoolEnum.REM_BOOL_ENUM_TRUE : RemBoolEnum.REM_BOOL_ENUM_FALSE;
            mAccountingSettings.SetIntAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_VERIFICATION_LEVEL, (int)remLevel);
        }

        internal bool GetVerificationLevel()
        {
            // True only when the stored integer equals REM_BOOL_ENUM_TRUE; any other integer reads
            // as false.
            return mAccountingSettings.GetIntAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_VERIFICATION_LEVEL) == (int)RemBoolEnum.REM_BOOL_ENUM_TRUE;
        }

        internal void SetDefaultAccountId(string accountId)
        {
            mAccountingSettings.SetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_DEFAULT_ACCOUNT_ID, accountId);
        }

        /// <summary>
        /// May return null or empty; the trace reports either case as "Not specified".
        /// </summary>
        internal string GetDefaultAccountId()
        {
            string accountId = mAccountingSettings.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_DEFAULT_ACCOUNT_ID);
            Dus.Trace2($"Default account id = {(string.IsNullOrEmpty(accountId) ? "Not specified" : accountId)}");
            return accountId;
        }

        /// <summary>
        /// Looks for a child of the account list whose ATTR_ACCOUNT_ID equals the given id, and
        /// only the found flag is used.
        /// </summary>
        internal bool IsAccountIdPresent(string accountId)
        {
            bool found;
            mAccountingSettings.GetChildResource((int)Ixvera.ctlrsvc.Persist.Types.Resources.RES_LIST_ACCOUNT_IDS)
                .GetChildResourceByAttributeValue((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_ID, accountId, out found);

            if (!found)
            {
                // The literal id "99997" also counts as present when no list entry matches it.
                found = accountId.Equals("99997");
            }
            Dus.Trace2($"isAccountIdPresent(accountId={accountId}) = {(found ? "TRUE" : "FALSE")}");
            return found;
        }

        /// <summary>
        /// Returns an empty string when the id is not in the list. For the id "99997" the name is
        /// always "99997", overriding any stored name.
        /// </summary>
        internal string GetAccountName(string accountId)
        {
            IResource listRes = mAccountingSettings.GetChildResource((int)Ixvera.ctlrsvc.Persist.Types.Resources.RES_LIST_ACCOUNT_IDS);

            string accountName = string.Empty;
            bool found;
            IResource idRes = listRes.GetChildResourceByAttributeValue((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_ID, accountId, out found);
            if (found)
            {
                accountName = idRes.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_NAME);
            }
            if (accountId.Equals("99997"))
            {
                accountName = "99997";
            }

            Dus.Trace2(!string.IsNullOrEmpty(accountName) ? $"Account name for accountId {accountId} =  {accountName}" :
                                                    $"Account name for accountId {accountId} NOT FOUND");
            return accountName;
        }

        /// <summary>
        /// Removes every account entry in the list resource; the default account id attribute is
        /// left untouched.
        /// </summary>
        internal void ClearListAccountIds()
        {
            Dus.Trace2();
            mAccountingSettings.GetChildResource((int)Ixvera.ctlrsvc.Persist.Types.Resources.RES_LIST_ACCOUNT_IDS).RemoveAllChildResources();
        }

        /// <summary>
        /// Adds an account resource under the account list. Ids already in the list are skipped
        /// with only a trace, so inserting the same id twice leaves the first entry unchanged.
        /// </summary>
        internal void InsertAccount(AccountIdAttributes accountIdAttributes)
        {
            Dus.Trace2($"insert account id = {accountIdAttributes.AccountId}");
            IResource listRes = mAccountingSettings.GetChildResource((int)Ixvera.ctlrsvc.Persist.Types.Resources.RES_LIST_ACCOUNT_IDS);

            // Check for duplicates
            bool found;
            listRes.GetChildResourceByAttributeValue((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_ID, accountIdAttributes.AccountId, out found);
            if (found)
            {
                Dus.Trace2($"Insert Account is failed: accountId {accountIdAttributes.AccountId} already present");
                return;
            }

            // Insert
            bool created;
            // The new entry is backed up locally, is not temporary and is not a dynamic list.
            ResourceProperties props = new ResourceProperties()
            {
                DynamicList = false,
                Backup = BackupType.Local,
                Temporary = false,
                Access = AccessType.D
            };
            // The entry is fully filled in before it is attached to the list, so it holds all
            // three attributes that GetListAccountIds asserts.
            IResource accRes = mPersistServerSession.CreateResource((int)Ixvera.ctlrsvc.Persist.Types.Resources.RES_ACCOUNT_ID, props, out created);
            accRes.SetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_ID, accountIdAttributes.AccountId);
            accRes.SetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_NAME, accountIdAttributes.AccountName);
            accRes.SetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_COMMENT, accountIdAttributes.Comment);
            listRes.AddChildResource(accRes);
        }

        /// <summary>
        /// Builds one AccountIdAttributes per child of the account list, in the order
        /// GetAllChildResources returns them.
        /// </summary>
        internal List<AccountIdAttributes> GetListAccountIds()
        {
            var listAccountIds = new List<AccountIdAttributes>();
            Dus.Trace2("get list account ids");
            List<IResource> childRes = mAccountingSettings.GetChildResource((int)Ixvera.ctlrsvc.Persist.Types.Resources.RES_LIST_ACCOUNT_IDS).GetAllChildResources();
            foreach (IResource item in childRes)
            {
                // Each entry must carry id, name and comment; a missing one raises a fatal assert
                // rather than producing a partial record.
                Dus.Assert(item.HasAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_ID), "RES_LIST_ACCOUNT_IDS should have ATTR_ACCOUNT_ID", SDSCat.PCFWFatal);
                Dus.Assert(item.HasAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_NAME), "RES_LIST_ACCOUNT_IDS should have ATTR_ACCOUNT_NAME", SDSCat.PCFWFatal);
                Dus.Assert(item.HasAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_COMMENT), "RES_LIST_ACCOUNT_IDS should have ATTR_COMMENT", SDSCat.PCFWFatal);

                var account = new AccountIdAttributes()
                {
                    AccountId = item.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_ID),
                    AccountName = item.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_NAME),
                    Comment = item.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNT_COMMENT),
                };
                listAccountIds.Add(account);
            }
            Dus.Trace2($"Got {listAccountIds.Count} accountIds");
            return listAccountIds;
        }

        /// <summary>
        /// Unlike the AccountingLogDirectory field, this reads the attribute on every call, so it
        /// reflects changes made after construction.
        /// </summary>
        internal string GetAccountingLogDirectory()
        {
            Dus.Assert(mAccountingSettings.HasAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_LOG_DIRECTORY), "RES_CTLRSVC_SETTINGS / RES_AA / RES_ACCOUNTING_SETTINGS should have ATTR_ACCOUNTING_LOG_DIRECTORY", SDSCat.PCFWFatal);
            return mAccountingSettings.GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_LOG_DIRECTORY);
        }

        #region SettingsFunctions Conversion Functions

        /// <summary>
        /// Used for enum values; on an enum, ToString with a format provider yields the member
        /// name, for example the name of the chosen new-file period.
        /// </summary>
        private string ConvertToString<T>(T value) where T : IConvertible
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private int ConvertStringToInt(string value)
        {
            return (int.Parse(value));
        }

        private string ConvertBoolToRemBoolString(bool value)
        {
            return (value ? RemBoolEnum.REM_BOOL_ENUM_TRUE : RemBoolEnum.REM_BOOL_ENUM_FALSE).ToString();
        }

        private string ConvertStringToString(string value)
        {
            return value;
        }

        private bool ConvertRemBoolStringToBool(string value)
        {
            // Case-insensitive match on the member name: "rem_bool_enum_true" gives true, while
            // "1" or "TRUE" give false.
            return value.ToUpper() == RemBoolEnum.REM_BOOL_ENUM_TRUE.ToString();
        }

        private string ConvertBoolToRemString(object value)
        {
            return (bool)value ? "1" : "0";
        }

        private object ConvertRemStringToBool(string value)
        {
            return value == "1";
        }

        #endregion

        #endregion

        #region ISettings Interface

        /// <summary>
        /// Serves a "method" key from the table. A missing getter gives an empty value, and an
        /// exception from the getter or converter is reported as fatal and yields null.
        /// </summary>
        private SettingItem GetFunction(string key)
        {
            Dus.Trace2($"Calling get function for {key}!");
            SettingFunctions funcs;
            if (mSettingsFunctions.TryGetValue(key, out funcs))
            {
                SettingItem item = new SettingItem() { Key = key };
                try
                {
                    // The getter's result is passed straight to the entry's to-string converter,
                    // so getter and converter have to agree on the boxed type, for example bool
                    // for identification.
                    item.Value = funcs.MGetFunction == null ? "" : funcs.MConvertToStringFunction(funcs.MGetFunction());
                    Dus.Trace2($"Value for get function {key}: {item.Value}!");
                    return item;
                }
                catch (Exception ex)
                {
                    Dus.FatalException(ex);
                    return null;
                }
            }
            // Reached only for keys not in the table; the null return ends up as a null element in
            // the list built by the public GetSetting.
            Dus.Fatal($"Key[{key}] not found on persist");
            return null;
        }

        /// <summary>
        /// Reads the raw string stored at a full "rem:/" path through the session; a path that is
        /// not found is reported as fatal and gives null.
        /// </summary>
        private SettingItem GetSetting(string key)
        {
            Dus.Trace2($"Calling get setting for {key}!");
            bool found;
            string value = mPersistServerSession.GetStringAttributeByPathUnconverted(key, out found);
            if (found)
            {
                SettingItem item = new SettingItem() { Key = key };
                try
                {
                    item.Value = value;
                    Dus.Trace2($"Value for get setting {key}: {item.Value}!");
                    return item;
                }
                catch (Exception ex)
                {
                    Dus.FatalException(ex);
                    return null;
                }
            }
            Dus.Fatal($"Key[{key}] not found on persist");
            return null;
        }

        /// <summary>
        /// Converts the incoming string with the entry's from-string converter, then hands the
        /// boxed result to its setter, which calls into AccountingServer.
        /// </summary>
        private void SetFunction(SettingItem item)
        {
            SettingFunctions funcs;
            if (mSettingsFunctions.TryGetValue(item.Key, out funcs))
            {
                Dus.Trace2($"Calling set function for {item.Key} with value {item.Value}!");
                funcs.MSetFunction(funcs.MConvertFromStringFunction(item.Value));
            }
            else
            {
                Dus.Fatal($"Key[{item.Key}] not found on persist");
            }
        }

        /// <summary>
        /// The session call returns false when the path cannot be set, and that is reported as
        /// fatal; nothing is retried.
        /// </summary>
        private void SetSetting(SettingItem item)
        {
            Dus.Trace2($"Calling set setting for {item.Key} with value {item.Value}!");
            if (!mPersistServerSession.SetStringAttributeByPathUnconverted(item.Key, item.Value))
            {
                Dus.Fatal($"Key[{item.Key}] not found on persist");
            }
        }

        public PossibleValues GetPossibleValues(string key)
        {
            Dus.Trace2($"Not yet implemented");
            return new PossibleValues();
        }

        /// <summary>
        /// Keys are routed by prefix, "method" to the delegate table and "rem" to direct persist
        /// reads. Keys with neither prefix are skipped silently, so the result can be shorter than
        /// the input.
        /// </summary>
        public List<SettingItem> GetSetting(List<string> keys)
        {
            List<SettingItem> items = new List<SettingItem>();
            foreach (var key in keys)
            {
                Dus.Trace2($"Get setting: [{key}]");
                if (key.StartsWith("method"))
                {
                    items.Add(GetFunction(key));
                }
                else if (key.StartsWith("rem"))
                {
                    items.Add(GetSetting(key));
                }
            }
            return items;
        }

        /// <summary>
        /// Applies the items in order with the same prefix routing as the getter; items with an
        /// unknown prefix are ignored without a trace.
        /// </summary>
        public void SetSetting(List<SettingItem> items)
        {
            foreach (var item in items)
            {
                if (item.Key.StartsWith("method"))
                {
                    SetFunction(item);
                }
                else if (item.Key.StartsWith("rem"))
                {
                    SetSetting(item);
                }
            }
        }
        #endregion

        #region Methods INotifyAttribute

        /// <summary>
        /// Translates a change on the settings resource into a typed observer call. Only behaviour,
        /// verification level and default account id are forwarded; other attributes are traced and
        /// dropped.
        /// </summary>
        public void AttributeChanged(NotifyAttributeData data)
        {
            if (mObserver == null)
            {
                Dus.Trace2($"No configuration observer, ignore notification");
                return;
            }

            // The notification id is cast to the persist Attributes enum so that the switch can
            // match it against the three attributes handled here.
            Ixvera.ctlrsvc.Persist.Types.Attributes attr = (Ixvera.ctlrsvc.Persist.Types.Attributes)data.Id;
            switch (attr)
            {
                case Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_BEHAVIOUR:
                {
                    Dus.Trace2($"REM notification: Accounting behavior changed");
                    Dus.Assert(data.IntValue != null, $"Expecting an intValue when ATTR_ACCOUNTING_BEHAVIOUR is changed.");
                    // The indexer throws KeyNotFoundException if the persisted integer is not one
                    // of the three mapped behaviours; the assert only guarantees the value is
                    // present.
                    mObserver.NotifyAccountingBehaviorChanged(mPersist2Accounti[(Ixvera.ctlrsvc.Persist.Types.RemAccBehaviourEnum)data.IntValue.Value]);
                    break;
                }
                case Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_ACCOUNTING_VERIFICATION_LEVEL:
                {
                    Dus.Trace2($"REM notification: Verification level changed");
                    // IntValue is nullable; a missing value compares unequal to REM_BOOL_ENUM_TRUE
                    // and is passed on as false.
                    bool verifLevel = data.IntValue == (int)RemBoolEnum.REM_BOOL_ENUM_TRUE ? true : false;
                    mObserver.NotifyVerificationLevelChanged(verifLevel);
                    break;
                }
                case Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_DEFAULT_ACCOUNT_ID:
                {
                    Dus.Trace2($"REM notification: Default account id changed");
                    bool found;
                    // Instead of taking the value from the notification, this re-reads the current
                    // default account id from the settings resource, fetched again by path.
                    string acc = mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_AA/RES_ACCOUNTING_SETTINGS", out found)
                                                        .GetStringAttribute((int)Ixvera.ctlrsvc.Persist.Types.Attributes.ATTR_DEFAULT_ACCOUNT_ID);
                    mObserver.NotifyAccountIdChanged(acc);
                    break;
                }
                default:
                {
                    Dus.Trace2($"REM notification: Not interested in this attribute, ignore");
                    break;
                }
            }
        }

        #endregion
    }

    #endregion
}
