// Stand-in for the host's accounting interface library: the types a client of the accounting
// service and the accounting service itself exchange.
using System.Collections.Generic;
using Ixvera.IFace.Accountsettings;
using Ixvera.IFace.Persisti;

namespace Ixvera.IFace.Accounti
{
    public enum AccountingBehavior { DISABLED, OPTIONAL, MANDATORY }

    public enum Result { OK, UNABLE_TO_SAVE_FILE, BAD_SYNTAX_IN_FILE, FILENAME_UNAVAILABLE }

    public enum DeleteResult { DELETE_SUCCESS, DELETE_FAILED }

    public interface ISettings
    {
        PossibleValues GetPossibleValues(string key);
        List<SettingItem> GetSetting(List<string> keys);
        void SetSetting(List<SettingItem> items);
    }

    /// <summary>
    /// Implemented by the clients that subscribe to the accounting service.
    /// </summary>
    public interface IClientSession
    {
        void AccountIdChanged(string accountId);
        void AccountingBehaviorChanged(AccountingBehavior behavior);
        void VerificationLevelChanged(bool level);
        void NewAccountingDataAdded(SubmitterInfo submitterInfo, AccountingStruct accountingData);
    }

    public interface IAccountService
    {
        IServerSession RegisterClient(string name);
        void Subscribe(IClientSession client);
        void Unsubscribe(IClientSession client);
        ISettings GetSettingsServer(string name);
    }

    public interface IServerSession
    {
        bool CheckAccountId(string accountId);
        string GetAccountId();
        string GetAccountName(string accountId);
        Result GetAccountidFile(string accountidFile);
        AccountingBehavior GetAccountingBehavior();
        string GetAccountingLogDirectory();
        bool GetVerificationLevel();
        void SetAccountId(string accountId);
        Result SetAccountidFile(string accountidFile);
        void SetAccountingBehavior(AccountingBehavior behavior);
        void SetVerificationLevel(bool level);
        void LogAccountJobData(SubmitterInfo submitterInfo, AccountingStruct accountingData);
        DeleteResult DeleteAccountLogFiles();
        void Unregister();
    }
}
