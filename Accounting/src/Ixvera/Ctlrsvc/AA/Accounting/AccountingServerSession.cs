/*
 * Serves one registered client by forwarding each call to the shared AccountingServer and tagging
 * trace output with the client's name. The queries and the account id file operations create a
 * TaskCompletionSource, hand it to the server and then block on its Task.Result until the server
 * completes it, so they return synchronously to the client. The plain setters, job logging, log
 * deletion and unregistering call the server directly and wait on no completion source. A session
 * stays in use until Unregister hands it back to the server.
 */
using Ixvera.IFace.Accounti;
using Ixvera.Proglibs.Dus;
using System.Threading.Tasks;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    class AccountingServerSession : IServerSession
    {
        /// <summary>
        /// The server instance that answers every call made through this session.
        /// </summary>
        readonly AccountingServer mAccountingServer;
        /// <summary>
        /// Only used in this class to label trace messages, so the log shows which client made each
        /// call.
        /// </summary>
        public readonly string mClientName;

        public AccountingServerSession(AccountingServer accountingServer, string clientName)
        {
            Dus.Trace2($"AccountingServerSession constructed for {clientName}");
            mClientName = clientName;
            mAccountingServer = accountingServer;
        }

        public bool CheckAccountId(string accountId)
        {
            Dus.Trace2($"Client checks account id {accountId} [client={mClientName}].");

            // Task.Result blocks this thread until the server sets the source's result. If the
            // server never completes it, the call does not return, and an exception set on the
            // source surfaces here as an AggregateException.
            var tcs = new TaskCompletionSource<bool>();
            mAccountingServer.CheckAccountId(accountId, tcs);
            return tcs.Task.Result;
        }

        public string GetAccountId()
        {
            Dus.Trace2($"Client gets default account id [client={mClientName}].");

            var tcs = new TaskCompletionSource<string>();
            mAccountingServer.GetAccountId(tcs);
            return tcs.Task.Result;
        }

        public string GetAccountName(string accountId)
        {
            Dus.Trace2($"Client gets account name for id {accountId} [client={mClientName}].");

            var tcs = new TaskCompletionSource<string>();
            mAccountingServer.GetAccountName(accountId, tcs);
            return tcs.Task.Result;
        }

        public Result GetAccountidFile(string accountidFile)
        {
            Dus.Trace2($"Client getAccountidFile for id [client={mClientName}].");

            var tcs = new TaskCompletionSource<Result>();
            mAccountingServer.GetAccountidFile(accountidFile, tcs);
            return tcs.Task.Result;
        }

        public AccountingBehavior GetAccountingBehavior()
        {
            Dus.Trace2($"Client gets accounting behavior [client={mClientName}].");

            var tcs = new TaskCompletionSource<AccountingBehavior>();
            mAccountingServer.GetAccountingBehavior(tcs);
            return tcs.Task.Result;
        }

        public string GetAccountingLogDirectory()
        {
            Dus.Trace2($"Client getAccountingLogDirectory for id [client={mClientName}].");

            var tcs = new TaskCompletionSource<string>();
            mAccountingServer.GetAccountingLogDirectory(tcs);
            return tcs.Task.Result;
        }

        public bool GetVerificationLevel()
        {
            Dus.Trace2($"Client gets verification level [client={mClientName}].");

            var tcs = new TaskCompletionSource<bool>();
            mAccountingServer.GetVerificationLevel(tcs);
            return tcs.Task.Result;
        }

        public void SetAccountId(string accountId)
        {
            Dus.Trace2($"Client sets default account id to {accountId} [client={mClientName}].");

            // Unlike the getters, no completion source is passed, so this returns without waiting
            // for the server to apply the change.
            mAccountingServer.SetAccountId(accountId);
            return;
        }

        public Result SetAccountidFile(string accountidFile)
        {
            Dus.Trace2($"Client setAccountidFile for id [client={mClientName}].");

            var tcs = new TaskCompletionSource<Result>();
            mAccountingServer.SetAccountidFile(accountidFile, tcs);
            return tcs.Task.Result;
        }

        public void SetAccountingBehavior(AccountingBehavior behavior)
        {
            Dus.Trace2($"Client sets accounting behavior to {behavior} [client={mClientName}].");

            mAccountingServer.SetAccountingBehavior(behavior);
        }

        public void SetVerificationLevel(bool level)
        {
            Dus.Trace2($"Client sets verification level to {level} [client={mClientName}].");

            mAccountingServer.SetVerificationLevel(level);
        }

        public void LogAccountJobData(global::Ixvera.IFace.Accountsettings.SubmitterInfo submitterInfo, global::Ixvera.IFace.Accountsettings.AccountingStruct accountingData)
        {
            Dus.Trace2($"LogAccountJobData requested with {submitterInfo}, {accountingData}");

            // The submitter info goes only to the notification; the log call receives the
            // accounting data alone.
            mAccountingServer.LogAccountJobData(accountingData);
            mAccountingServer.NotifyNewAccountingDataAdded(submitterInfo, accountingData);
        }

        public DeleteResult DeleteAccountLogFiles()
        {
            Dus.Trace2("Delete all account log files");
            return mAccountingServer.DeleteAccountLogFiles();
        }

        public void Unregister()
        {
            Dus.Trace2($"Client unregisters [client={mClientName}].");
            // Passes this instance so the server can remove this exact session object.
            mAccountingServer.UnregisterSession(this);
        }
    }
}
