/*
 * Appends accounting records as lines to one active .ACL file per day, ISO week or month, and
 * renames finished files to .CSV. A file name is made from the log directory, the machine serial
 * number and a period stamp. That name is recomputed on each record and by a timer due at
 * midnight; when it changes, the active file becomes .CSV and a new one with a header line starts.
 * At start, leftover .ACL files of other periods become .CSV and every .CSV is indexed under a
 * date-ordered key, so the oldest are deleted once 100 are reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ixvera.IFace.Accountsettings;
using Ixvera.IFace.Accounti;
using Ixvera.Proglibs.Dus;
using Ixvera.Services.InstallService;
using Ixvera.Stushd.InstallService;
using Ixvera.ctlrsvc.Persist.Types;
using DateTime = System.DateTime;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    internal class AccountingLogger
    {
        private readonly AccountingServer mAccountingServer;
        private readonly AccountingPersistClient mSettings;
        private readonly AccountingSystemConfigClient mConfig;
        private readonly bool mAccountingTestActive;

        /// <summary>
        /// Limit on inactive .CSV files; CheckMaxAccountingFiles deletes down to one below it,
        /// leaving room for the active file.
        /// </summary>
        private const int mMaxAccountingFiles = 100;

        // .ACL (Accounting Logging) file extension is used as long as file is active.
        private const string mActiveFileExtension = ".ACL";

        // After that .CSV (Comma Seperated Value) file extension is used for an inactive file.
        private const string mInactiveFileExtension = ".CSV";

        /// <summary>
        /// First field of a header line; ReadSeparator requires an existing active file to start
        /// with it.
        /// </summary>
        private const string mFirstFieldHeader = "4302";
        /// <summary>
        /// First field of every data line written by LogAccountingData.
        /// </summary>
        private const string mFirstFieldDataRecord = "4303";

        /// <summary>
        /// M and W are written into monthly and weekly file names and appended to sortable keys; D
        /// is only appended to keys, since daily names carry no separator letter.
        /// </summary>
        private const char mMonthSeperator = 'M';
        private const char mWeekSeperator = 'W';
        private const char mDaySeperator = 'D';

        // Position of the week or month separator counted from the end of the file name
        private const int mSeperatorIndexFromEnd = 3;

        /// <summary>
        /// Full path of the file being written; null until accounting is first found enabled, and
        /// compared with GetCurrentAccountLogFilePath to detect a new period.
        /// </summary>
        private string mAccountLogFileActive;
        /// <summary>
        /// Separator of the active file, read from its header or set when a header is written, not
        /// read from the settings on each record.
        /// </summary>
        private string mSeparator;
        /// <summary>
        /// Due at the next midnight and then daily, so a new period's file starts even when no
        /// record arrives.
        /// </summary>
        private Timer mAccountingTimer;

        // Key is a filename that sorts in chronological order
        // Value refers to the accounting file
        private Dictionary<string, string> mInactiveFiles = new Dictionary<string, string>();


        internal AccountingLogger(AccountingServer accountingServer, AccountingPersistClient settingsClient, 
                                  AccountingSystemConfigClient configClient)
        {
            Dus.Assert(accountingServer != null, "failed, accountingServer not initialized!");
            Dus.Assert(settingsClient != null, "failed, settingsClient not initialized!");
            Dus.Assert(configClient != null, "failed, configClient not initialized!");

            mAccountingServer = accountingServer;
            mSettings = settingsClient;
            mConfig = configClient;

            string accoutingLogFileDirectory = mSettings.AccountingLogDirectory;
            Dus.Assert(Directory.Exists(accoutingLogFileDirectory),
                string.Format("Accounting log directory '{0}' not found!", accoutingLogFileDirectory));

            // Files and timer are set up here only when accounting is licensed and enabled at
            // construction; otherwise LogAccountingData does it on the first record after
            // accounting becomes enabled.
            if (AccountingEnabled())
            {
                mAccountingTestActive = false;
                InitAccountingFiles();
                InitAccountingTimerThread();
            }

            Dus.Trace2("Created AccountingLogger");
        }


        /// <summary>
        /// Writes one data line, e.g. 4303;a;b followed by CRLF when the separator is ';'. Nothing
        /// happens when accounting is disabled or unlicensed at call time.
        /// </summary>
        internal void LogAccountingData(AccountingStruct accountingData)
        {
            if (AccountingEnabled())
            {
                // Accounting enabled in the settings after the start has no active file,
                // separator or timer yet; they are set up at its first record.
                if (mAccountLogFileActive == null)
                {
                    InitAccountingFiles();
                    InitAccountingTimerThread();
                }

                Dus.Assert(!string.IsNullOrEmpty(mSeparator), "mSeparator is not initialized");

                StringBuilder sb = new StringBuilder();
                sb.Append(mFirstFieldDataRecord);
                AccountingRecord accRecord = new AccountingRecord(mSettings, accountingData, mSeparator);
                List<AccountingRecord.AccField> fields = accRecord.AccFields;
                foreach (AccountingRecord.AccField field in fields)
                {
                    sb.Append(mSeparator);
                    sb.Append(field.fieldValue);
                }
                sb.Append("\r\n");
                Dus.Trace2(string.Format("dataRecord: {0}", sb));

                // Checked before writing, so a record that arrives after the period changes, but
                // before the timer fires, goes to the new period's file.
                RenameAccountLogFileIfNeeded();

                Dus.Assert(!string.IsNullOrEmpty(mAccountLogFileActive),
                    string.Format("mAccountLogFileActive is not initialized {0}", mAccountLogFileActive));

                Dus.Assert(File.Exists(mAccountLogFileActive), "Accountlog file with header should have been created");
                try
                {
                    // The file is opened in append mode and closed for each record, so nothing
                    // stays buffered between records. The boolean from the settings tells the
                    // UTF-8 encoder whether to emit a byte order mark.
                    using (var outfile = new StreamWriter(mAccountLogFileActive, true, new UTF8Encoding(mSettings.GetAccountingUtf8Header())))
                    {
                        outfile.Write(sb);
                        outfile.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Dus.Fatal(string.Format("Failed to write account record to file due to exception {0}", ex));
                }
            }
        }


        /// <summary>
        /// Deletes every file in the log directory, the active .ACL included. When accounting is
        /// enabled, it then opens the active path again, which now exists neither as .ACL nor .CSV,
        /// so a new file with a header is created. Any exception stops the loop and returns
        /// DELETE_FAILED; files already deleted stay deleted.
        /// </summary>
        internal DeleteResult DeleteLogFiles()
        {
            Dus.Trace2("Deleting all accounting log files");
            try
            {
                DirectoryInfo di = new DirectoryInfo(mSettings.AccountingLogDirectory);
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                Dus.Trace2(string.Format("Folder {0} successfully cleared", mSettings.AccountingLogDirectory));
                if (AccountingEnabled())
                {
                    InitAccountLogFileActive();
                }
                return DeleteResult.DELETE_SUCCESS;
            }
            catch (Exception ex)
            {
                Dus.Trace2(string.Format("Caught Exception: {0} while deleting account log files in: {1}",
                                ex.Message, mSettings.AccountingLogDirectory));
                return DeleteResult.DELETE_FAILED;
            }
        }


        /// <summary>
        /// Timer entry point: starts a new file if the period has changed, and otherwise re-arms
        /// the timer for the next midnight.
        /// </summary>
        internal void AccountingTimerCallbackTrigger()
        {
            Dus.Trace2("Timer elapsed");
            RenameAccountLogFileIfNeeded();
        }


        /// <summary>
        /// Stops the timer; when accounting was never enabled there is no timer and nothing
        /// happens.
        /// </summary>
        internal void OnDisconnect()
        {
            if (mAccountingTimer != null)
            {
                mAccountingTimer.Dispose();
            }
        }


        private void InitAccountingTimerThread()
        {
            // Created with int.MaxValue milliseconds, about 24.8 days, as due time and period, so
            // it does not fire before the next call sets the real schedule.
            mAccountingTimer = new Timer(mAccountingServer.AccountingTimerCallback, null, int.MaxValue, int.MaxValue);
            UpdateTimerNewAccountingFileCreation();
        }


        private void UpdateTimerNewAccountingFileCreation()
        {
            Dus.Assert(mAccountingTimer != null, "failed, mAccountingTimer not initialized");

            if (!mAccountingTestActive)
            {
                // The due time is the rest of today, then one day per period; e.g. at 22:30 the
                // timer fires in 1.5 hours, at midnight.
                TimeSpan timeLeftUntilTomorrow = DateTime.Today.AddDays(1) - DateTime.Now;
                mAccountingTimer.Change(timeLeftUntilTomorrow, TimeSpan.FromDays(1));
            }
            else
            {
                // Test mode checks every 5 seconds instead, which together with second-resolution
                // daily names starts new files quickly.
                mAccountingTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            }
        }


        private bool AccountingEnabled()
        {
            // Evaluated on every call, so licence or setting changes take effect at the next
            // record, timer tick or deletion.
            bool enabled = mConfig.IsAccountingLicensed() && mSettings.GetAccountingEnabled();
            Dus.Trace2(string.Format("accountingEnabled = {0}", enabled));
            return enabled;
        }


        // Check in the account logging folder whether there are already have files in the folder.
        // This should not happen in normal case, but might happen if CP was stopped ungracefully.
        // In this case the .ACL file needs to be renamed to .CSV.
        // Prepare for max account log files on startup.
        private void InitAccountingFiles()
        {
            // The current path is computed first, so the scan below can tell this period's .ACL
            // from leftovers of other periods.
            mAccountLogFileActive = GetCurrentAccountLogFilePath();

            try
            {
                string[] accountFiles = Directory.GetFiles(mSettings.AccountingLogDirectory);
                foreach (string accountFile in accountFiles)
                {
                    // Each .CSV already present is indexed, so it counts toward the file limit and
                    // can be deleted as the oldest.
                    if (Path.GetExtension(accountFile) == mInactiveFileExtension)
                    {
                        AddInactiveFile(accountFile);
                    }
                    if (Path.GetExtension(accountFile) == mActiveFileExtension)
                    {
                        string csvFile = Path.ChangeExtension(accountFile, mInactiveFileExtension);
                        // An .ACL of another period is closed out as .CSV; if a .CSV of that name
                        // exists, the .ACL is deleted and the .CSV kept.
                        if (accountFile != mAccountLogFileActive)
                        {
                            Dus.Trace2(string.Format("Switch to a new accounting file because {0} != {1}", accountFile, mAccountLogFileActive));
                            if (File.Exists(csvFile))
                            {
                                // This is unexpected. Both ekstensions .ACL and .CSV must not exist
                                Dus.Trace2(string.Format("Delete ACL file {0} because CSV file {1} already exists", accountFile, csvFile));
                                File.Delete(accountFile);
                            }
                            else
                            {
                                Dus.Trace2(string.Format("Rename .ACL {0} to .CSV {1}", accountFile, csvFile));
                                File.Move(accountFile, csvFile);
                                // Only the renamed file is indexed here; a deleted .ACL's .CSV
                                // twin is indexed when the scan reaches it.
                                AddInactiveFile(csvFile);
                            }
                        }
                        else
                        {
                            // This is unexpected. Both ekstensions .ACL and .CSV must not exist
                            if (File.Exists(csvFile))
                            {
                                Dus.Trace2(string.Format("Delete .CSV {0} if it is present. Both .ACL and .CSV must not exist.", csvFile));
                                File.Delete(csvFile);
                            }
                        }
                    }
                }

                // The limit is enforced before the active file is opened, so it holds from the
                // start.
                CheckMaxAccountingFiles();
                InitAccountLogFileActive();
            }
            catch (Exception ex)
            {
                Dus.Fatal(string.Format("Failed to initialize accounting files due to exception {0}", ex));
            }
        }

        private void AddInactiveFile(string accountFile)
        {
            // When two files map to the same key, the later one replaces the earlier in the index.
            string sortableName = ConvertToSortableName(accountFile);
            Dus.Trace2(string.Format("Key '{0}' refers to file '{1}'", sortableName, accountFile));
            mInactiveFiles[sortableName] = accountFile;
        }

        private string ConvertToSortableName(string accountFile)
        {
            // A weekly or monthly part of the file name is replaced by the date (yyyyMMdd) of the last day
            // of that period and the period character (D, W or M) is appended, so that
            // StringLogicalComparer sorts the files in chronological order.

            accountFile = Path.GetFileNameWithoutExtension(accountFile);
            string sortableName = accountFile;
            try
            {
                // The period letter sits third from the end, as in a name ending in 2024M05. Names
                // shorter than 3 characters give a negative index, which throws and ends in the
                // catch.
                int seperatorIndex = accountFile.Length - mSeperatorIndexFromEnd;
                char seperatorChar = accountFile[seperatorIndex];
                int year;
                switch (seperatorChar)
                {
                    case mMonthSeperator:
                    {
                        int month;
                        // E.g. a name ending in 2024M05: year 2024 and month 05 give the last day
                        // 20240531, which replaces 2024M05, and M is appended, so the key ends in
                        // 20240531M. A month out of range makes DateTime throw, and the catch
                        // returns the bare name.
                        if (int.TryParse(accountFile.Substring(seperatorIndex - 4, 4), out year) &&
                            int.TryParse(accountFile.Substring(seperatorIndex + 1, 2), out month))
                        {
                            DateTime convertedYearMonth = new DateTime(year, month, DateTime.DaysInMonth(year, month));
                            sortableName = accountFile.ReplaceAt(seperatorIndex - 4, 7, convertedYearMonth.ToString("yyyyMMdd"));
                        }
                        sortableName += mMonthSeperator;
                        break;
                    };
                    case mWeekSeperator:
                    {
                        int weeknr;
                        // E.g. a name ending in 2025W01: the Monday of week 2 is 20250106, and one
                        // day back gives 20250105, so the key ends in 20250105W.
                        if (int.TryParse(accountFile.Substring(seperatorIndex - 4, 4), out year) &&
                            int.TryParse(accountFile.Substring(seperatorIndex + 1, 2), out weeknr))
                        {
                            // The last day of the previous week
                            DateTime convertedWeek = FirstDateOfWeekISO8601(year, weeknr+1).AddDays(-1);
                            sortableName = accountFile.ReplaceAt(seperatorIndex - 4, 7, convertedWeek.ToString("yyyyMMdd"));
                        }
                        sortableName += mWeekSeperator;
                        break;
                    }
                    default:
                    {
                        // Daily names, e.g. ending in 20240315, have a digit in that position and
                        // only gain D, giving 20240315D.
                        sortableName += mDaySeperator;
                        break;
                    }
                }
                Dus.Trace2(string.Format("{0} converted to {1}", accountFile, sortableName));
                return sortableName;
            }
            catch(Exception ex)
            {
                Dus.Trace2(string.Format("Unable to convert {0} to sortable name due to exception {1}", accountFile, ex));
                // An unconvertible name falls back to the bare file name, without a period letter.
                return accountFile;
            }
        }

        /// <summary>
        /// Opens the file named by mAccountLogFileActive in one of three ways, and each way sets
        /// mSeparator.
        /// </summary>
        private void InitAccountLogFileActive()
        {
            try
            {
                string csvFile = Path.ChangeExtension(mAccountLogFileActive, mInactiveFileExtension);
                if (File.Exists(mAccountLogFileActive))
                {
                    Dus.Trace2(string.Format("Continue with existing account file: {0}", mAccountLogFileActive));
                    // An existing .ACL is continued, and its header decides the separator.
                    ReadSeparator();
                }
                else if (File.Exists(csvFile))
                {
                    // We are handling a restart of cp within the timeframe of a daily, weekly or monthly log file.
                    // This happens when CP restart is done with nightlyjobs, that is renaming .ACL to .CSV.
                    Dus.Trace2(string.Format("Rename .CSV {0} to .ACL {1}", csvFile, mAccountLogFileActive));
                    File.Move(csvFile, mAccountLogFileActive);
                    ReadSeparator();
                }
                else
                {
                    Dus.Trace2(string.Format("Create new account file: {0}", mAccountLogFileActive));
                    // Only a new file takes the separator from the current settings, through its
                    // header.
                    CreateAccountFileWithHeader();
                }
            }
            catch (Exception ex)
            {
                Dus.Fatal(string.Format("Failed to initialize account file due to exception {0}", ex));
            }
        }


        internal void RenameAccountLogFileIfNeeded()
        {
            Dus.Trace2("");

            if (AccountingEnabled())
            {
                // Weekly and monthly files usually get the same path from the daily timer; only
                // the first check in a new week or month differs.
                string currentAccountLogFilePath = GetCurrentAccountLogFilePath();
                Dus.Assert(!string.IsNullOrEmpty(mAccountLogFileActive),
                    string.Format("mAccountLogFileActive is not initialized {0}", mAccountLogFileActive));

                if (currentAccountLogFilePath != mAccountLogFileActive)
                {
                    Dus.Trace2(string.Format("Switch to a new accountlog file {0}", currentAccountLogFilePath));
                    string csvFile = Path.ChangeExtension(mAccountLogFileActive, mInactiveFileExtension);
                    // The old .ACL is renamed before mAccountLogFileActive is overwritten, since
                    // its path is not kept anywhere else.
                    File.Move(mAccountLogFileActive, csvFile);

                    mAccountLogFileActive = currentAccountLogFilePath;
                    // The new path normally exists neither as .ACL nor .CSV, so a header file is
                    // created and mSeparator reset.
                    InitAccountLogFileActive();
                    AddInactiveFile(csvFile);
                    CheckMaxAccountingFiles();
                }
                else
                {
                    // Re-arming covers a tick that fires slightly before midnight with the date
                    // unchanged: the new due time is just the few moments left.
                    UpdateTimerNewAccountingFileCreation();
                }
            }
        }


        // Remove oldest account files if maximum number of files are reached
        private void CheckMaxAccountingFiles()
        {
            // With 100 inactive files one is deleted, leaving 99 beside the active file; with 103,
            // four are deleted.
            if (mInactiveFiles.Count >= mMaxAccountingFiles)
            {
                string[] sortedlist = mInactiveFiles.Keys.ToArray();
                // The keys from ConvertToSortableName all end in a yyyyMMdd date plus a letter, so
                // this order puts the earliest period first.
                Array.Sort(sortedlist, StringLogicalComparer.DefaultZeroesFirst);

                foreach (string item in sortedlist)
                {
                    Dus.Trace2(string.Format("sortedlist {0} belongs to account file '{1}'", item, mInactiveFiles[item]));
                }

                // Remove element after element from the sorted list until the number of inactive files does not exceed the max, where
                // max is "the maximal number of files" - "number of active files", that is max - 1
                int currentItem = 0;
                while (mInactiveFiles.Count >= mMaxAccountingFiles)
                {
                    string oldestAccountLogFile = mInactiveFiles[sortedlist[currentItem]];
                    Dus.Trace2(string.Format("Delete oldest .CSV file {0}", oldestAccountLogFile));
                    try
                    {
                        File.Delete(oldestAccountLogFile);
                    }
                    catch (Exception ex)
                    {
                        Dus.Trace2(string.Format("Caught Exception: {0} while deleting account log file {1}",
                            ex.Message, oldestAccountLogFile));
                    }
                    // The entry is dropped even if the delete failed, so each pass shrinks the
                    // index and the loop always ends.
                    mInactiveFiles.Remove(sortedlist[currentItem++]);
                }
                Dus.Trace2(string.Format("Number of inactive files = {0}", mInactiveFiles.Count));
            }
        }


        private void ReadSeparator()
        {
            Dus.Assert(!string.IsNullOrEmpty(mAccountLogFileActive),
                    string.Format("mAccountLogFileActive is not initialized {0}", mAccountLogFileActive));

            Dus.Assert(File.Exists(mAccountLogFileActive), "Accountlog file with header should have been created");

            char[] seperatorChars = new char[] { ';', ',' };
            try
            {
                using (var infile = new StreamReader(mAccountLogFileActive))
                {
                    string firstLine = infile.ReadLine();
                    Dus.Assert(firstLine.StartsWith(mFirstFieldHeader),
                        string.Format("Accounting file does not start with {0}", mFirstFieldHeader));

                    // The first ';' or ',' is taken, which follows the leading 4302; e.g.
                    // 4302;Name;... gives ';'. Reading it from the file keeps appended records
                    // matching the header even if the separator setting changed after the file was
                    // created.
                    int seperatorIndex = firstLine.IndexOfAny(seperatorChars);
                    Dus.Assert(seperatorIndex != -1,
                        string.Format("No separator character '{0}' found", seperatorChars));
                    mSeparator = firstLine[seperatorIndex].ToString();
                    Dus.Trace2(string.Format("Separator set to '{0}' as read from accountlog file", mSeparator));
                }
            }
            catch (Exception ex)
            {
                Dus.Fatal(string.Format("Failed to retrieve separator from accounting file due to exception {0}", ex));
            }
        }


        private void CreateAccountFileWithHeader()
        {
            Dus.Assert(!string.IsNullOrEmpty(mAccountLogFileActive), "mAccountLogFileActive is not initialized");

            try
            {
                using (var outfile = new StreamWriter(mAccountLogFileActive, true, new UTF8Encoding(mSettings.GetAccountingUtf8Header())))
                {
                    AccountingHeader accountingHeader = new AccountingHeader(mSettings);
                    // The out parameter sets mSeparator to the separator written into the header.
                    // Because the file is new, an enabled byte order mark lands at its very start.
                    outfile.Write(accountingHeader.GetAccountingHeader(mFirstFieldHeader, out mSeparator));
                }
            }
            catch (Exception ex)
            {
                Dus.FatalException(ex);
            }
        }


        private string GetCurrentAccountLogFilePath()
        {
            // Under IsFatCep a fixed time is used, so the file name never changes with the clock.
            DateTime nowTime = PRISMAsyncEnvironment.IsFatCep ? new DateTime(2016, 1, 1, 0, 0, 0) : DateTime.Now;
            string timeStamp = string.Empty;

            // The daily, weekly or monthly choice is read from the settings on each call, so a
            // changed setting also yields a new path.
            RemAccNewFileEnum newFileFromService = mSettings.GetNewAccountLogFile();
            switch (newFileFromService)
            {
                case RemAccNewFileEnum.REMOTEACCOUNT_NEWFILE_DAILY:
                    // Test mode adds the time to the second, so nearly every check produces a new
                    // file name.
                    timeStamp = !mAccountingTestActive ? nowTime.ToString("yyyyMMdd") : nowTime.ToString("yyyyMMdd-HHmmss");
                    break;
                // Adding 3 - ((int)DayOfWeek + 6) % 7 days moves any day to the Thursday of its
                // Monday-based week; Sunday goes back 3 days. Monday 20241230 becomes 20250102, so
                // the year part reads 2025 and the week 01.
                case RemAccNewFileEnum.REMOTEACCOUNT_NEWFILE_WEEKLY:
                    // The year is that of the week's Thursday, as ISO 8601 counts weeks at a year's turn.
                    timeStamp = nowTime.AddDays(3 - ((int)nowTime.DayOfWeek + 6) % 7).ToString("yyyy") + GetIso8601WeekOfYear(nowTime).ToString("D2");
                    // The insert index Length + 1 - 3 is 4 for a six-character stamp, so 202501
                    // becomes 2025W01 and W ends third from the end, where ConvertToSortableName
                    // looks for it.
                    timeStamp = timeStamp.ReplaceAt(timeStamp.Length + 1 - mSeperatorIndexFromEnd, 0, mWeekSeperator.ToString());
                    break;
                case RemAccNewFileEnum.REMOTEACCOUNT_NEWFILE_MONTHLY:
                    timeStamp = nowTime.ToString("yyyyMM");
                    // The same insert turns 202405 into 2024M05.
                    timeStamp = timeStamp.ReplaceAt(timeStamp.Length + 1 - mSeperatorIndexFromEnd, 0, mMonthSeperator.ToString());
                    break;
                default:
                    Dus.Fatal(string.Format("Unsupported RemAccNewFileEnum {0} requested", newFileFromService));
                    break;
            }

            // VDR-60204 Fix for name conflicts in distributed deployment
            const int maxStringLength = 10;
            // Formatting with D9 pads the serial number to at least nine digits, e.g. 12345
            // becomes 000012345, before Truncate with 10 is applied.
            string machineNumber = mConfig.GetSerialnumberInDigits().ToString("D9").Truncate(maxStringLength);
            string currentAccountLogFilePath = string.Format("{0}{4}{1}{2}{3}",
                                                    mSettings.AccountingLogDirectory, machineNumber, timeStamp, mActiveFileExtension, Path.DirectorySeparatorChar);
            Dus.Trace2(string.Format("currentAccountLogFilePath = {0}", currentAccountLogFilePath));
            return currentAccountLogFilePath;
        }

        // Returns 1 ... 52/53
        private int GetIso8601WeekOfYear(DateTime time)
        {
            // This presumes that weeks start with Monday. Week 1 is the 1st week of the year with a Thursday in it.
            DayOfWeek day = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
            // GetWeekOfYear with FirstFourDayWeek can disagree with ISO 8601 for Monday to
            // Wednesday at a year's end; moving those days to Thursday to Saturday of the same
            // week makes them agree. E.g. 20241230 alone gives week 53, but shifted to 20250102 it
            // gives week 1.
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
            {
                time = time.AddDays(3);
            }

            // Return the week of our adjusted day
            return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(time, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }


        // Determines the first date of the first week of the year
        // that corresponds to the specified ISO 8601 week of the year
        private DateTime FirstDateOfWeekISO8601(int year, int weekOfYear)
        {
            DateTime jan1 = new DateTime(year, 1, 1);
            // DayOfWeek counts from Sunday as 0, so the offset runs from -2 to 4 and firstThursday
            // can fall in the previous year when 1 January is a Friday or Saturday.
            int daysOffset = DayOfWeek.Thursday - jan1.DayOfWeek;
            DateTime firstThursday = jan1.AddDays(daysOffset);
            int firstWeek = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(firstThursday, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

            int adjustedWeekOfYear = weekOfYear;
            // If that Thursday is in week 1, week n starts n - 1 weeks later; if it is in the
            // previous year's last week, n whole weeks are added.
            if (firstWeek <= 1)
            {
                adjustedWeekOfYear -= 1;
            }
            // The final -3 days step from Thursday back to Monday; e.g. year 2025, week 1:
            // Thursday 20250102 gives Monday 20241230.
            return firstThursday.AddDays(adjustedWeekOfYear * 7).AddDays(-3);
        }
    }
}
