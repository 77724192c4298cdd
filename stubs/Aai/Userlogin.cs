// Stand-in for the controller's user-login interface (Ixvera.IFace.Userlogin): the privileges and
// the login id of a local user, as the AA configuration part uses them.
using Ixvera.IFace.Aai;

namespace Ixvera.IFace.Userlogin
{
    /// <summary>
    /// A privilege as the login interface names it; each member has a stored counterpart of the
    /// same name.
    /// </summary>
    public enum Privilege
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
        MAX_PRIV
    }

    /// <summary>
    /// The name a local user logs in with: a name type and, for user-defined users, a custom name.
    /// </summary>
    public class UserLoginId
    {
        public UserName Name { get; set; }

        public string CustomName { get; set; }

        public bool HasCustomName
        {
            get { return CustomName != null; }
        }

        public override string ToString()
        {
            return HasCustomName ? Name + "(" + CustomName + ")" : Name.ToString();
        }
    }
}
