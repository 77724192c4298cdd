/*
 * Exercises the accounting service the way a client reaches it: through sessions, the settings
 * server and subscriptions, and also through its header and record builders called directly. All
 * tests share the host modules of the "Host" collection fixture. Tests change settings with the
 * settings server, using "rem:/" registry paths and "method:/" keys, restart the modules through
 * Restart with a licence flag and a log folder, and poll with Until for results that show up
 * later. Tests that change accounting settings restore them in a finally block through BackToSeed
 * or WithFormat. Log files are named by the nine-digit serial number and the period, with ".ACL"
 * for the active file and ".CSV" for closed ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Ixvera.Ctlrsvc.AA.Accounting;
using Ixvera.IFace.Accounti;
using Ixvera.IFace.Accountsettings;
using Xunit;
using AAServiceConnector = Ixvera.IFace.Aai.AAServiceConnector;
using CosConnector = Ixvera.IFace.Cosi.CosConnector;
using DeviceTime = Ixvera.IFace.Accountsettings.DateTime;
using Module = Ixvera.IFace.Pri2.Module;
using ModuleHost = Ixvera.IFace.Pri2.ModuleHost;
using SettingItem = Ixvera.IFace.Persisti.SettingItem;
using SystemConfig = Ixvera.IFace.Systemconfig.SystemConfig;
using SystemConfigConnector = Ixvera.IFace.Systemconfig.SystemConfigConnector;

/// <summary>
/// The accounting service as a client reaches it, with the modules started by the
/// host. Each test puts the accounting settings it changes back to the seed's.
/// </summary>
[Collection("Host")]
public class AccountingTests
{
    /// <summary>
    /// Registry path of the accounting settings resource. Appending an attribute name, as in Rem +
    /// "ATTR_ENABLED", gives a settings-server key whose value is read and written unconverted,
    /// that is, as enum member names.
    /// </summary>
    private const string Rem = "rem:/RES_CTLRSVC_SETTINGS/RES_AA/RES_ACCOUNTING_SETTINGS/";
    /// <summary>
    /// Settings-server key with no registry attribute of its own. The tests show it reads "0" or
    /// "1", and that a write of it stores an accounting behaviour.
    /// </summary>
    private const string Identification = "method:/aa.accounting#IdentificationIsEnabled";
    private const string NewFile = "method:/newAccountLogFile";
    /// <summary>
    /// A valid account-id file header: record type 4312 and the three column names, separated by
    /// semicolons. Records after it are 4313 lines.
    /// </summary>
    private const string Header = "4312;accountid;accountname;comment\n";

    /// <summary>
    /// The seed's values for every setting the tests change; BackToSeed writes them all back. The
    /// log directory is read from PersistSeed.xml beside the test assembly. Single throws unless
    /// exactly one Attribute element has the id ATTR_ACCOUNTING_LOG_DIRECTORY.
    /// </summary>
    private static readonly Dictionary<string, string> SeedSettings = new Dictionary<string, string>
    {
        { Rem + "ATTR_ENABLED", "REM_BOOL_ENUM_TRUE" },
        { Rem + "ATTR_ACCOUNTING_BEHAVIOUR", "REM_ACC_BEHAVIOUR_DISABLED" },
        { Rem + "ATTR_ACCOUNTING_VERIFICATION_LEVEL", "REM_BOOL_ENUM_FALSE" },
        { Rem + "ATTR_DEFAULT_ACCOUNT_ID", "" },
        { Rem + "ATTR_ACCOUNTING_NEW_FILE", "REMOTEACCOUNT_NEWFILE_DAILY" },
        { Rem + "ATTR_ACCOUNTING_HEADER_FORMAT", "CLASSIC" },
        { Rem + "ATTR_FIELD_SEPARATOR", ";" },
        { Rem + "ATTR_JOBNAME_HIDING_ENABLED", "REM_BOOL_ENUM_FALSE" },
        { Rem + "ATTR_USERNAME_HIDING_ENABLED", "REM_BOOL_ENUM_FALSE" },
        { Rem + "ATTR_ACCOUNTING_LOG_DIRECTORY", XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PersistSeed.xml")).Descendants("Attribute")
            .Single(attribute => (string)attribute.Attribute("id") == "ATTR_ACCOUNTING_LOG_DIRECTORY").Attribute("value").Value },
    };

    private readonly HostFixture mFixture;

    /// <summary>
    /// xUnit runs tests of one collection one after another, so one test's restarts and setting
    /// changes cannot overlap another's.
    /// </summary>
    public AccountingTests(HostFixture fixture)
    {
        mFixture = fixture;
    }

    #region Service calls

    [Fact]
    public void SessionSettingsReadBackWhatWasSet()
    {
        var session = Session();
        string folder = NewFolder();
        try
        {
            session.SetAccountId("J9");
            session.SetVerificationLevel(true);
            session.SetAccountingBehavior(AccountingBehavior.MANDATORY);
            Assert.Equal("J9", session.GetAccountId());
            Assert.True(session.GetVerificationLevel());
            // Still unlicensed from the seed, so the behaviour reads back DISABLED although
            // MANDATORY was set. After the licensed restart the stored MANDATORY shows.
            Assert.Equal(AccountingBehavior.DISABLED, session.GetAccountingBehavior());

            Restart(true, folder);
            Assert.Equal(AccountingBehavior.MANDATORY, Session().GetAccountingBehavior());
        }
        finally
        {
            BackToSeed(folder);
        }
    }

    [Fact]
    public void AccountIdsAreCheckedAgainstTheList()
    {
        var session = Session();
        try
        {
            // The list holds only A10, named Alice. With verification on, an id missing from the
            // list fails and its name reads as "".
            Assert.Equal(Result.OK, session.SetAccountidFile(IdFile(Header + "4313;A10;Alice;\n")));
            session.SetVerificationLevel(true);
            Assert.True(session.CheckAccountId("A10"));
            Assert.False(session.CheckAccountId("B10"));
            Assert.Equal("Alice", session.GetAccountName("A10"));
            Assert.Equal("", session.GetAccountName("B10"));
        }
        finally
        {
            BackToSeed();
        }
    }

    [Fact]
    public void AccountIdFileReplacesTheListAndIsWrittenBack()
    {
        var session = Session();
        Assert.Equal(Result.OK, session.SetAccountidFile(IdFile(Header + "4313;OLD;Old;\n")));
        // The second file replaces the whole list, so OLD loses its name. It uses commas and
        // starts with a 0000 comment line. Written back, it comes out with semicolons and without
        // the comment line, as the next assertion checks.
        Assert.Equal(Result.OK, session.SetAccountidFile(IdFile("0000,exported\n4312,accountid,accountname,comment\n4313,A11,Alice,first\n4313,B11,Bob,\n")));
        Assert.Equal("", session.GetAccountName("OLD"));

        string written = Path.Combine(NewFolder(), "ids.csv");
        Assert.Equal(Result.OK, session.GetAccountidFile(written));
        Assert.Equal(new[] { "4312;accountid;accountname;comment", "4313;A11;Alice;first", "4313;B11;Bob;" }, File.ReadAllLines(written));
        Assert.Equal(Result.OK, session.SetAccountidFile(written));
        Result unwritable = Result.OK;
        // The call runs on a background thread and is polled. If it takes long or never returns,
        // the Until check fails instead of the test hanging. The folder "none" does not exist.
        new Thread(() => unwritable = session.GetAccountidFile(Path.Combine(NewFolder(), "none", "ids.csv"))) { IsBackground = true }.Start();
        Until(() => unwritable == Result.UNABLE_TO_SAVE_FILE);

        // A two-column header is a syntax error and a missing file is FILENAME_UNAVAILABLE.
        // Neither failure touches the loaded list, so B11 is still named Bob.
        Assert.Equal(Result.BAD_SYNTAX_IN_FILE, session.SetAccountidFile(IdFile("4312;accountid\n")));
        Assert.Equal(Result.FILENAME_UNAVAILABLE, session.SetAccountidFile(Path.Combine(NewFolder(), "none.csv")));
        Assert.Equal("Bob", session.GetAccountName("B11"));
    }

    [Fact]
    public void LicensedJobDataGoesToTheActiveLogFile()
    {
        string folder = NewFolder();
        try
        {
            Set(Rem + "ATTR_ACCOUNTING_HEADER_FORMAT", "EXTENDED");
            Set(Rem + "ATTR_FIELD_SEPARATOR", ",");
            Set(Rem + "ATTR_JOBNAME_HIDING_ENABLED", "REM_BOOL_ENUM_TRUE");
            // Unlicensed, a logged record creates no file, although the log directory setting
            // already points at the folder.
            Restart(false, folder);
            Session().LogAccountJobData(new SubmitterInfo(), Job("J12"));
            Assert.Equal(folder, Session().GetAccountingLogDirectory());
            Assert.Empty(Directory.GetFiles(folder));

            Restart(true, folder);
            var session = Session();
            session.LogAccountJobData(new SubmitterInfo(), Job("J12"));
            // Active daily file name. Example: serial 12345 on 2024-05-15 gives
            // 00001234520240515.ACL.
            string log = Path.Combine(folder, Serial() + System.DateTime.Today.ToString("yyyyMMdd") + ".ACL");
            // Two lines are expected: the 4302 header and one 4303 record. The file is polled
            // because the record may land after LogAccountJobData returns.
            Until(() => File.Exists(log) && Lines(log).Length == 2);
            Assert.StartsWith("4302,documentid,jobid,jobtype,jobname,printmode,", File.ReadAllLines(log)[0]);
            // EXTENDED columns with the "," separator. The job name is *** because job-name hiding
            // is on, and the print mode is empty.
            Assert.StartsWith("4303,doc,J12,IP,***,,", File.ReadAllLines(log)[1]);

            // Deleting log files leaves only the active file, cut back to its header line.
            Assert.Equal(DeleteResult.DELETE_SUCCESS, session.DeleteAccountLogFiles());
            Assert.Single(Directory.GetFiles(folder));
            Assert.Single(File.ReadAllLines(log));

            // Enabled in the settings only after the start, the next record still goes out.
            Set(Rem + "ATTR_ENABLED", "REM_BOOL_ENUM_FALSE");
            Restart(true, folder);
            Set(Rem + "ATTR_ENABLED", "REM_BOOL_ENUM_TRUE");
            Session().LogAccountJobData(new SubmitterInfo(), Job("E12"));
            // After the delete left only the header, the E12 record brings the file back to two
            // lines.
            Until(() => Lines(log).Length == 2);
        }
        finally
        {
            BackToSeed(folder);
        }
    }

    [Fact]
    public void SubscribedClientsHearChangesAndNewData()
    {
        string folder = NewFolder();
        var listener = new Listener();
        var leaver = new Listener();
        try
        {
            Restart(true, folder);
            var service = AccountServiceConnector.Connect();
            service.Subscribe(listener);
            service.Subscribe(leaver);
            var session = Session();
            session.SetAccountId("J13");
            session.SetAccountingBehavior(AccountingBehavior.OPTIONAL);
            session.SetVerificationLevel(true);
            Assert.Equal("J13", session.GetAccountId());
            session.LogAccountJobData(new SubmitterInfo(), Job("J13"));
            // Four notifications are expected in the order of the calls: id, behaviour,
            // verification level, then the logged job's data.
            Until(() => listener.Heard.Count == 4);
            Assert.Equal(new[] { "id J13", "behavior OPTIONAL", "level True", "data J13" }, listener.Heard);

            service.Unsubscribe(leaver);
            session.SetAccountId("J13b");
            Until(() => listener.Heard.Count == 5);
            // The leaver, unsubscribed before J13b was set, keeps its first four notifications and
            // hears nothing more.
            Assert.Equal(4, leaver.Heard.Count);
            service.Unsubscribe(listener);
        }
        finally
        {
            BackToSeed(folder);
        }
    }

    [Fact]
    public void SettingsServerReadsAndWritesItsKeys()
    {
        try
        {
            var values = SettingsServer().GetSetting(new List<string> { Identification, NewFile, Rem + "ATTR_ACCOUNTING_HEADER_FORMAT" });
            // Values come back in the order of the keys asked. Identification reads "0" while the
            // seed's behaviour is DISABLED.
            Assert.Equal(new[] { "0", "REMOTEACCOUNT_NEWFILE_DAILY", "CLASSIC" }, values.Select(item => item.Value));

            Set(Identification, "1");
            Set(NewFile, "REMOTEACCOUNT_NEWFILE_MONTHLY");
            Set(Rem + "ATTR_DEFAULT_ACCOUNT_ID", "J14");
            // The new-file value is polled until it shows. Then the identification write is
            // expected to have stored OPTIONAL, and the default account id to be the session's
            // account id.
            Until(() => Get(NewFile) == "REMOTEACCOUNT_NEWFILE_MONTHLY");
            Assert.Equal("REM_ACC_BEHAVIOUR_OPTIONAL", Get(Rem + "ATTR_ACCOUNTING_BEHAVIOUR"));
            Assert.Equal("J14", Session().GetAccountId());
        }
        finally
        {
            BackToSeed();
        }
    }

    #endregion

    #region Account ids

    [Fact]
    public void CheckAccountIdFollowsBehaviourVerificationAndTheList()
    {
        var session = Session();
        string folder = NewFolder();
        try
        {
            Assert.Equal(Result.OK, session.SetAccountidFile(IdFile(Header + "4313;A1;Alice;\n4313;99997;Other;\n")));

            // Unlicensed the stored behaviour counts as DISABLED: without verification all pass.
            session.SetAccountingBehavior(AccountingBehavior.MANDATORY);
            Assert.True(session.CheckAccountId(""));

            Restart(true, folder);
            session = Session();
            // Licensed, without verification: DISABLED accepts any id, even "". OPTIONAL and
            // MANDATORY reject only the empty id.
            session.SetAccountingBehavior(AccountingBehavior.DISABLED);
            Assert.True(session.CheckAccountId(""));
            Assert.True(session.CheckAccountId("unknown"));

            session.SetAccountingBehavior(AccountingBehavior.OPTIONAL);
            Assert.False(session.CheckAccountId(""));
            Assert.True(session.CheckAccountId("unknown"));
            session.SetAccountingBehavior(AccountingBehavior.MANDATORY);
            Assert.False(session.CheckAccountId(""));
            Assert.True(session.CheckAccountId("unknown"));

            // With verification on, only listed ids pass, compared with case (a1 fails). This
            // holds even under DISABLED, where "unknown" now fails too.
            session.SetVerificationLevel(true);
            Assert.True(session.CheckAccountId("A1"));
            Assert.False(session.CheckAccountId("a1"));
            Assert.False(session.CheckAccountId(""));
            session.SetAccountingBehavior(AccountingBehavior.DISABLED);
            Assert.False(session.CheckAccountId("unknown"));
            Assert.True(session.CheckAccountId("A1"));
        }
        finally
        {
            BackToSeed(folder);
        }
    }

    [Fact]
    public void AccountId99997IsAlwaysKnownAndNamedAfterItself()
    {
        var session = Session();
        try
        {
            session.SetVerificationLevel(true);
            Assert.Equal(Result.OK, session.SetAccountidFile(IdFile(Header + "4313;A1;Alice;\n")));
            // 99997 passes verification without being listed, and its name is the id itself. Even
            // a file naming it "Other" does not change that name.
            Assert.True(session.CheckAccountId("99997"));
            Assert.Equal("99997", session.GetAccountName("99997"));

            Assert.Equal(Result.OK, session.SetAccountidFile(IdFile(Header + "4313;99997;Other;\n")));
            Assert.Equal("99997", session.GetAccountName("99997"));
        }
        finally
        {
            BackToSeed();
        }
    }

    [Fact]
    public void AccountIdFileWithASyntaxErrorIsRejectedAndTheListKept()
    {
        var session = Session();
        Assert.Equal(Result.OK, session.SetAccountidFile(IdFile(Header + "4313;KEEP;Kept;\n")));
        // 40 characters is the longest id or name accepted; appending "y" makes 41, one too many.
        string longest = new string('x', 40);
        // One record more than the 2000 that AccountIdFileAcceptsItsLimits loads.
        string records2001 = string.Concat(Enumerable.Range(1, 2001).Select(i => $"4313;{i};n;\n"));
        // Files expected to be rejected. A file needs a 4312 header whose columns are accountid,
        // accountname and comment, optionally after one 0000 line, and uses the first line's
        // separator throughout. Records must be of type 4313, with a non-empty unique id and a
        // name of up to 40 characters, a comment of up to 255, and no more than 2000 records.
        var bad = new Dictionary<string, string>
        {
            { "empty file", "" },
            { "header without comment column", "4312;accountid;accountname\n4313;A;B;\n" },
            { "header of another record type", "4313;accountid;accountname;comment\n" },
            { "header with another separator than the first line", "0000,x\n4312;accountid;accountname;comment\n" },
            { "second comment line", "0000 a\n0000 b\n" + Header },
            { "record type", Header + "4314;A;B;c\n" },
            { "comment line after the header", Header + "0000;A;B;c\n" },
            { "empty id", Header + "4313;;B;c\n" },
            { "id too long", Header + $"4313;{longest}y;B;c\n" },
            { "duplicate id", Header + "4313;A;B;\n4313;A;C;\n" },
            { "no name", Header + "4313;A\n" },
            { "name too long", Header + $"4313;A;{longest}y;\n" },
            { "comment too long", Header + $"4313;A;B;{new string('c', 256)}\n" },
            { "2001 records", Header + records2001 },
        };
        foreach (var file in bad)
        {
            // The dictionary key is the assertion message, so a failing case names itself.
            Assert.True(Result.BAD_SYNTAX_IN_FILE == session.SetAccountidFile(IdFile(file.Value)), file.Key);
        }
        // After every rejection the list loaded from the KEEP file is still in place.
        Assert.Equal("Kept", session.GetAccountName("KEEP"));
        Assert.Equal(Result.FILENAME_UNAVAILABLE, session.SetAccountidFile(Path.Combine(NewFolder(), "none.csv")));
        string locked = IdFile(Header + "4313;L;Locked;\n");
        // FileShare.None keeps the file open for this test alone, so the service cannot read it.
        // The result expected is FILENAME_UNAVAILABLE, the same as for a missing file. The lock is
        // released when the using block ends, after Until.
        using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Result unreadable = Result.OK;
            new Thread(() => unreadable = session.SetAccountidFile(locked)) { IsBackground = true }.Start();
            Until(() => unreadable == Result.FILENAME_UNAVAILABLE);
        }
        Assert.Equal("Kept", session.GetAccountName("KEEP"));
    }

    [Fact]
    public void AccountIdFileAcceptsItsLimits()
    {
        var session = Session();
        string longest = new string('x', 40);
        // 1999 records plus the line of longest values make exactly 2000. That last line has a
        // 40-character id and name and a 255-character comment.
        string records2000 = string.Concat(Enumerable.Range(1, 1999).Select(i => $"4313;{i};n{i};\n"));
        Assert.Equal(Result.OK, session.SetAccountidFile(IdFile(Header + records2000 + $"4313;{longest};{longest};{new string('c', 255)}\n")));
        Assert.Equal(longest, session.GetAccountName(longest));
        Assert.Equal("n1999", session.GetAccountName("1999"));

        // A tab-separated file with a leading 0000 line is accepted, and so is a record without a
        // comment column. It replaces the 2000-record list, so id 1 has no name any more.
        Assert.Equal(Result.OK, session.SetAccountidFile(IdFile("0000\tcomment\n4312\taccountid\taccountname\tcomment\n4313\tT1\tTab\n")));
        Assert.Equal("Tab", session.GetAccountName("T1"));
        Assert.Equal("", session.GetAccountName("1"));
    }

    #endregion

    #region Accounting records

    [Fact]
    public void HeaderFormatsGiveTheirColumnsInOrder()
    {
        var classic = "documentid jobid jobtype startdate starttime activetime idletime readydate readytime result username jobname costcentre custom accountid jobaddressee nofscana4 nofscana3 nofsinglestaples nofdoublestaples noffinishedsets outputdestination nofprinteda4bw nofprinteda4c nofprinteda3bw nofprinteda3c tonerblack tonercolor".Split(' ').ToList();
        // CLASSIC has 28 fixed columns, then the 11 media columns repeated for slots 1 to 16 with
        // the slot number appended (176 columns), then 8 more: 212 in all. CLASSIC_PLUS appends 14
        // columns, making 226. EXTENDED has its own 27 columns.
        for (int slot = 1; slot <= 16; slot++)
        {
            classic.AddRange("nofsimplex nofduplex mediaformat mediatype mediaweight mediacolor medianame cyclelength isinsert istab punchcount".Split(' ').Select(name => name + slot));
        }
        classic.AddRange("nofpunches nofcreases noffolds nofbooklets nofbinds operatorname nofprintedXLbw nofprintedXLc".Split(' '));
        var plus = classic.Concat("surfaceareablack surfaceareacolor pagelengthblack pagelengthcolor inkblack inkcolorcyan inkcolormagenta inkcoloryellow inkcolorblack colorgrip nofprinteda4micr nofprinteda3micr nofprintedXLmicr inkmicr".Split(' '));
        var extended = "documentid jobid jobtype jobname printmode startdate starttime activetime idletime readydate readytime accountid noffinishedsets result receptiondate receptiontime operatornote copiesrequested mediatypeid mediatype mediawidth medialengthused printedarea inkcolorcyan inkcolormagenta inkcoloryellow inkcolorblack".Split(' ');

        // The expected header line is 4302, then the columns joined by the seed's ";" separator,
        // ending in "\r\n".
        Assert.Equal("4302;" + string.Join(";", classic) + "\r\n", HeaderLine("CLASSIC"));
        Assert.Equal("4302;" + string.Join(";", plus) + "\r\n", HeaderLine("CLASSIC_PLUS"));
        Assert.Equal("4302;" + string.Join(";", extended) + "\r\n", HeaderLine("EXTENDED"));
        // A CLASSIC record has exactly one field per header column, 212 in all.
        Assert.Equal(classic.Count, Fields("CLASSIC", Job("R1")).Count);
    }

    [Fact]
    public void HiddenJobAndUserNamesAreWrittenAsStars()
    {
        try
        {
            Set(Rem + "ATTR_JOBNAME_HIDING_ENABLED", "REM_BOOL_ENUM_TRUE");
            // Job-name hiding stars only the job name, in every format. User-name hiding, set
            // next, stars only the user name.
            Assert.Equal("***", Fields("CLASSIC", Job("R2"))["jobname"]);
            Assert.Equal("alice", Fields("CLASSIC", Job("R2"))["username"]);
            Assert.Equal("***", Fields("EXTENDED", Job("R2"))["jobname"]);

            Set(Rem + "ATTR_JOBNAME_HIDING_ENABLED", "REM_BOOL_ENUM_FALSE");
            Set(Rem + "ATTR_USERNAME_HIDING_ENABLED", "REM_BOOL_ENUM_TRUE");
            Assert.Equal("report", Fields("CLASSIC", Job("R2"))["jobname"]);
            Assert.Equal("***", Fields("CLASSIC_PLUS", Job("R2"))["username"]);
        }
        finally
        {
            BackToSeed();
        }
    }

    [Fact]
    public void ValuesAreEscapedAndDatesAndTimesFormatted()
    {
        var job = Job("R3");
        job.JobName = "a;b";
        job.CostCentre = "say \"hi\"";
        job.Custom = "one\r\ntwo";
        job.AccountId = new string('a', 45);
        job.DocumentId = "d;1";
        job.OutputDestination = new string('o', 37) + "\"x";
        job.JobType = JobTypes.BROCHURE;
        job.StartTime = new DeviceTime { Year = 2023, Month = 7, Day = 4, Hours = 9, Minutes = 5, Seconds = 3 };
        job.ReadyTime = new DeviceTime { Year = 2023, Month = 12, Day = 31 };
        job.ReceptionTime = new DeviceTime();
        job.ActiveTimeSeconds = 90061;
        job.SurfaceAreaBlack = 1234;

        var classic = Fields("CLASSIC_PLUS", job);
        // A value holding the separator, a quote or a line break is wrapped in quotes, with inner
        // quotes doubled: say "hi" becomes "say ""hi""".
        Assert.Equal("\"a;b\"", classic["jobname"]);
        Assert.Equal("\"say \"\"hi\"\"\"", classic["costcentre"]);
        Assert.Equal("\"one\r\ntwo\"", classic["custom"]);
        // The 45-character account id comes out cut to 40 characters.
        Assert.Equal(new string('a', 40), classic["accountid"]);
        // "d;1" stays unquoted as a CLASSIC_PLUS document id, but is quoted in EXTENDED.
        Assert.Equal("d;1", classic["documentid"]);
        // The 39-character value with an embedded quote comes out as the 37 o's wrapped in quotes;
        // the quote and x after them are gone.
        Assert.Equal("\"" + new string('o', 37) + "\"", classic["outputdestination"]);
        // The BROCHURE job type is written as AP and the PROCESSED result as Done.
        Assert.Equal("AP", classic["jobtype"]);
        Assert.Equal("Done", classic["result"]);
        // Dates are written yyyy-MM-dd and times HH:mm:ss. ReadyTime has a date but no time parts,
        // so its time is empty. An all-default DeviceTime gives both fields empty.
        Assert.Equal(new[] { "2023-07-04", "09:05:03", "2023-12-31", "" }, new[] { classic["startdate"], classic["starttime"], classic["readydate"], classic["readytime"] });
        // 90061 seconds is 25 h 1 min 1 s, written as 25:01:01; hours are not wrapped at 24. The
        // unset idle time is empty.
        Assert.Equal("25:01:01", classic["activetime"]);
        Assert.Equal("", classic["idletime"]);
        // 1234 is written as 12.34, that is, divided by 100 with two decimals. The unset surface
        // area is empty.
        Assert.Equal("12.34", classic["surfaceareablack"]);
        Assert.Equal("", classic["surfaceareacolor"]);

        var extended = Fields("EXTENDED", job);
        Assert.Equal("\"d;1\"", extended["documentid"]);
        Assert.Equal(new[] { "", "" }, new[] { extended["receptiondate"], extended["receptiontime"] });
    }

    [Fact]
    public void MediaFillSixteenClassicSlotsAndTheFirstExtendedOne()
    {
        var job = Job("R4");
        job.Media.Add(new Media { NofSimplex = 3, Format = "A4", Type = "plain", Width = 210, Height = 297, IsInsert = true, IsTab = false });
        job.Media.Add(new Media { NofDuplex = 2, Format = "A3" });
        var classic = Fields("CLASSIC", job);
        // Slot 1 comes from the first medium, with booleans written y or n. IsTab set to false
        // gives "n", while the second medium's IsInsert, never set, gives "". Zero counts are
        // empty too.
        Assert.Equal(new[] { "3", "A4", "y", "n" }, new[] { classic["nofsimplex1"], classic["mediaformat1"], classic["isinsert1"], classic["istab1"] });
        Assert.Equal(new[] { "", "2", "A3", "" }, new[] { classic["nofsimplex2"], classic["nofduplex2"], classic["mediaformat2"], classic["isinsert2"] });
        Assert.Equal("", classic["mediaformat3"]);

        var extended = Fields("EXTENDED", job);
        // EXTENDED takes only the first medium, writing its height as medialengthused. A job
        // without media leaves these fields empty.
        Assert.Equal(new[] { "plain", "210", "297" }, new[] { extended["mediatype"], extended["mediawidth"], extended["medialengthused"] });
        Assert.Equal("", Fields("EXTENDED", Job("R4"))["mediatype"]);

        // Adds m3 to m17, making 17 media. Slot 16 holds m16, and the 17th medium appears nowhere.
        for (int i = 3; i <= 17; i++)
        {
            job.Media.Add(new Media { Name = "m" + i });
        }
        classic = Fields("CLASSIC", job);
        Assert.Equal("m16", classic["medianame16"]);
        Assert.DoesNotContain("m17", classic.Values);
    }

    #endregion

    #region Accounting log files

    [Fact]
    public void PeriodFileNamesFollowTheNewFileSetting()
    {
        string folder = NewFolder();
        var today = System.DateTime.Today;
        // (DayOfWeek + 6) % 7 counts the days since Monday (Sunday gives 6), so the result is the
        // Thursday of this Monday-based week. Its year and (DayOfYear - 1) / 7 + 1 give the week
        // number: a Thursday on Jan 8 is day 8, so week 2.
        var thursday = today.AddDays(3 - ((int)today.DayOfWeek + 6) % 7);
        string daily = Serial() + today.ToString("yyyyMMdd");
        string weekly = Serial() + thursday.ToString("yyyy") + "W" + ((thursday.DayOfYear - 1) / 7 + 1).ToString("D2");
        string monthly = Serial() + today.ToString("yyyy") + "M" + today.ToString("MM");
        try
        {
            Restart(true, folder);
            Session().LogAccountJobData(new SubmitterInfo(), Job("P1"));
            // The first record opens today's .ACL file with a header line and one record.
            Until(() => FileNames(folder).SequenceEqual(new[] { daily + ".ACL" }) && Lines(Path.Combine(folder, daily + ".ACL")).Length == 2);

            Set(NewFile, "REMOTEACCOUNT_NEWFILE_WEEKLY");
            // Changing the setting closes the daily file as .CSV and opens the weekly .ACL without
            // a new record. Ordinal order puts digits before M and M before W, which fixes the
            // expected list order.
            Until(() => FileNames(folder).SequenceEqual(new[] { daily + ".CSV", weekly + ".ACL" }));
            Set(NewFile, "REMOTEACCOUNT_NEWFILE_MONTHLY");
            Until(() => FileNames(folder).SequenceEqual(new[] { daily + ".CSV", monthly + ".ACL", weekly + ".CSV" }));

            // Back in the same day, its closed file is opened again.
            Set(NewFile, "REMOTEACCOUNT_NEWFILE_DAILY");
            Until(() => FileNames(folder).SequenceEqual(new[] { daily + ".ACL", monthly + ".CSV", weekly + ".CSV" }));
            // The reopened daily file still holds its header and its one record.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, daily + ".ACL")).Length);
        }
        finally
        {
            BackToSeed(folder);
        }
    }

    [Fact]
    public void StartClosesAclFilesOfEarlierPeriodsAndContinuesTheCurrentOne()
    {
        string folder = NewFolder();
        string current = Path.Combine(folder, Serial() + System.DateTime.Today.ToString("yyyyMMdd") + ".ACL");
        File.WriteAllText(Path.Combine(folder, Serial() + "20200101.ACL"), "4302;documentid\r\n");
        File.WriteAllText(Path.Combine(folder, Serial() + "20200102.ACL"), "4302;documentid\r\n");
        File.WriteAllText(Path.Combine(folder, Serial() + "20200102.CSV"), "4302;documentid\r\n4303;kept\r\n");
        File.WriteAllText(current, "4302,documentid\r\n4303,before\r\n");
        try
        {
            Restart(true, folder);
            // Substring(9) drops the nine-digit serial. Both earlier .ACL files end up as .CSV,
            // and today's .ACL stays active.
            Assert.Equal(new[] { "20200101.CSV", "20200102.CSV", System.DateTime.Today.ToString("yyyyMMdd") + ".ACL" }, FileNames(folder).Select(name => name.Substring(9)));
            // A .CSV already existing for 20200102 is kept with its two lines, and only one file
            // of that period remains.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, Serial() + "20200102.CSV")).Length);

            Session().LogAccountJobData(new SubmitterInfo(), Job("C1"));
            Until(() => Lines(current).Length == 3);
            // The appended record uses ",", the separator of the existing file's header, although
            // the seed's separator is ";".
            Assert.StartsWith("4303,doc,C1,", File.ReadAllLines(current)[2]);
        }
        finally
        {
            BackToSeed(folder);
        }
    }

    [Fact]
    public void OldestFilesGoWhenMoreThanOneHundredWouldStay()
    {
        // The seed's own folder, so that a restart there keeps the current period's file.
        string folder = SeedSettings[Rem + "ATTR_ACCOUNTING_LOG_DIRECTORY"];
        // 99 daily periods from 2020-01-02 to 2020-04-09, plus 2019W52, 2019M12 and 2020M01: 102
        // closed files.
        var earlier = Enumerable.Range(0, 99).Select(day => new System.DateTime(2020, 1, 2).AddDays(day).ToString("yyyyMMdd")).ToList();
        earlier.AddRange(new[] { "2019W52", "2019M12", "2020M01" });
        earlier.ForEach(period => File.WriteAllText(Path.Combine(folder, Serial() + period + ".CSV"), "4302;documentid\r\n"));
        try
        {
            // 102 earlier files and the new active one: the three oldest periods go.
            Restart(true, folder);
            Assert.Equal(100, FileNames(folder).Count);
            // The two 2019 files and 20200102 are gone, leaving 99 closed files and the active
            // one. 2020M01 stays.
            Assert.Equal(new[] { "20200103", "20200104" }, FileNames(folder).Take(2).Select(name => name.Substring(9, 8)));
            Assert.Contains(Serial() + "2020M01.CSV", FileNames(folder));

            // Closing the active file makes 100 earlier files: the oldest goes.
            Set(NewFile, "REMOTEACCOUNT_NEWFILE_WEEKLY");
            // Switching to weekly closes today's daily file as .CSV. That makes 100 closed files,
            // so 20200103 goes.
            Until(() => !FileNames(folder).Contains(Serial() + "20200103.CSV"));
            Assert.Equal(100, FileNames(folder).Count);

            // A restart with 99 earlier files beside the active one deletes none.
            Restart(true, folder);
            // Now 99 closed files and the weekly .ACL make 100, so the restart deletes nothing.
            Assert.Equal(100, FileNames(folder).Count);
        }
        finally
        {
            BackToSeed(folder);
            // BackToSeed deletes this folder, the seed's log directory, so it is created again for
            // the tests that follow.
            Directory.CreateDirectory(folder);
        }
    }

    #endregion

    #region Settings server and subscriptions

    [Fact]
    public void SettingsServerRoutesKeysByPrefixAndConverts()
    {
        string folder = NewFolder();
        try
        {
            var values = SettingsServer().GetSetting(new List<string> { "other:/x", Rem + "ATTR_ACCOUNTING_VERIFICATION_LEVEL", NewFile, "x" });
            // Keys starting with neither prefix are left out of the result. The other keys keep
            // the order they were asked in.
            Assert.Equal(new[] { Rem + "ATTR_ACCOUNTING_VERIFICATION_LEVEL", NewFile }, values.Select(item => item.Key));
            Assert.Equal("REM_BOOL_ENUM_FALSE", values[0].Value);

            // The key with neither prefix is skipped; the verification level is written.
            SettingsServer().SetSetting(new List<SettingItem>
            {
                new SettingItem { Key = "other:/x", Value = "1" },
                new SettingItem { Key = Rem + "ATTR_ACCOUNTING_VERIFICATION_LEVEL", Value = "REM_BOOL_ENUM_TRUE" },
            });
            Assert.True(Session().GetVerificationLevel());

            // Only "1" enables identification, which stores OPTIONAL; anything else DISABLED.
            Set(Identification, "1");
            Until(() => Get(Rem + "ATTR_ACCOUNTING_BEHAVIOUR") == "REM_ACC_BEHAVIOUR_OPTIONAL");
            Set(Identification, "true");
            Until(() => Get(Rem + "ATTR_ACCOUNTING_BEHAVIOUR") == "REM_ACC_BEHAVIOUR_DISABLED");
            Set(Identification, "1");
            // Still unlicensed from the previous BackToSeed, identification reads "0" even though
            // OPTIONAL is stored.
            Assert.Equal("0", Get(Identification));

            Restart(true, folder);
            // Licensed, identification reads "1" for the stored OPTIONAL, and also for MANDATORY.
            // Writing "0" stores DISABLED.
            Assert.Equal("1", Get(Identification));
            Session().SetAccountingBehavior(AccountingBehavior.MANDATORY);
            Assert.Equal("1", Get(Identification));
            Set(Identification, "0");
            Assert.Equal("0", Get(Identification));
            Assert.Equal(AccountingBehavior.DISABLED, Session().GetAccountingBehavior());

            Set(NewFile, "REMOTEACCOUNT_NEWFILE_WEEKLY");
            // The new-file key writes through to ATTR_ACCOUNTING_NEW_FILE, which shows after
            // polling.
            Until(() => Get(Rem + "ATTR_ACCOUNTING_NEW_FILE") == "REMOTEACCOUNT_NEWFILE_WEEKLY");
        }
        finally
        {
            BackToSeed(folder);
        }
    }

    [Fact]
    public void ClientSubscribedAtStartHearsTheInitialValues()
    {
        var session = Session();
        session.SetVerificationLevel(true);
        session.SetAccountId("START");
        Assert.Equal("START", session.GetAccountId());
        var listener = new Listener();
        var aaService = AAServiceConnector.Connect();
        var cos = CosConnector.Connect();
        var systemConfig = SystemConfigConnector.Connect();
        // The shared host is stopped so that a host of only the accounting module and the
        // subscribing module can start. The three connectors' servers are saved before and
        // registered again in finally, before the shared host starts again.
        Assert.True(mFixture.Host.Stop());
        try
        {
            var host = new ModuleHost(new AccountingModule(), new SubscribingModule(listener));
            Assert.True(host.Start());
            Until(() => listener.Heard.Count == 3);
            // A client that subscribes while its module connects hears the values stored before
            // the stop, in this order. The behaviour is DISABLED because the host runs unlicensed.
            Assert.Equal(new[] { "level True", "behavior DISABLED", "id START" }, listener.Heard);
            Assert.True(host.Stop());
        }
        finally
        {
            AAServiceConnector.RegisterServer(aaService);
            CosConnector.RegisterServer(cos);
            SystemConfigConnector.RegisterServer(systemConfig);
            Assert.True(mFixture.Host.Start());
            BackToSeed();
        }
    }

    #endregion

    #region Helpers

    private static IServerSession Session()
    {
        // Each call registers a new client session.
        return AccountServiceConnector.Connect().RegisterClient("AccountingTests");
    }

    private static ISettings SettingsServer()
    {
        return AccountServiceConnector.Connect().GetSettingsServer("AccountingTests");
    }

    private static string Get(string key)
    {
        // Index 0 throws when the key has neither prefix, since the settings server leaves such
        // keys out.
        return SettingsServer().GetSetting(new List<string> { key })[0].Value;
    }

    private static void Set(string key, string value)
    {
        SettingsServer().SetSetting(new List<SettingItem> { new SettingItem { Key = key, Value = value } });
    }

    /// <summary>
    /// Starts the modules again with the licence given and the accounting log in the folder given.
    /// </summary>
    private void Restart(bool licensed, string logFolder)
    {
        ((SystemConfig)SystemConfigConnector.Connect()).SetAccountingLicensed(licensed);
        // The licence flag and the log directory are set before the stop and start, so the started
        // modules read them. SetAccountingLicensed is reached through a cast to SystemConfig.
        Set(Rem + "ATTR_ACCOUNTING_LOG_DIRECTORY", logFolder);
        Assert.True(mFixture.Host.Stop());
        Assert.True(mFixture.Host.Start());
    }

    /// <summary>
    /// Puts the accounting settings back to the seed's and starts unlicensed again.
    /// </summary>
    private void BackToSeed(string folder = null)
    {
        // The settings are written first, then the modules restart unlicensed in the seed's
        // folder. Only after that is the test's folder deleted, once the log no longer points
        // there.
        foreach (var setting in SeedSettings)
        {
            Set(setting.Key, setting.Value);
        }
        Restart(false, SeedSettings[Rem + "ATTR_ACCOUNTING_LOG_DIRECTORY"]);
        if (folder != null)
        {
            Directory.Delete(folder, true);
        }
    }

    private static string Serial()
    {
        // The serial in digits is padded to nine digits: 12345 gives "000012345". Callers'
        // Substring(9) relies on that width.
        return ((SystemConfig)SystemConfigConnector.Connect()).GetSerialnumberInDigits().ToString("D9");
    }

    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "accounting-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string IdFile(string content)
    {
        string path = Path.Combine(NewFolder(), "ids.csv");
        File.WriteAllText(path, content);
        return path;
    }

    private static List<string> FileNames(string folder)
    {
        // Ordinal order compares character codes, so it does not depend on culture: digits come
        // before M and M before W.
        return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The lines of a log file, read so that the worker's append to it while polling still opens.
    /// </summary>
    private static string[] Lines(string path)
    {
        // FileShare.ReadWrite lets this open while the service still has the file open for
        // writing. Empty entries are dropped, so the final "\r\n" adds no line.
        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            return reader.ReadToEnd().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private static AccountingStruct Job(string jobId)
    {
        // Fixed PRINT job with a PROCESSED result, named report and owned by alice. The hiding and
        // field tests compare against these values.
        return new AccountingStruct { DocumentId = "doc", JobId = jobId, JobType = JobTypes.PRINT, JobName = "report", UserName = "alice", Result = ResultTypes.PROCESSED };
    }

    /// <summary>
    /// The header line written for the given header format.
    /// </summary>
    private static string HeaderLine(string format)
    {
        string separator;
        // The separator output is not used.
        return WithFormat(format, settings => new AccountingHeader(settings).GetAccountingHeader("4302", out separator));
    }

    /// <summary>
    /// The record fields, by header name, of the job under the given header format.
    /// </summary>
    private static Dictionary<string, string> Fields(string format, AccountingStruct job)
    {
        return WithFormat(format, settings => new AccountingRecord(settings, job, ";").AccFields.ToDictionary(field => field.headerName, field => field.fieldValue));
    }

    private static T WithFormat<T>(string format, Func<AccountingPersistClient, T> build)
    {
        // The format is written to the registry before a new AccountingPersistClient is made, so
        // the builder sees it. The finally block disconnects the client and sets CLASSIC again,
        // even when build throws.
        Set(Rem + "ATTR_ACCOUNTING_HEADER_FORMAT", format);
        var settings = new AccountingPersistClient(null);
        try
        {
            return build(settings);
        }
        finally
        {
            settings.OnDisconnect();
            Set(Rem + "ATTR_ACCOUNTING_HEADER_FORMAT", "CLASSIC");
        }
    }

    private static void Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 20 ms for up to 10 seconds. The final check lets a condition met at the last
        // moment pass, and turns a timeout into a failed assertion.
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    private sealed class Listener : IClientSession
    {
        /// <summary>
        /// A concurrent queue, so callbacks from other threads can add to it while Until reads
        /// Count.
        /// </summary>
        public readonly ConcurrentQueue<string> Heard = new ConcurrentQueue<string>();

        public void AccountIdChanged(string accountId) { Heard.Enqueue("id " + accountId); }
        public void AccountingBehaviorChanged(AccountingBehavior behavior) { Heard.Enqueue("behavior " + behavior); }
        public void VerificationLevelChanged(bool level) { Heard.Enqueue("level " + level); }
        public void NewAccountingDataAdded(SubmitterInfo submitterInfo, AccountingStruct accountingData) { Heard.Enqueue("data " + accountingData.JobId); }
    }

    /// <summary>
    /// A module of the controller that subscribes to the accounting service while connecting.
    /// </summary>
    private sealed class SubscribingModule : Module
    {
        private readonly IClientSession mClient;

        public SubscribingModule(IClientSession client)
        {
            mClient = client;
        }

        protected override void Connect()
        {
            // Subscribes before ConfirmConnect, while the host is still connecting modules.
            AccountServiceConnector.Connect().Subscribe(mClient);
            ConfirmConnect();
        }
    }

    #endregion
}
