// Stand-in for the controller's settings registry (a host part): the resource types, attribute ids
// and stored enums of its tree. Resource types 7, 8, 9, 10, 11, 13, 150, 151, 160, 201, 203 and
// attributes 92, 127, 215, 231, 291, 302 have the registry's own numbers; the others are numbered freely.
namespace Ixvera.ctlrsvc.Persist.Types
{
    public enum Resources
    {
        RES_CTLRSVC_SETTINGS = 1,
        RES_AA = 2,
        RES_ACCOUNTING_SETTINGS = 3,
        RES_LIST_ACCOUNT_IDS = 4,
        RES_ACCOUNT_ID = 5,
        RES_SYSTEMCONFIG = 6,
        RES_USER_GROUP = 7,
        RES_LIST_PRIVILEGES = 8,
        RES_PRIVILEGE = 9,
        RES_LIST_MEMBER_OF = 10,
        RES_MEMBER_OF = 11,
        RES_LIST_USER_GROUPS = 12,
        RES_DOMAIN = 13,
        RES_LIST_DOMAINS = 14,
        RES_LIST_USER_ACCOUNTS = 15,
        RES_AUDIT = 16,
        RES_OUTPUT_CHANNEL = 17,
        RES_SERVICES_SETTINGS = 18,
        RES_DP_SETTINGS = 19,
        RES_LIST_HOTFOLDERS = 20,
        RES_LIST_INPUT_CHANNELS = 21,
        RES_INPUT_CHANNEL = 22,
        RES_LIST_EMAILS = 150,
        RES_EMAIL = 151,
        RES_GENERAL = 160,
        RES_USER_ACCOUNT = 201,
        RES_HOTFOLDER = 203,
    }

    public enum Attributes
    {
        // Accounting settings and account ids
        ATTR_ENABLED = 1,
        ATTR_JOBNAME_HIDING_ENABLED = 2,
        ATTR_USERNAME_HIDING_ENABLED = 3,
        ATTR_FIELD_SEPARATOR = 4,
        ATTR_ACCOUNTING_UTF8_HEADER = 5,
        ATTR_ACCOUNTING_HEADER_FORMAT = 6,
        ATTR_ACCOUNTING_LOG_DIRECTORY = 7,
        ATTR_ACCOUNTING_NEW_FILE = 8,
        ATTR_ACCOUNTING_BEHAVIOUR = 9,
        ATTR_ACCOUNTING_FIELD_SEPARATOR = 10,
        ATTR_ACCOUNTING_VERIFICATION_LEVEL = 11,
        ATTR_DEFAULT_ACCOUNT_ID = 12,
        ATTR_ACCOUNT_ID = 13,
        ATTR_ACCOUNT_NAME = 14,
        ATTR_ACCOUNT_COMMENT = 15,

        // Users, groups and their privileges
        ATTR_RUID = 16,
        ATTR_USERNAME = 17,
        ATTR_USER_CUSTOM_NAME = 18,
        ATTR_FULLNAME = 19,
        ATTR_COMMENT = 20,
        ATTR_EMAIL = 21,
        ATTR_USER_ENABLED = 22,
        ATTR_PASSWORD = 23,
        ATTR_PASSWORD_TS = 24,
        ATTR_USE_ONE_TIME_PASSWORD = 25,
        ATTR_NETWORK_USER = 26,
        ATTR_SAMID = 27,
        ATTR_SAM_BINDING_TYPE = 28,
        ATTR_LGID = 29,
        ATTR_GROUP_TYPE = 30,
        ATTR_GROUPNAME = 31,
        ATTR_FQDN = 32,
        ATTR_DN = 33,
        ATTR_PRIVILEGE_ID = 34,

        // E-mail address book
        ATTR_EMAIL_RUID = 35,
        ATTR_EMAIL_COMMENT = 36,

        // Security settings
        ATTR_AUTHENTICATION_MODE = 37,
        ATTR_USER_SESSION_EXPIRATION_TIMER_ENABLED = 38,
        ATTR_USER_SESSION_EXPIRATION_TIMER = 39,
        ATTR_DISABLE_USER_AFTER_LOGIN_FAILURES = 40,
        ATTR_MAX_NO_LOGIN_FAILURES = 41,
        ATTR_USE_FULLY_DOMAIN_QUALIFIED_JOB_OWNER = 42,
        ATTR_CHECK_PASSWORD_COMPLEXITY = 43,
        ATTR_CHECK_PASSWORD_TYPABLE = 44,
        ATTR_PASSWORD_MIN_LENGTH = 45,
        ATTR_PASSWORD_REQUIRE_MIXED_CASE = 46,
        ATTR_PASSWORD_MIN_DIGITS = 47,
        ATTR_PASSWORD_MIN_SPECIAL = 48,
        ATTR_PASSWORD_AGEING_WARN_DAYS = 49,
        ATTR_SAM_ONLY_AUTHENTICATION = 50,
        ATTR_CLUSTER_KEY = 51,
        ATTR_CLUSTER_NAME = 52,
        ATTR_GROUPID_UNKNOWN_SMARTCARD_USERS = 53,
        ATTR_ENABLE_GROUPID_UNKNOWN_SMARTCARD_USERS = 54,
        ATTR_ENABLE_PINCODE = 55,
        ATTR_ENABLE_NFC_PINCODE = 56,

        // Controller and services
        ATTR_CONTROLLER_HARDWARE_HASH = 57,
        ATTR_ENABLE_SMB = 58,
        ATTR_ENABLE_WEBDAV = 59,
        ATTR_SERIAL_NUMBER = 127,
        ATTR_HOSTNAME = 215,

        // Channels: enabled flag, kind, and the server a channel talks to
        ATTR_MIME_TYPE = 60,
        ATTR_ATTR_ENABLED = 92,
        ATTR_PORT = 231,
        ATTR_PROTOCOL = 291,
        ATTR_SERVERNAME = 302,

        // Domains
        ATTR_DOMAIN_KEY = 61,
        ATTR_LOCAL_DOMAINNAME = 62,
        ATTR_FULL_DOMAINNAME = 63,
        ATTR_UPN_SUFFIX = 64,
        ATTR_SERVER_IS_SELECTED = 65,
        ATTR_AUTHENTICATION_TYPE = 66,
        ATTR_LOGIN_USERNAME = 67,
        ATTR_BASE_DN = 68,
        ATTR_ENABLE_OL = 69,
        ATTR_OL_SEARCH = 70,
        ATTR_DISPLAYNAME = 71,
        ATTR_MEMBEROF = 72,
        ATTR_GROUP_SEARCH = 73,
        ATTR_LDAP_GROUPNAME = 74,
        ATTR_DESCRIPTION = 75,
        ATTR_OBJECT_DN = 76,
        ATTR_ENABLE_STE = 77,
        ATTR_SCAN_ENABLED = 78,
        ATTR_STE_SEARCH = 79,
        ATTR_MAX_ENTRIES = 80,
        ATTR_SEARCH_TIMEOUT = 81,
        ATTR_NFCCARD_SEARCH = 82,

        // Hotfolders
        ATTR_FOLDER_ID = 83,
        ATTR_HOTFOLDER_NAME = 84,
        ATTR_WORKFLOW_NAME = 85,
    }

    public enum RemBoolEnum
    {
        REM_BOOL_ENUM_FALSE = 0,
        REM_BOOL_ENUM_TRUE = 1,
    }

    /// <summary>
    /// One member for each accounting behaviour of the accounting interface.
    /// </summary>
    public enum RemAccBehaviourEnum
    {
        REM_ACC_BEHAVIOUR_DISABLED = 0,
        REM_ACC_BEHAVIOUR_OPTIONAL = 1,
        REM_ACC_BEHAVIOUR_MANDATORY = 2,
    }

    public enum RemAccNewFileEnum
    {
        REMOTEACCOUNT_NEWFILE_DAILY = 0,
        REMOTEACCOUNT_NEWFILE_WEEKLY = 1,
        REMOTEACCOUNT_NEWFILE_MONTHLY = 2,
    }

    public enum RemAccHeaderFormatEnum
    {
        CLASSIC = 0,
        CLASSIC_PLUS = 1,
        EXTENDED = 2,
    }

    public enum RemAuthenticationModeTypeEnum
    {
        network = 0,
        local = 1,
        mixed = 2,
    }

    public enum RemUserNameEnum
    {
        administrator = 0,
        all_user = 1,
        dsa = 2,
        netMonitor = 3,
        network = 4,
        opticsSystemName = 5,
        postscript = 6,
        remote = 7,
        webServer = 8,
        userdefined = 9,
    }

    public enum RemGroupNameEnum
    {
        administrators = 0,
        backupoperators = 1,
        dieelgon = 2,
        externalaccounting = 3,
        operatorgroup = 4,
        opticians = 5,
        powerusers = 6,
        superusers = 7,
        users = 8,
        userdef_local = 9,
        userdef_domain = 10,
    }

    /// <summary>
    /// None is 0, so a user without a stored binding type reads as unbound.
    /// </summary>
    public enum RemLicenseBindingTypeEnum
    {
        None = 0,
        SerialNumber = 1,
        hwhash = 2,
    }

    public enum RemDomainAuthenticationStrategyEnum
    {
        delegat = 0,
        kerberos = 1,
        simple = 2,
    }

    /// <summary>
    /// Protocol of an output channel.
    /// </summary>
    public enum RemChannelEnum
    {
        RES_PROT_SYSLOG_UDP = 1,
        RES_PROT_SYSLOG_TCP = 2,
    }

    public enum RemPrivilegeIdEnum
    {
        PRIV_PROGRAM,
        PRIV_OPERATE,
        PRIV_TST_EQUIP,
        PRIV_COMP_TOOL,
        PRIV_ERASE_RECIPE_PARTIAL,
        PRIV_ERASE_RECIPE_DEFINITION,
        PRIV_RECIPE_EXPORT,
        PRIV_RECIPE_IMPORT,
        PRIV_PM,
        PRIV_SYSTEM_ACTIONS,
        PRIV_MACH_GRAPH,
        PRIV_MACH_TYPE,
        PRIV_MACH_DEF,
        PRIV_CASS_STREAM,
        PRIV_LOT_EQUIP,
        PRIV_SPUI_SETTINGS,
        PRIV_FIXED_PARM,
        PRIV_DEFECT_CODES,
        PRIV_MACH_CHAR,
        PRIV_INV_OPERATOR_PASS,
        PRIV_RSTR_TO_ELAPSE,
        PRIV_OPER_PASS,
        PRIV_RSTR_ELAPSE,
        PRIV_MACH_ASSEMBLY,
        PRIV_TOOL_REPORT,
        PRIV_TFC_BROWSE,
        PRIV_TFC_SETTINGS,
        PRIV_SPEC_STATUS,
        PRIV_SPEC_LIMIT,
        PRIV_EVENT_TRANS,
        PRIV_TOOL_RELEASE,
        PRIV_SPUI_PM,
        PRIV_MET_EVENT,
        PRIV_CE_FILTER_SETTING,
        PRIV_IGNORE_WIP_INV,
        PRIV_MANDATE_WIP_INV,
        PRIV_EQUIP_PM,
        PRIV_LOT_STATUS_MANAGE,
        PRIV_WAFER_CERTIFICATION,
        PRIV_FIXED_ALARM_MANAGE,
        PRIV_DOWNLOAD_VERIFY_MASTERS,
        PRIV_RECIPE_AUDIT,
        PRIV_RECIPE_AUDIT_AND_GROUP_DEFINITION,
        PRIV_CONFIGURATION,
        PRIV_CREATE_PROGRAM,
        PRIV_LOT_LIST_MANAGE,
        PRIV_FDC,
        PRIV_UPGRADE_PRIVILEGE,
        PRIV_NO_AUTH_REQUIRED,
        PRIV_UPGRADE_PASS,
        PRIV_ALARM_ACK,
        PRIV_LOT_HOLD,
        PRIV_EQUIP_STATUS,
        PRIV_SPEC_EDIT,
        PRIV_WIP_INV,
        PRIV_OPR_PASSWORD_SETTINGS_EDIT_ACCESS,
        PRIV_OPR_PASSWORD_SETTINGS_ACCESS,
        PRIV_AM_DEFAULT_SETTINGS_EDIT,
        PRIV_AM_GLOBAL_SETTINGS_EDIT_ACCESS,
        PRIV_RDS_SETTINGS_EDIT,
        PRIV_OPR_CA_NOTIFICATION_AWARENESS,
        PRIV_OPR_CA_DUPLICATE_NOTIFICATION_HANDLING,
        PRIV_OPR_HMI_TO_ANALYSIS_SYNC,
        PRIV_OPR_EDIT_CHAMBER_INACTIVE_REASON,
        PRIV_RDS_APPLY_FROM_RSP_EDIT,
        PRIV_ENG_SCHEDULED_TASK_OUTPUT_EDIT,
        PRIV_OPR_BATCH_SCHEDULED_TASK,
        PRIV_OPR_RELEASE_FILL_TYPE_STATUS,
        PRIV_OPR_ISSUE_LOT_ACTION_ITEM,
        PRIV_OPR_START_FIXED_ALARM_NOTIFICATIONS,
        PRIV_OPR_GC_LOT_TIMER_ENABLE_DISABLE,
        PRIV_OPR_APCD_ENABLE_DISABLE,
        PRIV_OPR_APCD_APPLY_CHANGES,
        PRIV_OPR_MQL_CERTIFICATION,
        PRIV_ENG_CA_TTC_DEPLOY,
        PRIV_ENG_CA_TOOL_ACTIVATION,
        PRIV_ENG_CA_PR_DEPLOY,
        PRIV_ENG_CA_PR_EDIT,
        PRIV_ENG_CA_TTC_EDIT,
        PRIV_ENG_CA_PGS_EDIT,
        PRIV_ENG_DISABLE_ONBOARDING_BEST_KNOWN_ALERTS,
        PRIV_ENG_TTC_COLLECTION_PLAN_DEPLOY,
        PRIV_ENG_PM_COLLECTION_PLAN_DEPLOY,
        PRIV_ENG_FDC_COLLECTION_PLAN_DEPLOY,
        PRIV_ENG_ESCALATION_TOOL_DEPLOY,
        PRIV_ENG_EDIT_PR_THRESHOLD,
        PRIV_ENG_ENABLE_DISABLE_SECS_IN_AM,
        PRIV_ENG_EDIT_NOTIFICATION_CONFIG,
        PRIV_ENG_VIEW_DMS_SECS_IN_AM,
        PRIV_ENG_AUTOMATION_LIMITS,
        PRIV_ENG_CA_ALL_EDIT,
        PRIV_ENG_CPA_PRCS_EDIT,
        PRIV_ENG_CPA_PRCS_VIEW,
        MAX_PRIV,
    }
}
