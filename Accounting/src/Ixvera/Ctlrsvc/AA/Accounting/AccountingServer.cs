/*
 * Serves account-ID settings, the account-ID list file and accounting-log requests by marshalling
 * each call onto one of two active objects. mWorkerAO owns the persist, system-config and logger
 * clients, and every access to them happens inside a lambda scheduled on it. mNotifierAO owns the
 * registered sessions and the subscriber list, and it runs each change notification to
 * subscribers. Startup must call OnRegister before OnConnect, because the logger built in
 * OnConnect needs the persist client that OnRegister creates; OnDisconnect clears all three
 * clients again. Synchronous members block the caller on a TaskCompletionSource, while
 * asynchronous ones pass a caller-supplied TaskCompletionSource into the scheduled work.
 */
namespace Ixvera.Ctlrsvc.AA.Accounting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using Ixvera.Proglibs.Dus;
    using Ixvera.ctlrsvc.Persist.Types;
    using Ixvera.IFace.Accountsettings;
    using Ixvera.IFace.Accounti;
    using Ixvera.Proglibs.AO;

    internal class AccountingServer : IAccountService, IPersistObserver
    {
        /// <summary>
        /// Runs all persist, system-config and logger work, so calls into those clients are
        /// serialized in the order they were scheduled.
        /// </summary>
        private readonly IActiveObject mWorkerAO;
        /// <summary>
        /// Runs session bookkeeping and subscriber fan-out, so notifications stay separate from the
        /// worker queue.
        /// </summary>
        private readonly IActiveObject mNotifierAO;
        /// <summary>
        /// Sessions created by RegisterClient and removed by UnregisterSession; it is only touched
        /// inside mNotifierAO lambdas.
        /// </summary>
        private readonly Inner<List<AccountingServerSession>> mAccountingServerSessions;
        /// <summary>
        /// Clients that receive the Notify* callbacks; it is only read or changed inside
        /// mNotifierAO lambdas.
        /// </summary>
        private readonly Inner<List<IClientSession>> mAccountingSubscribers;

        // Clients.
        private Inner<AccountingPersistClient> mPersistClient;
        /// <summary>
        /// Created in OnConnect and cleared in OnDisconnect; GetAccountingBehavior reads licensing
        /// from it, so it must exist before any behavior query runs.
        /// </summary>
        private Inner<AccountingSystemConfigClient> mSystemConfigClient;
        /// <summary>
        /// Created in OnConnect from the persist and system-config clients; the timer, log and
        /// delete calls forward to it.
        /// </summary>
        private Inner<AccountingLogger> mAccountingLogger;

        /// <summary>
        /// Only the two active objects and the two notifier-owned lists are built here; the clients
        /// stay unset until OnRegister and OnConnect run.
        /// </summary>
        internal AccountingServer()
        {
            Dus.Trace2("--> AccountingServer c'tor");

            mNotifierAO = ActiveObjectFactory.CreateActiveObject();
            mAccountingServerSessions = mNotifierAO.CreateInner<List<AccountingServerSession>>(new List<AccountingServerSession>());
            mAccountingSubscribers = mNotifierAO.CreateInner<List<IClientSession>>(new List<IClientSession>());
            mWorkerAO = ActiveObjectFactory.CreateActiveObject();
            Dus.Trace2("<-- AccountingServer c'tor");
        }

        /// <summary>
        /// Builds the persist client on the worker and registers this server as its observer, then
        /// blocks until that is done so later calls find mPersistClient set.
        /// </summary>
        internal void OnRegister()
        {
            var completion = new TaskCompletionSource<bool>();

            mWorkerAO.Schedule(() =>
                {
                    Dus.Trace2("Register as PersistServerI client");

                    // Create client towards persistserver.
                    mPersistClient = mWorkerAO.CreateInner<AccountingPersistClient>(new AccountingPersistClient(this));
                    mPersistClient.Value.SetObserver(this);
                    completion.SetResult(true);
                    return;
                });

            // Blocks the calling thread until the worker has run the lambda above.
            completion.Task.Wait();
        }

        /// <summary>
        /// Must follow OnRegister, and it blocks the caller until the system-config client and the
        /// logger both exist.
        /// </summary>
        internal void OnConnect()
        {
            // Register as client to SystemConfig.
            var completion = new TaskCompletionSource<bool>();

            mWorkerAO.Schedule(() =>
                {
                    Dus.Trace2(string.Empty);

                    // create child.
                    var systemConfigClient = new AccountingSystemConfigClient();
                    // The logger created below also takes mPersistClient.Value, so mPersistClient
                    // has to be set by OnRegister before this lambda runs.
                    mSystemConfigClient = mWorkerAO.CreateInner<AccountingSystemConfigClient>(systemConfigClient);
                    mSystemConfigClient.Value.OnConnect();

                    // Create logger as well. Must happen after SystemConfigClient has been created.
                    mAccountingLogger = mWorkerAO.CreateInner<AccountingLogger>(new AccountingLogger(this, mPersistClient.Value, systemConfigClient));


                    completion.SetResult(true);
                    return;
                });

            completion.Task.Wait();
        }

        /// <summary>
        /// Tears down the persist client, then the system-config client, then the logger on the
        /// worker thread, and nulls each field; members that use .Value need OnRegister and
        /// OnConnect to run again afterwards.
        /// </summary>
        internal void OnDisconnect()
        {
            var completion = new TaskCompletionSource<bool>();

            mWorkerAO.Schedule(() =>
                {
                    Dus.Trace2(string.Empty);

                    mPersistClient.Value.OnDisconnect();
                    mPersistClient = null;

                    mSystemConfigClient.Value.OnDisconnect();
                    mSystemConfigClient = null;

                    mAccountingLogger.Value.OnDisconnect();
                    mAccountingLogger = null;

                    completion.SetResult(true);
                    return;
                });

            completion.Task.Wait();
        }

        /// <summary>
        /// Pushes the current verification level, effective behavior and default account ID to
        /// subscribers, for example right after they subscribe.
        /// </summary>
        internal void SendInitialUpdates()
        {
            var completion = new TaskCompletionSource<bool>();

            mWorkerAO.Schedule(() =>
                {
                    Dus.Trace2(string.Empty);

                    // The three values are read on the worker, where the persist client is owned,
                    // and the notifications are then queued on mNotifierAO in this order.
                    var verificationLevelIsEnabled = mPersistClient.Value.GetVerificationLevel();
                    var accountingBehavior = this.GetAccountingBehavior();
                    var accountId = mPersistClient.Value.GetDefaultAccountId();

                    this.NotifyVerificationLevelChanged(verificationLevelIsEnabled);
                    this.NotifyAccountingBehaviorChanged(accountingBehavior);
                    this.NotifyAccountIdChanged(accountId);

                    completion.SetResult(true);
                    return;
                });

            completion.Task.Wait();
        }

        /// <summary>
        /// Blocks on a worker round trip; OPTIONAL and MANDATORY both give true, and only DISABLED
        /// gives false, including DISABLED forced by a missing license.
        /// </summary>
        internal bool GetAaAccountingIdentificationIsEnabled()
        {
            bool aaAccountingIdentificationIsEnabled = true;

            var completion = new TaskCompletionSource<AccountingBehavior>();
            // Schedules the lookup on the worker and waits on Result below, so the caller must not
            // be running on mWorkerAO itself.
            this.GetAccountingBehavior(completion);
            if (completion.Task.Result == AccountingBehavior.DISABLED)
            {
                aaAccountingIdentificationIsEnabled = false;
            }

            return aaAccountingIdentificationIsEnabled;
        }

        /// <summary>
        /// true stores OPTIONAL and false stores DISABLED, so enabling through this method replaces
        /// a stored MANDATORY with OPTIONAL.
        /// </summary>
        internal void SetAaAccountingIdentificationIsEnabled(bool isEnabled)
        {
            this.SetAccountingBehavior(isEnabled ? AccountingBehavior.OPTIONAL : AccountingBehavior.DISABLED);
        }

        /// <summary>
        /// Fire-and-forget: the value is written when the worker reaches it, and the caller gets no
        /// confirmation.
        /// </summary>
        internal void SetAccountingBehavior(AccountingBehavior behavior)
        {
            mWorkerAO.Schedule(() =>
                {
                    mPersistClient.Value.SetAccountingBehavior(behavior);
                });
        }

        /// <summary>
        /// Completes the caller's completion on the worker thread with the effective behavior from
        /// the overload below.
        /// </summary>
        internal void GetAccountingBehavior(TaskCompletionSource<AccountingBehavior> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    completion.SetResult(this.GetAccountingBehavior());
                });
        }

        /// <summary>
        /// Unguarded, so it runs only inside worker lambdas here; a missing license gives DISABLED
        /// whatever value is stored in persist.
        /// </summary>
        internal AccountingBehavior GetAccountingBehavior()
        {
            if (!mSystemConfigClient.Value.IsAccountingLicensed())
            {
                return AccountingBehavior.DISABLED;
            }

            return mPersistClient.Value.GetAccountingBehavior();
        }

        /// <summary>
        /// Queues the write of the verification flag on the worker and returns at once.
        /// </summary>
        public void SetVerificationLevel(bool level)
        {
            mWorkerAO.Schedule(() =>
                {
                    mPersistClient.Value.SetVerificationLevel(level);
                });
        }

        /// <summary>
        /// The caller awaits completion.Task, which is completed from the worker thread.
        /// </summary>
        public void GetVerificationLevel(TaskCompletionSource<bool> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    completion.SetResult(mPersistClient.Value.GetVerificationLevel());
                });
        }

        /// <summary>
        /// Queues the new default account ID; a GetAccountId scheduled after this call sees the new
        /// value, because both run on the same worker queue.
        /// </summary>
        public void SetAccountId(string accountId)
        {
            mWorkerAO.Schedule(() =>
                {
                    mPersistClient.Value.SetDefaultAccountId(accountId);
                });
        }

        /// <summary>
        /// Completes the caller's completion with the stored default account ID, read on the worker
        /// thread.
        /// </summary>
        public void GetAccountId(TaskCompletionSource<string> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    completion.SetResult(mPersistClient.Value.GetDefaultAccountId());
                });
        }

        /// <summary>
        /// Decides whether an account ID is acceptable from the effective behavior and the
        /// verification flag; the cases follow below.
        /// </summary>
        public void CheckAccountId(string accountId, TaskCompletionSource<bool> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    var verificationLevelIsEnabled = mPersistClient.Value.GetVerificationLevel();

                    // No reason to check accountIDs if verification level is off or if the Submitter info is not sent
                    var checkAccountID = false;
                    var accountingBehavior = this.GetAccountingBehavior();
                    // Only OPTIONAL and MANDATORY require an ID, so DISABLED, including DISABLED
                    // forced by the license check, leaves checkAccountID false.
                    if (accountingBehavior == AccountingBehavior.OPTIONAL || accountingBehavior == AccountingBehavior.MANDATORY)
                    {
                        checkAccountID = true;
                    }

                    // Example: DISABLED with verification off accepts any ID, even "".
                    if (!checkAccountID && !verificationLevelIsEnabled)
                    {
                        // Resulting in ok we don't need to verify accountId.
                        completion.SetResult(true);
                        return;
                    }

                    // Reached with an ID required but not verified: "A7" passes and "" fails
                    // without any lookup.
                    if (!verificationLevelIsEnabled)
                    {
                        // An accountID is needed, but it is not verified.
                        completion.SetResult((accountId != string.Empty));
                        return;
                    }

                    // Verification on always needs a non-empty ID that exists in persist, even
                    // when behavior is DISABLED; for example "" gives false before
                    // IsAccountIdPresent is called.
                    completion.SetResult(accountId != string.Empty && mPersistClient.Value.IsAccountIdPresent(accountId));
                });
        }

        public void GetAccountName(string accountId, TaskCompletionSource<string> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    completion.SetResult(mPersistClient.Value.GetAccountName(accountId));
                });
        }

        /// <summary>
        /// Exports the stored account IDs as a header line followed by one "4313" record per
        /// account, using the configured separator and encoding; success or UNABLE_TO_SAVE_FILE
        /// goes to completion.
        /// </summary>
        public void GetAccountidFile(string accountIdFile, TaskCompletionSource<Result> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    // Only exceptions raised inside the try below change this result; the
                    // separator, encoding and list are read before it.
                    Result result = Result.OK;

                    // Initialize writing characteristics.
                    var separator = mPersistClient.Value.GetFieldSeparator()[0];

                    // method called to verify if Accounting UTF-8 Header is on and use the proper encoding to open the account ID file for writing
                    var encodingUtf = mPersistClient.Value.GetAccountingUtf8Header() ? Encoding.UTF8 : Encoding.Default;

                    // The list is taken once, so the file reflects persist as of this moment on
                    // the worker.
                    var list = mPersistClient.Value.GetListAccountIds();

                    Dus.Trace2($"Going to write {list.Count} items");
                    // The header pass truncates or creates the file first, and the append pass
                    // below then adds the records after it.
                    try
                    {
                        // make the account ID file including the header
                        AccountIdFileWriteHeader(accountIdFile, separator, encodingUtf);

                        // open the file for appending (true)
                        using (var file = new StreamWriter(accountIdFile, true, encodingUtf))
                        {
                            foreach (var item in list)
                            {
                                var line = new StringBuilder();
                                line.Append("4313");
                                line.Append(separator);
                                line.Append(item.AccountId);
                                line.Append(separator);
                                line.Append(item.AccountName);
                                line.Append(separator);
                                line.Append(item.Comment);
                                file.WriteLine(line.ToString());
                            }

                            // close the file
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any I/O failure, whether from the header write or the record writes, is
                        // reported as a single result code.
                        Dus.Trace2(ex.Message);
                        result = Result.UNABLE_TO_SAVE_FILE;
                    }

                    completion.SetResult(result);
                    return;
                });
        }

        /// <summary>
        /// Imports an account-ID file: it must exist, pass AccountIdFileCheckSyntax, and is then
        /// loaded by StoreAccountIds, which replaces the stored list.
        /// </summary>
        public void SetAccountidFile(string accountIdFile, TaskCompletionSource<Result> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    // Stays OK only when the file exists, parses cleanly and stores without an
                    // exception.
                    Result result = Result.OK;

                    // verify if the account id file is present
                    if (System.IO.File.Exists(accountIdFile))
                    {
                        // verify the syntax of the account id file

                        try
                        {
                            // The file is opened twice, once to validate and once to store, so
                            // nothing is cleared from persist unless the whole file is valid.
                            if (AccountIdFileCheckSyntax(accountIdFile))
                            {
                                // add account ids into the database
                                StoreAccountIds(accountIdFile);
                            }
                            else
                            {
                                result = Result.BAD_SYNTAX_IN_FILE;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that is there but can't be read, e.g. locked by another program
                            Dus.Trace2(ex.Message);
                            // Read errors during validation or storing map to the same code as a
                            // missing file.
                            result = Result.FILENAME_UNAVAILABLE;
                        }
                    }
                    else
                    {
                        // A path that does not exist gives FILENAME_UNAVAILABLE without any
                        // exception being thrown.
                        result = Result.FILENAME_UNAVAILABLE;
                        Dus.Trace2("setting account id file failed! file does not exist.");
                    }

                    completion.SetResult(result);
                    return;
                });
        }

        /// <summary>
        /// Returns the log directory from persist and creates it first if it is absent, so the
        /// caller receives an existing path.
        /// </summary>
        public void GetAccountingLogDirectory(TaskCompletionSource<string> completion)
        {
            mWorkerAO.Schedule(() =>
                {
                    // Method called by GUI to get accounting file location
                    // Verify if accounting path is already created
                    string directory = mPersistClient.Value.GetAccountingLogDirectory();
                    // CreateDirectory also creates missing parent folders, so a deep path is built
                    // in one step.
                    if (!Directory.Exists(directory))
                    {
                        // create the directory if doesn't exist
                        Directory.CreateDirectory(directory);
                    }

                    // Return the path of the accounting file
                    completion.SetResult(directory);
                    return;
                });
        }

        // Called from accounting timer every interval second by framework.
        internal void AccountingTimerCallback(object state)
        {
            // The state argument is ignored; the tick is only moved onto the worker so that the
            // logger is never used from the timer's thread.
            mWorkerAO.Schedule(() =>
                {
                    mAccountingLogger.Value.AccountingTimerCallbackTrigger();
                });
        }

        /// <summary>
        /// Queued on the worker, so job records reach the logger in the order this method is called
        /// and never overlap a timer tick.
        /// </summary>
        internal void LogAccountJobData(AccountingStruct accountingData)
        {
            mWorkerAO.Schedule(() =>
                {
                    mAccountingLogger.Value.LogAccountingData(accountingData);
                });
        }

        /// <summary>
        /// Blocks until the logger on the worker has deleted the files and returned its result.
        /// </summary>
        internal DeleteResult DeleteAccountLogFiles()
        {
            var completion = new TaskCompletionSource<DeleteResult>();
            mWorkerAO.Schedule(() =>
                {
                    completion.SetResult(mAccountingLogger.Value.DeleteLogFiles());
                });

            return completion.Task.Result;
        }

        /// <summary>
        /// Both steps run in one worker task, so no other logger or persist work runs between
        /// storing the setting and the rename check.
        /// </summary>
        internal void SetNewAccountLogFile(RemAccNewFileEnum accountingNewFile)
        {
            mWorkerAO.Schedule(() =>
                {
                    // The new-file setting is stored before the logger is asked to rename.
                    mPersistClient.Value.SetNewAccountLogFile(accountingNewFile);

                    mAccountingLogger.Value.RenameAccountLogFileIfNeeded();
                });
        }

        // Called when an AccountingServerSession is terminated, e.g. when the client exits.
        internal void UnregisterSession(AccountingServerSession serverSession)
        {
            // Removal runs on mNotifierAO, the same queue as RegisterClient, so it can't overlap
            // an Add to the list.
            mNotifierAO.Schedule(() =>
                {
                    Dus.Assert(mAccountingServerSessions.Value.Remove(serverSession), "Can only remove registered clients. Failed for " + serverSession.mClientName);
                });
        }

        /// <summary>
        /// Each call creates a new session object, even for a name that is already registered, and
        /// blocks until it is in the list.
        /// </summary>
        public IServerSession RegisterClient(string name)
        {
            var completion = new TaskCompletionSource<IServerSession>();
            mNotifierAO.Schedule(() =>
                {
                    Dus.Trace2($"Registering client: {name}");
                    // The session keeps a reference back to this server, which lets it call
                    // UnregisterSession later.
                    var session = new AccountingServerSession(this, name);
                    mAccountingServerSessions.Value.Add(session);
                    Dus.Trace2($"Registered client: {name}");
                    completion.SetResult(session);
                });

            return completion.Task.Result;
        }

        /// <summary>
        /// Queued on mNotifierAO, so a subscribe requested from inside a notification callback runs
        /// after the current fan-out.
        /// </summary>
        public void Subscribe(IClientSession client)
        {
            mNotifierAO.Schedule(() =>
            {
                Dus.Trace2("Subscribe client");

                // The subscriber list is meant to hold each client at most once.
                Dus.Assert(!mAccountingSubscribers.Value.Contains(client), "Client already subscribed");
                mAccountingSubscribers.Value.Add(client);

                Dus.Trace2("Client is now subscribed");
            });
        }

        /// <summary>
        /// Uses the same notifier queue as Subscribe, so the two are applied in the order they were
        /// called.
        /// </summary>
        public void Unsubscribe(IClientSession client)
        {
            mNotifierAO.Schedule(() =>
            {
                Dus.Trace2("Unsubscribe client");

                Dus.Assert(mAccountingSubscribers.Value.Contains(client), "Client not subscribed");
                // List.Remove drops only the first matching entry.
                mAccountingSubscribers.Value.Remove(client);

                Dus.Trace2("Client is now unsubscribed");
            });
        }

        /// <summary>
        /// Blocks and hands the persist client itself out as the settings server.
        /// </summary>
        public ISettings GetSettingsServer(string name)
        {
            var completion = new TaskCompletionSource<ISettings>();
            mWorkerAO.Schedule(() =>
                {
                    Dus.Trace2($"REQ received from {name}");
                    // mPersistClient is set only by OnRegister, so a request that arrives before
                    // it finds the field null.
                    Dus.Assert(mPersistClient != null, "failed, mPersistClient was null. Connecting too early?", Dus.SDSCat.ACCOUNTING);
                    completion.SetResult(mPersistClient.Value);
                });

            return completion.Task.Result;
        }

        /// <summary>
        /// Overwrites or creates pathFile with only the header line; the record lines are appended
        /// afterwards by a separate writer.
        /// </summary>
        private void AccountIdFileWriteHeader(string pathFile, char separator, Encoding encoding)
        {
            Dus.Trace2($"Initializing account id file {pathFile}");

            // open file and create it new
            using (var file = new StreamWriter(pathFile, false, encoding))
            {
            // account id file header line
            file.WriteLine(AccountIdFileDefaultHeader(separator));
            }
        }

        /// <summary>
        /// Returns true only when the first line (after an optional comment line) matches the
        /// header and every record passes the field checks, with no more than 2000 records.
        /// </summary>
        private bool AccountIdFileCheckSyntax(string pathFile)
        {
            Dus.Trace2($"Validating account id file {pathFile}");

            // assume syntax is correct then check all lines
            var isSyntaxCorrect = true;
            using (var file = new StreamReader(pathFile))
            {
                // check first line, the Header line
                var currentLine = file.ReadLine();
                // A file with an empty first line is rejected before any separator detection takes
                // place.
                if (string.IsNullOrEmpty(currentLine))
                {
                    Dus.Trace2("Account id file is empty!");
                    return false;
                }

                // find used separator
                var separator = ';';
                int idx;
                // Priority is ';', then ',', then tab, wherever each occurs in the line; for
                // example "4312,accountid,accountname,comment" has no ';', so ',' is chosen, and a
                // line with none of the three keeps ';'.
                if ((idx = currentLine.IndexOf(";")) > -1 || (idx = currentLine.IndexOf(",")) > -1 || (idx = currentLine.IndexOf("\t")) > -1)
                {
                    separator = currentLine[idx];
                }

                // Only the first line can be a comment, and the separator has already been taken
                // from that comment line rather than from the header.
                if (CheckForCommentRecord(currentLine))
                {
                    // current line is a comment.
                    Dus.Trace2("First line in account id file is a comment line. This is ignored!");

                    currentLine = file.ReadLine();
                }

                // The expected header is rebuilt with the detected separator, so the header must
                // use the same separator throughout.
                string header = AccountIdFileDefaultHeader(separator);
                // A missing header, for example a file holding only a comment line, leaves
                // currentLine null and fails the check.
                if (currentLine != null && currentLine.CompareTo(header) == 0)
                {
                    // header is in place, now we check all datarecords
                    var accountIdList = new List<string>();

                    // while not end of file and no errors
                    while (file.Peek() > -1 & isSyntaxCorrect == true)
                    {
                        // check each attribute (token) (record type, account ID number, accountant's name, comments)
                        currentLine = file.ReadLine();

                        // proceed with the syntax checking of the account id file

                        AccountIdAttributes accountIdAttributes = ExtractAccountId(currentLine, separator);

                        // An empty line inside the file splits into one empty token, so its record
                        // type is "" and the check fails here.
                        if (accountIdAttributes.RecordType.CompareTo("4313") != 0)
                        {
                            isSyntaxCorrect = false;
                            Dus.Trace2($"Validating account id file failed! readline failed: attribute '{accountIdAttributes.RecordType}' should have been 4313.");
                        }

                        // IDs from 1 to 40 characters are accepted; a repeated ID fails, and a
                        // valid ID is remembered for the duplicate check.
                        if (accountIdAttributes.AccountId.Equals(string.Empty) || accountIdAttributes.AccountId.Length > 40)
                        {
                            isSyntaxCorrect = false;
                            Dus.Trace2("Validating account id file failed! readline failed: attribute 'account ID number' was missing or exceeds its maximum of 40 characters.");
                        }
                        else if (accountIdList.Contains(accountIdAttributes.AccountId))
                        {
                            isSyntaxCorrect = false;
                            Dus.Trace2($"Validating account id file failed! readline failed: duplicate entry for attribute 'account ID number' was found ({accountIdAttributes.AccountId}).");
                        }
                        else
                        {
                            accountIdList.Add(accountIdAttributes.AccountId);
                        }

                        // The name has the same 1 to 40 character range as the ID.
                        if (accountIdAttributes.AccountName.Equals(string.Empty) || accountIdAttributes.AccountName.Length > 40)
                        {
                            isSyntaxCorrect = false;
                            Dus.Trace2("Validating account id file failed! readline failed: attribute 'account name' was missing or exceeds its maximum of 40 characters.");
                        }

                        // Extra tokens beyond the fourth are dropped, so in "4313;A7;Sales;x;y"
                        // only "x" is checked as the comment.
                        if (accountIdAttributes.Comment.Length > 255)
                        {
                            isSyntaxCorrect = false;
                            Dus.Trace2("Validating account id file failed! readline failed: attribute 'comment' exceeds its maximum of 255 characters.");
                        }
                    }

                    // check for the number of datarecords, limited by Main's capacity of 2000
                    if (isSyntaxCorrect == true && accountIdList.Count > 2000)
                    {
                        // Example: 2001 otherwise valid records fail here, while a file holding
                        // only the header passes with zero records.
                        isSyntaxCorrect = false;
                        Dus.Trace2($"Validating account id file failed! Account id file exceeds the maximum number (2000) of datarecords. ({accountIdList.Count} entries)");
                    }
                }
                else
                {
                    isSyntaxCorrect = false;
                    Dus.Trace2($"Validating account id file failed! File did NOT contain the default header: '{currentLine}' should have been '{header}' ");
                }
            }

            return isSyntaxCorrect;
        }

        /// <summary>
        /// Any line containing the substring "0000" anywhere counts as a comment line.
        /// </summary>
        private bool CheckForCommentRecord(string line)
        {
            return line.Contains("0000");
        }

        /// <summary>
        /// Example: with ',' this gives 4312,accountid,accountname,comment, the exact string
        /// AccountIdFileCheckSyntax compares against.
        /// </summary>
        private string AccountIdFileDefaultHeader(char separator)
        {
            // Header should be : "4312;"accountid";"accountname";"comment""
            var buffer = new StringBuilder();
            buffer.Append("4312");
            buffer.Append(separator);
            buffer.Append("accountid");
            buffer.Append(separator);
            buffer.Append("accountname");
            buffer.Append(separator);
            buffer.Append("comment");

            return buffer.ToString();
        }

        /// <summary>
        /// Assumes the file has passed AccountIdFileCheckSyntax; it replaces the stored account
        /// list with the file's records.
        /// </summary>
        private void StoreAccountIds(string pathFile)
        {
            Dus.Trace2($"Storing account ids from file {pathFile}");

            // open account id file
            using (var file = new StreamReader(pathFile))
            {
                string line = file.ReadLine();
                // An empty file returns before the clear below, so the stored list stays
                // unchanged.
                if (string.IsNullOrEmpty(line))
                {
                    // empty file.
                    return;
                }

                int idx;
                char separator = ';';
                // Same priority rule as in AccountIdFileCheckSyntax, so the separator found here
                // matches the one that was validated.
                if ((idx = line.IndexOf(";")) > -1 || (idx = line.IndexOf(",")) > -1 || (idx = line.IndexOf("\t")) > -1)
                {
                    separator = line[idx];
                }
                else
                {
                    Dus.Assert(false, "The account id file is not checked");
                }

                // The list is cleared before any insert, so the import replaces the stored list
                // rather than merging into it; a header-only file leaves it empty.
                mPersistClient.Value.ClearListAccountIds();

                // After this step line holds the header; the loop below reads past it, so the
                // header itself is never inserted.
                if (CheckForCommentRecord(line))
                {
                    line = file.ReadLine();
                }

                // while not end of file
                while (file.Peek() > -1)
                {
                    // fetch one line
                    line = file.ReadLine();
                    Dus.Trace2($"Storing account id {line} ");
                    AccountIdAttributes accountIdAttributes = ExtractAccountId(line, separator);
                    // Each record is inserted as parsed, without checking it again, because
                    // validation has already been done.
                    mPersistClient.Value.InsertAccount(accountIdAttributes);
                }
            }
        }

        /// <summary>
        /// Maps the first four tokens, in order, to record type, ID, name and comment; fields with
        /// no token keep whatever AccountIdAttributes starts with.
        /// </summary>
        private AccountIdAttributes ExtractAccountId(string line, char separator)
        {
            var accountIdAttributes = new AccountIdAttributes();

            // split the line's attributes
            var token = line.Split(new char[] { separator });

            Dus.Trace2($"Tokens length {token.Length}");

            // Example: "4313;A7" fills only RecordType "4313" and AccountId "A7".
            int idx = 0;
            if (idx < token.Length)
            {
                accountIdAttributes.RecordType = token[idx];
                idx++;
            }

            if (idx < token.Length)
            {
                accountIdAttributes.AccountId = token[idx];
                idx++;
            }

            if (idx < token.Length)
            {
                accountIdAttributes.AccountName = token[idx];
                idx++;
            }

            // A comment that contains the separator is cut at the separator, because only the
            // fourth token is kept.
            if (idx < token.Length)
            {

                accountIdAttributes.Comment = token[idx];
            }

            return accountIdAttributes;
        }

        /// <summary>
        /// Calls every current subscriber on the mNotifierAO thread, in subscription order.
        /// </summary>
        public void NotifyAccountIdChanged(string accountId)
        {
            mNotifierAO.Schedule(() =>
            {
                // Subscribe and Unsubscribe also go through mNotifierAO.Schedule instead of
                // changing the list directly.
                mAccountingSubscribers.Value.ForEach(cl => { cl.AccountIdChanged(accountId); });
            });
        }

        /// <summary>
        /// Sends the behavior value as passed in; SendInitialUpdates passes the effective behavior,
        /// which already includes the license check.
        /// </summary>
        public void NotifyAccountingBehaviorChanged(AccountingBehavior behavior)
        {
            mNotifierAO.Schedule(() =>
            {
                mAccountingSubscribers.Value.ForEach(cl => { cl.AccountingBehaviorChanged(behavior); });
            });
        }

        /// <summary>
        /// Passes the verification flag to each subscriber, running on the notifier thread rather
        /// than the worker.
        /// </summary>
        public void NotifyVerificationLevelChanged(bool level)
        {
            mNotifierAO.Schedule(() =>
            {
                mAccountingSubscribers.Value.ForEach(cl => { cl.VerificationLevelChanged(level); });
            });
        }

        /// <summary>
        /// Passes both arguments unchanged to each subscriber on the notifier thread.
        /// </summary>
        public void NotifyNewAccountingDataAdded(SubmitterInfo submitterInfo, AccountingStruct accountingData)
        {
            mNotifierAO.Schedule(() =>
            {
                mAccountingSubscribers.Value.ForEach(cl => { cl.NewAccountingDataAdded(submitterInfo, accountingData); });
            });
        }
    }
}
