/*
 * Converts privilege values between the persistence enum (aliased ExtPrivilege) and the user-login
 * enum (aliased InfPrivilege) through one static dictionary. The dictionary is built once, during
 * static initialization of the class, and pairs each listed member with the same-named member of
 * the other enum, MAX_PRIV included. Two Translate extension methods read it in opposite
 * directions: the forward one is a keyed lookup, the reverse one scans the stored values. A
 * privilege missing from the table makes the forward lookup throw and the reverse one report
 * through Dus.Fatal.
 */
using System.Linq;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;
using InfPrivilege = Ixvera.IFace.Userlogin.Privilege;
using ExtPrivilege = Ixvera.ctlrsvc.Persist.Types.RemPrivilegeIdEnum;

namespace Ixvera.Ctlrsvc.AA.Config
{
    /// <summary>
    /// Static so that both Translate methods can be extension methods; a caller writes
    /// value.Translate(), and the static type of value picks the direction, so Ext-to-Inf and
    /// Inf-to-Ext share one name without ambiguity.
    /// </summary>
    public static class RemAndAaiPrivilegeTranslator
    {
        /// <summary>
        /// The initializer runs before either Translate can read the field, so lookups never see a
        /// null map. The map is keyed by ExtPrivilege, which makes forward lookups hashed and
        /// reverse lookups a linear search over the entries.
        /// </summary>
        private static Dictionary<ExtPrivilege, InfPrivilege> PrivilegeTranslator = InitializePrivilegeTranslator();

        /// <summary>
        /// The collection initializer calls Add for every entry, so a repeated ExtPrivilege key
        /// would throw ArgumentException during type initialization and every later use of the
        /// class would then fail with TypeInitializationException.
        /// </summary>
        private static Dictionary<ExtPrivilege, InfPrivilege> InitializePrivilegeTranslator()
        {
            // Entries pair members by name, not by numeric value, so the two enums may number
            // their members differently without breaking the mapping. A privilege added to either
            // enum needs its own line here, or the matching Translate will not find it.
            return new Dictionary<ExtPrivilege, InfPrivilege>() 
            {
                {ExtPrivilege.PRIV_PROGRAM, InfPrivilege.PRIV_PROGRAM},
                {ExtPrivilege.PRIV_OPERATE, InfPrivilege.PRIV_OPERATE},
                {ExtPrivilege.PRIV_TST_EQUIP, InfPrivilege.PRIV_TST_EQUIP},
                {ExtPrivilege.PRIV_COMP_TOOL, InfPrivilege.PRIV_COMP_TOOL},
                {ExtPrivilege.PRIV_ERASE_RECIPE_PARTIAL, InfPrivilege.PRIV_ERASE_RECIPE_PARTIAL},
                {ExtPrivilege.PRIV_ERASE_RECIPE_DEFINITION, InfPrivilege.PRIV_ERASE_RECIPE_DEFINITION},
                {ExtPrivilege.PRIV_RECIPE_EXPORT, InfPrivilege.PRIV_RECIPE_EXPORT},
                {ExtPrivilege.PRIV_RECIPE_IMPORT, InfPrivilege.PRIV_RECIPE_IMPORT},
                {ExtPrivilege.PRIV_PM, InfPrivilege.PRIV_PM},
                {ExtPrivilege.PRIV_SYSTEM_ACTIONS, InfPrivilege.PRIV_SYSTEM_ACTIONS},
                {ExtPrivilege.PRIV_MACH_GRAPH, InfPrivilege.PRIV_MACH_GRAPH},
                {ExtPrivilege.PRIV_MACH_TYPE, InfPrivilege.PRIV_MACH_TYPE},
                {ExtPrivilege.PRIV_MACH_DEF, InfPrivilege.PRIV_MACH_DEF},
                {ExtPrivilege.PRIV_CASS_STREAM, InfPrivilege.PRIV_CASS_STREAM},
                {ExtPrivilege.PRIV_LOT_EQUIP, InfPrivilege.PRIV_LOT_EQUIP},
                {ExtPrivilege.PRIV_SPUI_SETTINGS, InfPrivilege.PRIV_SPUI_SETTINGS},
                {ExtPrivilege.PRIV_FIXED_PARM, InfPrivilege.PRIV_FIXED_PARM},
                {ExtPrivilege.PRIV_DEFECT_CODES, InfPrivilege.PRIV_DEFECT_CODES},
                {ExtPrivilege.PRIV_MACH_CHAR, InfPrivilege.PRIV_MACH_CHAR},
                {ExtPrivilege.PRIV_INV_OPERATOR_PASS, InfPrivilege.PRIV_INV_OPERATOR_PASS},
                {ExtPrivilege.PRIV_RSTR_TO_ELAPSE, InfPrivilege.PRIV_RSTR_TO_ELAPSE},
                {ExtPrivilege.PRIV_OPER_PASS, InfPrivilege.PRIV_OPER_PASS},
                {ExtPrivilege.PRIV_RSTR_ELAPSE, InfPrivilege.PRIV_RSTR_ELAPSE},
                {ExtPrivilege.PRIV_MACH_ASSEMBLY, InfPrivilege.PRIV_MACH_ASSEMBLY},
                {ExtPrivilege.PRIV_TOOL_REPORT, InfPrivilege.PRIV_TOOL_REPORT},
                {ExtPrivilege.PRIV_TFC_BROWSE, InfPrivilege.PRIV_TFC_BROWSE},
                {ExtPrivilege.PRIV_TFC_SETTINGS, InfPrivilege.PRIV_TFC_SETTINGS},
                {ExtPrivilege.PRIV_SPEC_STATUS, InfPrivilege.PRIV_SPEC_STATUS},
                {ExtPrivilege.PRIV_SPEC_LIMIT, InfPrivilege.PRIV_SPEC_LIMIT},
                {ExtPrivilege.PRIV_EVENT_TRANS, InfPrivilege.PRIV_EVENT_TRANS},
                {ExtPrivilege.PRIV_TOOL_RELEASE, InfPrivilege.PRIV_TOOL_RELEASE},
                {ExtPrivilege.PRIV_SPUI_PM, InfPrivilege.PRIV_SPUI_PM},
                {ExtPrivilege.PRIV_MET_EVENT, InfPrivilege.PRIV_MET_EVENT},
                {ExtPrivilege.PRIV_CE_FILTER_SETTING, InfPrivilege.PRIV_CE_FILTER_SETTING},
                {ExtPrivilege.PRIV_IGNORE_WIP_INV, InfPrivilege.PRIV_IGNORE_WIP_INV},
                {ExtPrivilege.PRIV_MANDATE_WIP_INV, InfPrivilege.PRIV_MANDATE_WIP_INV},
                {ExtPrivilege.PRIV_EQUIP_PM, InfPrivilege.PRIV_EQUIP_PM},
                {ExtPrivilege.PRIV_LOT_STATUS_MANAGE, InfPrivilege.PRIV_LOT_STATUS_MANAGE},
                {ExtPrivilege.PRIV_WAFER_CERTIFICATION, InfPrivilege.PRIV_WAFER_CERTIFICATION},
                {ExtPrivilege.PRIV_FIXED_ALARM_MANAGE, InfPrivilege.PRIV_FIXED_ALARM_MANAGE},
                {ExtPrivilege.PRIV_DOWNLOAD_VERIFY_MASTERS, InfPrivilege.PRIV_DOWNLOAD_VERIFY_MASTERS},
                {ExtPrivilege.PRIV_RECIPE_AUDIT, InfPrivilege.PRIV_RECIPE_AUDIT},
                {ExtPrivilege.PRIV_RECIPE_AUDIT_AND_GROUP_DEFINITION, InfPrivilege.PRIV_RECIPE_AUDIT_AND_GROUP_DEFINITION},
                {ExtPrivilege.PRIV_CONFIGURATION, InfPrivilege.PRIV_CONFIGURATION},
                {ExtPrivilege.PRIV_CREATE_PROGRAM, InfPrivilege.PRIV_CREATE_PROGRAM},
                {ExtPrivilege.PRIV_LOT_LIST_MANAGE, InfPrivilege.PRIV_LOT_LIST_MANAGE},
                {ExtPrivilege.PRIV_FDC, InfPrivilege.PRIV_FDC},
                {ExtPrivilege.PRIV_UPGRADE_PRIVILEGE, InfPrivilege.PRIV_UPGRADE_PRIVILEGE},
                {ExtPrivilege.PRIV_NO_AUTH_REQUIRED, InfPrivilege.PRIV_NO_AUTH_REQUIRED},
                {ExtPrivilege.PRIV_UPGRADE_PASS, InfPrivilege.PRIV_UPGRADE_PASS},
                {ExtPrivilege.PRIV_ALARM_ACK, InfPrivilege.PRIV_ALARM_ACK},
                {ExtPrivilege.PRIV_LOT_HOLD, InfPrivilege.PRIV_LOT_HOLD},
                {ExtPrivilege.PRIV_EQUIP_STATUS, InfPrivilege.PRIV_EQUIP_STATUS},
                {ExtPrivilege.PRIV_SPEC_EDIT, InfPrivilege.PRIV_SPEC_EDIT},
                {ExtPrivilege.PRIV_WIP_INV, InfPrivilege.PRIV_WIP_INV},
                {ExtPrivilege.PRIV_OPR_PASSWORD_SETTINGS_EDIT_ACCESS, InfPrivilege.PRIV_OPR_PASSWORD_SETTINGS_EDIT_ACCESS},
                {ExtPrivilege.PRIV_OPR_PASSWORD_SETTINGS_ACCESS, InfPrivilege.PRIV_OPR_PASSWORD_SETTINGS_ACCESS},
                {ExtPrivilege.PRIV_AM_DEFAULT_SETTINGS_EDIT, InfPrivilege.PRIV_AM_DEFAULT_SETTINGS_EDIT},
                {ExtPrivilege.PRIV_AM_GLOBAL_SETTINGS_EDIT_ACCESS, InfPrivilege.PRIV_AM_GLOBAL_SETTINGS_EDIT_ACCESS},
                {ExtPrivilege.PRIV_RDS_SETTINGS_EDIT, InfPrivilege.PRIV_RDS_SETTINGS_EDIT},
                {ExtPrivilege.PRIV_OPR_CA_NOTIFICATION_AWARENESS, InfPrivilege.PRIV_OPR_CA_NOTIFICATION_AWARENESS},
                {ExtPrivilege.PRIV_OPR_CA_DUPLICATE_NOTIFICATION_HANDLING, InfPrivilege.PRIV_OPR_CA_DUPLICATE_NOTIFICATION_HANDLING},
                {ExtPrivilege.PRIV_OPR_HMI_TO_ANALYSIS_SYNC, InfPrivilege.PRIV_OPR_HMI_TO_ANALYSIS_SYNC},
                {ExtPrivilege.PRIV_OPR_EDIT_CHAMBER_INACTIVE_REASON, InfPrivilege.PRIV_OPR_EDIT_CHAMBER_INACTIVE_REASON},
                {ExtPrivilege.PRIV_RDS_APPLY_FROM_RSP_EDIT, InfPrivilege.PRIV_RDS_APPLY_FROM_RSP_EDIT},
                {ExtPrivilege.PRIV_ENG_SCHEDULED_TASK_OUTPUT_EDIT, InfPrivilege.PRIV_ENG_SCHEDULED_TASK_OUTPUT_EDIT},
                {ExtPrivilege.PRIV_OPR_BATCH_SCHEDULED_TASK, InfPrivilege.PRIV_OPR_BATCH_SCHEDULED_TASK},
                {ExtPrivilege.PRIV_OPR_RELEASE_FILL_TYPE_STATUS, InfPrivilege.PRIV_OPR_RELEASE_FILL_TYPE_STATUS},
                {ExtPrivilege.PRIV_OPR_ISSUE_LOT_ACTION_ITEM, InfPrivilege.PRIV_OPR_ISSUE_LOT_ACTION_ITEM},
                {ExtPrivilege.PRIV_OPR_START_FIXED_ALARM_NOTIFICATIONS, InfPrivilege.PRIV_OPR_START_FIXED_ALARM_NOTIFICATIONS},
                {ExtPrivilege.PRIV_OPR_GC_LOT_TIMER_ENABLE_DISABLE, InfPrivilege.PRIV_OPR_GC_LOT_TIMER_ENABLE_DISABLE},
                {ExtPrivilege.PRIV_OPR_APCD_ENABLE_DISABLE, InfPrivilege.PRIV_OPR_APCD_ENABLE_DISABLE},
                {ExtPrivilege.PRIV_OPR_APCD_APPLY_CHANGES, InfPrivilege.PRIV_OPR_APCD_APPLY_CHANGES},
                {ExtPrivilege.PRIV_OPR_MQL_CERTIFICATION, InfPrivilege.PRIV_OPR_MQL_CERTIFICATION},
                {ExtPrivilege.PRIV_ENG_CA_TTC_DEPLOY, InfPrivilege.PRIV_ENG_CA_TTC_DEPLOY},
                {ExtPrivilege.PRIV_ENG_CA_TOOL_ACTIVATION, InfPrivilege.PRIV_ENG_CA_TOOL_ACTIVATION},
                {ExtPrivilege.PRIV_ENG_CA_PR_DEPLOY, InfPrivilege.PRIV_ENG_CA_PR_DEPLOY},
                {ExtPrivilege.PRIV_ENG_CA_PR_EDIT, InfPrivilege.PRIV_ENG_CA_PR_EDIT},
                {ExtPrivilege.PRIV_ENG_CA_TTC_EDIT, InfPrivilege.PRIV_ENG_CA_TTC_EDIT},
                {ExtPrivilege.PRIV_ENG_CA_PGS_EDIT, InfPrivilege.PRIV_ENG_CA_PGS_EDIT},
                {ExtPrivilege.PRIV_ENG_DISABLE_ONBOARDING_BEST_KNOWN_ALERTS, InfPrivilege.PRIV_ENG_DISABLE_ONBOARDING_BEST_KNOWN_ALERTS},
                {ExtPrivilege.PRIV_ENG_TTC_COLLECTION_PLAN_DEPLOY, InfPrivilege.PRIV_ENG_TTC_COLLECTION_PLAN_DEPLOY},
                {ExtPrivilege.PRIV_ENG_PM_COLLECTION_PLAN_DEPLOY, InfPrivilege.PRIV_ENG_PM_COLLECTION_PLAN_DEPLOY},
                {ExtPrivilege.PRIV_ENG_FDC_COLLECTION_PLAN_DEPLOY, InfPrivilege.PRIV_ENG_FDC_COLLECTION_PLAN_DEPLOY},
                {ExtPrivilege.PRIV_ENG_ESCALATION_TOOL_DEPLOY, InfPrivilege.PRIV_ENG_ESCALATION_TOOL_DEPLOY},
                {ExtPrivilege.PRIV_ENG_EDIT_PR_THRESHOLD, InfPrivilege.PRIV_ENG_EDIT_PR_THRESHOLD},
                {ExtPrivilege.PRIV_ENG_ENABLE_DISABLE_SECS_IN_AM, InfPrivilege.PRIV_ENG_ENABLE_DISABLE_SECS_IN_AM},
                {ExtPrivilege.PRIV_ENG_EDIT_NOTIFICATION_CONFIG, InfPrivilege.PRIV_ENG_EDIT_NOTIFICATION_CONFIG},
                {ExtPrivilege.PRIV_ENG_VIEW_DMS_SECS_IN_AM, InfPrivilege.PRIV_ENG_VIEW_DMS_SECS_IN_AM},
                {ExtPrivilege.PRIV_ENG_AUTOMATION_LIMITS, InfPrivilege.PRIV_ENG_AUTOMATION_LIMITS},
                {ExtPrivilege.PRIV_ENG_CA_ALL_EDIT, InfPrivilege.PRIV_ENG_CA_ALL_EDIT},
                {ExtPrivilege.PRIV_ENG_CPA_PRCS_EDIT, InfPrivilege.PRIV_ENG_CPA_PRCS_EDIT},
                {ExtPrivilege.PRIV_ENG_CPA_PRCS_VIEW, InfPrivilege.PRIV_ENG_CPA_PRCS_VIEW},
                {ExtPrivilege.MAX_PRIV, InfPrivilege.MAX_PRIV}
            };
        }

        /// <summary>
        /// Forward direction, ExtPrivilege to InfPrivilege, by a direct dictionary lookup with no
        /// catch around it.
        /// </summary>
        public static InfPrivilege Translate(this ExtPrivilege theirValue)
        {
			// The indexer throws KeyNotFoundException for a key with no entry, for example an
			// integer cast to ExtPrivilege that matches no listed member; the exception reaches
			// the caller, unlike the reverse direction, which reports through Dus.Fatal.
			return PrivilegeTranslator[theirValue];
        }

        /// <summary>
        /// Reverse direction, InfPrivilege to ExtPrivilege. The dictionary has no index on its
        /// values, so each call walks the entries until one matches.
        /// </summary>
        public static ExtPrivilege Translate(this InfPrivilege myValue)
        {
			// Only the search sits inside the try, so the catch handles exactly the no-match case
			// that First raises.
			try
            {
                // First returns the first pair whose value equals myValue and throws
                // InvalidOperationException when none does. Each InfPrivilege appears once in the
                // table, so the match is unique; for example PRIV_FDC finds the pair keyed by
                // ExtPrivilege.PRIV_FDC.
                var pair = PrivilegeTranslator.First(x => x.Value == myValue);
                // Returning from inside the try skips the fallback below on every successful
                // lookup.
                return pair.Key;
            }
            catch(System.InvalidOperationException exc)
            {
                // Reached when myValue has no entry in the table; the message appends the enum
                // name of the value and the exception text, so the log shows which privilege was
                // missing.
                Dus.Fatal("Unexpected aai Privilege: " + myValue + exc);
            }
            // Reached only if Dus.Fatal returns control, in which case an untranslatable privilege
            // comes back as PRIV_OPERATE rather than an exception.
            return ExtPrivilege.PRIV_OPERATE;
        }
    }
}
