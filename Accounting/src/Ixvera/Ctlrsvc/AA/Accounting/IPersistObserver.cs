/*
 * Callbacks an implementer receives when the verification level, accounting behavior or default
 * account id changes.
 */
using Ixvera.IFace.Accounti;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    public interface IPersistObserver
    {
        void NotifyVerificationLevelChanged(bool level);
        void NotifyAccountingBehaviorChanged(AccountingBehavior behavior);
        void NotifyAccountIdChanged(string accountId);
    }
}
