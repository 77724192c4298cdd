/*
 * Exercises the audit service that the shared host fixture runs: logging through a client session,
 * XML export, clearing, live syslog export over UDP and TCP, firewall rules, reading Windows
 * events, and the on-disk circular queue. Tests that need a service restart or their own queue
 * stop the shared host and always start it again in a finally block, so that the next test finds a
 * running service. Service-level checks export the log to a temporary file, or read the stored log
 * text directly, and compare joined attribute strings. Live-export tests first switch export on
 * and wait for the firewall rule and a new connection entry. They finish by switching it off
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Ixvera.Ctlrsvc.Aa2.src;
using Ixvera.Ctlrsvc.Audit;
using Ixvera.IFace.Auditi;
using PersistentCircular;
using Xunit;
using Cos = Ixvera.IFace.Cosi.Cos;
using CosConnector = Ixvera.IFace.Cosi.CosConnector;
using FirewallRule = Ixvera.IFace.Cosi.FirewallRule;
using SettingItem = Ixvera.IFace.Persisti.SettingItem;

/// <summary>
/// A session and the settings server of the audit service the host started, and the rules they
/// rest on. Each test leaves the host started, live export off and the event channels
/// empty.
/// </summary>
[Collection("Host")]
public class AuditTests
{
    /// <summary>
    /// Channel and provider under which the firewall-setting test records are written, so that the
    /// service's Windows event source picks them up.
    /// </summary>
    private const string FirewallChannel = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall";
    private const string FirewallProvider = "Microsoft-Windows-Windows Firewall With Advanced Security";

    /// <summary>
    /// Gives access to the host, which tests stop and restart to check that state survives a
    /// restart.
    /// </summary>
    private readonly HostFixture mFixture;
    /// <summary>
    /// Folder of the most recent queue built by Queue, which OnFile reads; each call replaces it
    /// with a fresh GUID-named temp folder.
    /// </summary>
    private string mFolder;

    public AuditTests(HostFixture fixture)
    {
        mFixture = fixture;
    }

    /// <summary>
    /// Each access connects anew and registers a fresh client, so a session obtained before a host
    /// restart is never reused after it.
    /// </summary>
    private static IServerSession Session => AuditServiceConnector.Connect().RegisterClient("AuditTests");
    private static ISettings Settings => AuditServiceConnector.Connect().GetSettingsServer("AuditTests");
    /// <summary>
    /// The firewall connector, used to check which syslog rule the service opened and its remote
    /// port.
    /// </summary>
    private static Cos Firewall => (Cos)CosConnector.Connect();

    [Fact]
    public void EveryLogCallGivesOneEntryWithWhatTheServerSets()
    {
        // The same session serves every call, so the entries come back in call order at the end of
        // the exported log.
        IServerSession s = Session;
        UserIdentification alice = User("alice", "localhost");
        var job = new Job { Id = "7", Name = "report", Owner = "bob" };
        s.LogLogin(alice, "", EventOutcome.Success);
        // The repeat of the identical login lands within the duplicate window, so only one Login
        // entry results from these two calls (see the expected names).
        s.LogLogin(alice, "", EventOutcome.Success);
        s.LogLogin(User("alice", "127.0.0.1"), "expires", EventOutcome.Failure);
        s.LogLogout(alice, EventOutcome.Success);
        s.LogPasswordChange(alice, EventOutcome.Success);
        s.LogEditUserPassword(alice, EventOutcome.Failure);
        s.LogSendUserPasswordResetEmail("bob@example.com", alice, EventOutcome.Success);
        s.LogActionTriggered(alice, EventOutcome.Success, "reboot");
        s.LogReinstallationConfirmed();
        s.LogIntegrityGuardTriggered();
        s.LogSystemSecureWipe(alice);
        s.LogSystemReinstalled(ReinstallReason.Downgrade);
        // One call with two changed items yields two ConfigurationChanged entries, one per item.
        s.LogConfigurationChanged(alice, new List<ChangedItem> { new ChangedItem { Item = "a", NewValue = "1" }, new ChangedItem { Item = "b", NewValue = "2" } });
        s.LogRawMessage("raw text", "12:00", EventSeverity.Critical);
        s.LogSystemStatusChanged("printer", "ready");
        s.LogJobStatusChanged(job, JobStatus.Printed);
        // Two jobs yield two JobAction entries; the second job has only an id, so its item value
        // is just that id.
        s.LogJobAction(alice, new List<Job> { job, new Job { Id = "8" } }, JobAction.Delete);
        // Every configuration-edit method shares one signature, so each is called with the same
        // arguments and must produce its own entry name.
        foreach (var edit in new Action<UserIdentification, string, ActionDetail, EventOutcome>[]
        {
            s.LogEditDomainConfiguration, s.LogEditUserConfiguration, s.LogEditOperatorPanelConfiguration, s.LogEditGroupConfiguration,
            s.LogEditWorkflowConfiguration, s.LogEditHotfolderConfiguration, s.LogEditRemoteManagerConfiguration, s.LogEditBackups,
            s.LogEditSystemUpdates, s.LogEditRemoteUpdates, s.LogEditWindowsUpdates, s.LogEditSecureDocboxConfiguration,
            s.LogEditCopyDestinationConfiguration, s.LogEditScanProfilesConfiguration, s.LogEditSmbConfiguration,
            s.LogEditFontConfiguration, s.LogEditTrustedCertificates, s.LogEditIpsecConfiguration, s.LogEditWebdavConfiguration,
        })
        {
            edit(alice, "name", ActionDetail.Edit, EventOutcome.Success);
        }

        // Thirty-eight names: three login calls give two entries, two calls give two entries each,
        // and the export appends LogRetrieved. Some stored names differ from the method names,
        // such as the trusted-certificates edit gaining a Configuration suffix.
        string expected = "Login Login Logout PasswordChange EditUserPassword SendUserPasswordResetEmail ActionTriggered "
            + "HansiplastConfirmed IntegrityGuardTriggered SystemSecureWipe HansiPlastReasonDowngrade ConfigurationChanged "
            + "ConfigurationChanged Raw SystemStatusChanged JobStatusChanged JobAction JobAction EditDomainConfiguration "
            + "EditUserConfiguration EditOperatorPanelConfiguration EditGroupConfiguration EditWorkflowConfiguration "
            + "EditHotfolderConfiguration EditRemoteManagerConfiguration EditBackups EditSystemUpdates EditRemoteUpdates "
            + "EditWindowsUpdates EditSecureDocboxConfiguration EditCopyDestinationConfiguration EditScanProfilesConfiguration "
            + "EditSmbConfiguration EditFontConfiguration EditTrustedCertificatesConfiguration EditIpsecConfiguration "
            + "EditWebdavConfiguration LogRetrieved";
        List<XElement> events = Export();
        // Earlier tests leave entries in the shared log, so only the trailing entries that belong
        // to this test are compared.
        events = events.Skip(events.Count - expected.Split(' ').Length).ToList();
        Assert.Equal(expected, string.Join(" ", events.Select(e => e.Name.LocalName)));
        Assert.Equal("alice localhost Success Medium", Describe(events[0], "username", "hostname", "result", "severity"));
        // A failed login is High severity and carries its message as a Warnings item; the loopback
        // host stays an address.
        Assert.Equal("127.0.0.1 Failure High Warnings expires", Describe(events[1], "hostaddress", "result", "severity", "item", "itemvalue"));
        Assert.Equal("High bob@example.com", Describe(events[5], "severity", "destinationuser"));
        Assert.Equal("a 1 b 2", Describe(events[11], "item", "itemvalue") + " " + Describe(events[12], "item", "itemvalue"));
        Assert.Equal("Critical raw text 12:00 ready printer", Describe(events[13], "severity", "item", "servertime") + " " + Describe(events[14], "item", "itemvalue"));
        // A job's item value is its name followed by its id in parentheses, and destinationuser is
        // the job owner.
        Assert.Equal("Delete report (7) bob 8", Describe(events[16], "item", "itemvalue", "destinationuser") + " " + Describe(events[17], "itemvalue"));
        // Index 36 is the last edit entry (EditWebdavConfiguration), just before LogRetrieved.
        Assert.Equal("alice Edit name Success", Describe(events[36], "username", "item", "itemvalue", "result"));
    }

    [Fact]
    public void ExportWritesTheDocumentWithMessagesAndLogsTheRetrieval()
    {
        Session.LogEditUserPassword(User("exporter"), EventOutcome.Success);
        string path = Path.GetTempFileName();
        Assert.Equal(FileResult.Success, Session.GetAuditlogFile(User("auditor"), path));

        XElement root = XDocument.Load(path).Root;
        // The metadata carries the host fixture's host name and serial number.
        Assert.Equal("controller 5012345", root.Element("metadata").Element("hostname").Value + " " + root.Element("metadata").Element("serialnumber").Value);
        List<XElement> events = Events(root);
        // The exported element has a human-readable message as its text, while the stored entry
        // below has empty text, so messages are added only on export.
        Assert.Equal("EditUserPassword User password changed.", events[events.Count - 2].Name + " " + events[events.Count - 2].Value);
        // The export itself is logged under the requesting user with High severity, and that entry
        // is included in the document it produces.
        Assert.Equal("LogRetrieved auditor High Audit log retrieved.", events.Last().Name + " " + Describe(events.Last(), "username", "severity") + " " + events.Last().Value);
        Assert.Equal("", Logged().Last(e => e.Name == "EditUserPassword").Value);

        // A path in a folder that doesn't exist makes the export fail, yet the retrieval attempt
        // is still logged for the requesting user.
        Assert.Equal(FileResult.Error, Session.GetAuditlogFile(User("auditor2"), path + ".missing/log.xml"));
        XElement last = Logged().Last();
        Assert.Equal("LogRetrieved auditor2", last.Name + " " + Describe(last, "username"));
    }

    [Fact]
    public void ClearEmptiesTheLogWhichThenStartsWithLogCleared()
    {
        Session.LogLogout(User("before"), EventOutcome.Success);
        Session.ClearAuditlog(User("admin", "localhost"));

        List<XElement> events = Export();
        // Nothing from before the clear survives; the clearing user's entry comes first, followed
        // by the retrieval of this export.
        Assert.Equal("LogCleared LogRetrieved", Names(events));
        Assert.Equal("admin localhost High", Describe(events[0], "username", "hostname", "severity"));
    }

    [Fact]
    public void PastTheMaximumTheOldestGoAndFullIsLoggedOnce()
    {
        IServerSession s = Session;
        s.ClearAuditlog(User("admin"));
        // Logs 10001 numbered entries plus one more after a clear, so the log fills up and starts
        // overwriting.
        for (int i = 0; i <= 10000; ++i)
        {
            s.LogRawMessage(i.ToString(), null, EventSeverity.Low);
        }
        s.LogRawMessage("last", null, EventSeverity.Low);

        // LogCleared, 0, 1 and 2 went, and 3 gives the marker its place.
        List<XElement> events = Export();
        // 10001 elements: the overwrite marker, entries 4 through 9999 (9996), Full, 10000, last
        // and LogRetrieved.
        Assert.Equal(10001, events.Count);
        // Full sits between 9999 and 10000, the point at which the log first reached its maximum.
        Assert.Equal("EventOverwritten 4 9999 Full 10000 last LogRetrieved", Names(new[] { 0, 1, 9996, 9997, 9998, 9999, 10000 }.Select(i => events[i])));
        Assert.Single(events, e => e.Name == "Full");
        // Clears again so that later tests don't export ten thousand entries.
        s.ClearAuditlog(User("admin"));
        Export();
    }

    [Fact]
    public void LiveExportSettingsAreReadStoredAndOpenTheMatchingRule()
    {
        // Binding port 0 and stopping again yields a port number that is very likely free, for the
        // service to target.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        // Values are strings with a property: prefix; Items builds the list from name/value pairs.
        Settings.SetSetting(Items("LiveExportHostName", "127.0.0.1", "LiveExportPort", port, "LiveExportProtocol", "SyslogTCP", "LiveExportEnabled", "True"));
        Assert.Equal("True 127.0.0.1 " + port + " SyslogTCP", ExportSettings());
        // TCP export opens the Syslog514 rule with the chosen remote port, while the UDP rule
        // stays off; rule changes are asynchronous, hence the wait.
        WaitFor(() => Firewall.IsRuleEnabled(FirewallRule.Syslog514) && Firewall.GetRemotePort(FirewallRule.Syslog514).ToString() == port);
        Assert.False(Firewall.IsRuleEnabled(FirewallRule.Syslog));

        // Stored: the restarted service reads them back.
        Assert.True(mFixture.Host.Stop());
        Assert.True(mFixture.Host.Start());
        Assert.Equal("True 127.0.0.1 " + port + " SyslogTCP", ExportSettings());
        Assert.True(Firewall.IsRuleEnabled(FirewallRule.Syslog514));

        ExportOff();
        Assert.StartsWith("False ", ExportSettings());
    }

    [Fact]
    public void LiveExportSendsCefLinesInOrderOverUdpAndTcp()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        try
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Bounds each UDP receive in Receive to ten seconds, so a missing datagram fails
                // the test instead of hanging.
                udp.Client.ReceiveTimeout = 10000;
                Session.ClearAuditlog(User("admin"));
                // Exporting after the clear empties the log, so the export below starts from only
                // the new entries.
                Export();
                ExportTo("127.0.0.1", ((IPEndPoint)udp.Client.LocalEndPoint).Port, "SyslogUDP");
                Session.LogLogin(User("udp", "localhost"), "", EventOutcome.Success);
                Session.LogRawMessage("udp done", null, EventSeverity.Critical);
                IPEndPoint from = null;
                List<string> lines = Receive(() => Encoding.UTF8.GetString(udp.Receive(ref from)), "udp done");
                // PRI 52 is the printer facility (6 × 8) plus warning level 4 for a Medium entry;
                // CEF severity 3 matches Medium, and rt is a millisecond timestamp.
                Assert.Matches(@"^<52>\w{3} [ \d]\d \d\d:\d\d:\d\d " + Regex.Escape(Dns.GetHostName())
                    + @" CEF:0\|Ixvera\|PRISMAsync\|1\.0\|hcd:Login\|User logged in\.\|3\| suser=udp shost=localhost outcome=Success rt=\d+$", lines[lines.Count - 2]);
                // PRI 50 and CEF severity 7 come from Critical; a raw entry has an empty name
                // field and the system user.
                Assert.Matches(@"^<50>.* CEF:0\|Ixvera\|PRISMAsync\|1\.0\|hcd:Raw\|\|7\| suser=system msg=udp done rt=\d+$", lines.Last());
            }

            // The collector by name, over TCP.
            ExportTo("localhost", ((IPEndPoint)tcp.LocalEndpoint).Port, "SyslogTCP");
            Session.LogLogout(User("tcp"), EventOutcome.Success);
            Session.LogRawMessage("tcp done", null, EventSeverity.Low);
            // Each message arrives on its own connection; ReadConnection skips connections that
            // send nothing.
            List<string> received = Receive(() => ReadConnection(tcp), "tcp done");
            Assert.Contains("hcd:Logout|", received[received.Count - 2]);

            // Delivered entries leave the log: the export starts with the transfer marker.
            Session.LogRawMessage("after", null, EventSeverity.Low);
            // Waits until the extra entry is delivered, so the entries before it count as
            // delivered and can leave the log.
            Receive(() => ReadConnection(tcp), "msg=after");
            List<XElement> events = Export();
            Assert.Equal("LogTransferred", events[0].Name.LocalName);
            Assert.DoesNotContain(events, e => (string)e.Attribute("item") == "tcp done");
        }
        finally
        {
            ExportOff();
            tcp.Stop();
        }
    }

    [Fact]
    public void WindowsEventsBecomeExtendedEntriesAlsoWhenMissedWhileStopped()
    {
        try
        {
            Session.ClearAuditlog(User("admin"));
            Export();
            // The setting written here (profiles 4, type 1, value No) is one that the firewall
            // severity function rates as Critical.
            EventLogChannels.Write(FirewallChannel, FirewallProvider, 2003, Data("Profiles", "4", "SettingType", "1", "SettingValueString", "No", "ModifyingUser", "CTRL\\admin"));
            // A 30-second clock change, large enough to be logged.
            EventLogChannels.Write("System", "Microsoft-Windows-Kernel-General", 1, Data("NewTime", "2024-05-01T10:00:30Z", "OldTime", "2024-05-01T10:00:00Z"));
            // LoggedEventIds is read repeatedly because the source raises events asynchronously;
            // WaitFor tolerates the log file being mid-write.
            WaitFor(() => HostFixture.LoggedEventIds().Count(id => id == "Extended") == 2);
            List<string> extended = Logged().Where(e => e.Name == "Extended").Select(e => Describe(e, "group", "extendedid", "severity", "username")).ToList();
            Assert.Contains("firewall 2003 Critical CTRL\\admin", extended);
            Assert.Contains("system 1 Low system", extended);

            Assert.True(mFixture.Host.Stop());
            // Written while the service is stopped, so only its catch-up read at start can log it.
            EventLogChannels.Write("Security", "Microsoft-Windows-Security-Auditing", 4650, Data("LocalAddress", "127.0.0.1"));
            Assert.True(mFixture.Host.Start());
            // Only entries after the restart's ServiceStarted count, so the record must come from
            // the missed-event read.
            WaitFor(() => Logged().SkipWhile(e => e.Name != "ServiceStarted").Any(e => (string)e.Attribute("extendedid") == "4650"));
            XElement missed = Export().First(e => (string)e.Attribute("extendedid") == "4650");
            Assert.Equal("IPsec Low IPsec main mode security association established.", Describe(missed, "group", "severity") + " " + missed.Value);
        }
        finally
        {
            // Clears the shared record store so that later starts don't read these records again.
            ForgetWindowsEvents();
        }
    }

    [Fact]
    public void QueueRecoversItsLogAndCountersAtStart()
    {
        WhileStopped(() =>
        {
            // A trim that broke off before the log was deleted: the log is whole, the copy goes.
            PersistentCircularQueue queue = Queue(Lines("a", "b", "c"), trim: Lines("c"), deleted: 2, exported: 2);
            // A trim copy beside a whole log is discarded, and the counters on file are kept.
            Assert.Equal("a b c", OnFile());
            Assert.False(File.Exists(mFolder + "log-trim.txt"));
            Assert.Equal("2 2", Counters(queue));

            // One that broke off after: the copy is the log, with nothing of it deleted.
            queue = Queue(null, trim: Lines("c", "d"), deleted: 5, exported: 6);
            // With no log file, the trim copy becomes the log; the deleted count drops to 0
            // because deletions were already applied to the copy.
            Assert.Equal("c d", OnFile());
            Assert.Equal("0 2", Counters(queue));

            // Clearing it counts nothing as exported: the next entry goes out.
            queue.clearAll();
            bool first = false;
            queue.addEntry(Raw("e"), ref first);
            // After clearAll the new entry is the first one handed out, because no exported count
            // is left over.
            Assert.Equal("e", queue.getNextEventForExport().Item);

            // Counters past the events on file, and more events than allowed.
            queue = Queue(Lines("a", "b", "c", "d", "e"), deleted: 9, exported: 1, max: 3);
            // Five entries with max 3 and counters of 9 and 1 on file are brought back to 2 and 2.
            Assert.Equal("2 2", Counters(queue));
            Assert.Equal(PersistentCircularQueue.StartMode.UncontrolledShutdown, queue.StartupMode);
            // The last timestamp of the previous session is that of the fifth line, at 10:00:04
            // (Lines adds one second per entry).
            Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 4, TimeSpan.Zero), new DateTimeOffset(queue.LastTimeStampPreviousSession));

            // A damaged last entry: the log starts anew, with no marker before its first entry.
            queue = Queue(Lines("a") + "<event datetime=", reason: DeleteReason.Exported);
            Assert.Equal(PersistentCircularQueue.StartMode.StorageCorrupted, queue.StartupMode);
            Assert.Equal("", OnFile());
            queue.addEntry(Raw("b"), ref first);
            // Although the reason on file was Exported, the restarted log writes no LogTransferred
            // marker before its first entry.
            Assert.Equal("b", Names(Write(queue)));

            // An empty log after deletions has no entry to mark.
            Assert.Empty(Write(Queue("", reason: DeleteReason.Overwritten)));
        });
    }

    [Fact]
    public void QueueOverwritesTheOldestAndTrimsPastTheThreshold()
    {
        WhileStopped(() =>
        {
            // Max 3 and trim threshold 2: the first two overwrites only count deletions, and the
            // third trims the file.
            PersistentCircularQueue queue = Queue(Lines("1", "2", "3"), max: 3, trimAfter: 2);
            bool[] first = new bool[3];
            queue.addEntry(Raw("4"), ref first[0]);
            queue.addEntry(Raw("5"), ref first[1]);
            Assert.Equal("1 2 3 4 5", OnFile());
            // Each overwritten entry counts both as deleted and as exported, here 2 and 2.
            Assert.Equal("2 2", Counters(queue));
            queue.addEntry(Raw("6"), ref first[2]);
            // Only the first overwrite sets its flag; later overwrites in the same run leave
            // theirs false.
            Assert.Equal(new[] { true, false, false }, first);

            // The third deleted entry passes the threshold: the file keeps the newest deleted one.
            Assert.Equal("3 4 5 6", OnFile());
            // Trimming removed two of the three deleted lines and kept entry 3, leaving one
            // deleted entry counted.
            Assert.Equal("1 1", Counters(queue));
            List<XElement> written = Write(queue);
            Assert.Equal("EventOverwritten 4 5 6", Names(written));
            // The overwrite marker takes the time of the newest deleted entry, entry 3 at
            // 10:00:02.
            Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 2, TimeSpan.Zero), DateTimeOffset.Parse(written[0].Parent.Attribute("datetime").Value));
        });
    }

    [Fact]
    public void QueueCountsEachHandedOutEntryOnceWhenDelivered()
    {
        WhileStopped(() =>
        {
            PersistentCircularQueue queue = Queue(Lines("a", "b"), max: 2);
            Assert.Equal("a", queue.getNextEventForExport().Item);
            // Only one entry can be out at a time; asking again before it is confirmed throws.
            Assert.Throws<InvalidOperationException>(() => queue.getNextEventForExport());

            // An overwrite leaves the entry that is out counted as not yet delivered.
            bool first = false;
            queue.addEntry(Raw("c"), ref first);
            // Entry a, which was out, was overwritten: deleted is 1 and exported stays 0 until
            // delivery is confirmed.
            Assert.Equal("1 0", Counters(queue));
            queue.setExportSuccesful();
            // The second confirmation finds no entry out and changes nothing: exported stays 1.
            queue.setExportSuccesful();
            Assert.Equal("1 1", Counters(queue));
            Assert.Equal("b", queue.getNextEventForExport().Item);
            // The log now starts with the transfer marker, followed by b, which is out, and c.
            Assert.Equal("LogTransferred b c", Names(Write(queue)));

            // Clearing drops the entry that is out: its delivery counts nothing.
            queue.clearAll();
            // clearAll dropped the entry that was out, so this confirmation leaves both counters
            // at zero.
            queue.setExportSuccesful();
            Assert.Equal("0 0", Counters(queue));
            Assert.Empty(Write(queue));
        });
    }

    [Fact]
    public void DuplicatesAreEqualEntriesWithinTheTimeWindow()
    {
        var first = new AuditLogEntry(AuditEventIdEx.Login) { UserName = "u", HostAddress = IPAddress.Parse("127.0.0.1") };
        // Same event, user and host address, two seconds later.
        var second = new AuditLogEntry(AuditEventIdEx.Login) { UserName = "u", HostAddress = IPAddress.Parse("127.0.0.1"), TimeStamp = first.TimeStamp.AddSeconds(2) };
        // Two seconds fall inside a 2500 ms window but outside a 1000 ms one.
        Assert.True(second.IsDuplicateOf(first, 2500));
        Assert.False(second.IsDuplicateOf(first, 1000));
        Assert.False(second.IsDuplicateOf(null, 2500));
        Assert.False(new AuditLogEntry(AuditEventIdEx.Logout) { UserName = "u", HostAddress = first.HostAddress }.IsDuplicateOf(first, 2500));
        second.Item = "x";
        // Any differing field, here Item, makes the entries distinct.
        Assert.False(second.IsDuplicateOf(first, 2500));
    }

    [Fact]
    public void CefEscapesFieldsAndScalesTheSeverity()
    {
        var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var extended = new AuditLogEntry(AuditEventIdEx.Extended)
        {
            EventGroup = "fire|wall\\", ExtendedEventId = "2003", UserName = "a=b\\c", UserGroup = "ops",
            HostAddress = IPAddress.IPv6Loopback, Item = "one\r\ntwo", Timing = AuditLogEntry.TimingValue.StartSession, TimeStamp = time,
        };
        // Pipe and backslash are escaped in the header, equals sign and backslash in extensions,
        // and CR LF becomes \n; an extended entry's name field is group:id, and StartSession
        // timing maps to start= in epoch milliseconds.
        Assert.Equal("CEF:0|Ixvera|PRISMAsync|1.0|fire\\|wall\\\\:2003||3| suser=a\\=b\\\\c spriv=ops c6a2Label=sourceAddress c6a2=::1 msg=one\\ntwo start=1577836800000",
            extended.ToCEF());
        var login = new AuditLogEntry(AuditEventIdEx.Login)
        {
            HostAddress = IPAddress.Loopback, HostName = "localhost", DestinationUser = "bob", Item = "Warnings", ItemValue = "x=1",
            Result = "Success", ServerTime = "12:00", Timing = AuditLogEntry.TimingValue.EndSession, TimeStamp = time,
        };
        // With no user name, suser is system; Item and ItemValue become a cs1 label and value, and
        // EndSession maps to end=.
        Assert.Equal("CEF:0|Ixvera|PRISMAsync|1.0|hcd:Login|User logged in.|3| suser=system src=127.0.0.1 shost=localhost duser=bob cs1Label=Warnings "
            + "cs1=x\\=1 outcome=Success deviceCustomDate1Label=serverTime deviceCustomDate1=12:00 end=1577836800000", login.ToCEF());
        // A lone LF gives \n, a lone CR gives \r, and CR LF together gives a single \n.
        Assert.Contains(" shost=a\\nb\\rc\\nd ", new AuditLogEntry(AuditEventIdEx.Login) { HostName = "a\nb\rc\r\nd" }.ToCEF());
        // Field 6 is the CEF severity; the five severity values, in enum order, map to 0, 1, 3, 5
        // and 7.
        Assert.Equal("0 1 3 5 7", string.Join(" ", Severities().Select(v => new AuditLogEntry(AuditEventIdEx.Login) { Severity = v }.ToCEF().Split('|')[6])));
    }

    [Fact]
    public void SyslogPriorityIsThePrinterFacilityWithTheSeverityLevel()
    {
        var probe = new SyslogProbe();
        // The first four characters are the PRI: printer facility 6 × 8 = 48, plus levels 6, 6, 4,
        // 3 and 2 for the severities in enum order.
        Assert.Equal("<54> <54> <52> <51> <50>", string.Join(" ", Severities().Select(v => probe.Line(new AuditLogEntry(AuditEventIdEx.Login) { Severity = v }).Substring(0, 4))));
    }

    [Fact]
    public void HostsAreResolvedUntilALookupFails()
    {
        try
        {
            // Empty, a name, the local machine name in upper case, the loopback address, an
            // unresolvable name, then the loopback address again after that failure.
            string[] hosts = { "", "localhost", Dns.GetHostName().ToUpperInvariant(), "127.0.0.1", "no-such-host.invalid", "127.0.0.1" };
            for (int i = 0; i < hosts.Length; ++i)
            {
                Session.LogLogout(User("resolved" + i, hosts[i]), EventOutcome.Success);
            }
            List<XElement> events = Export().Where(e => ((string)e.Attribute("username")).StartsWith("resolved")).ToList();
            // Names resolve and the local machine name becomes localhost; an address gets its
            // reverse-looked-up name. After the failed lookup, the later address gets no name,
            // because lookups are no longer attempted.
            Assert.Equal(new[] { " ", "localhost ", "localhost ", Dns.GetHostEntry(IPAddress.Loopback).HostName + " 127.0.0.1", "no-such-host.invalid ", " 127.0.0.1" },
                events.Skip(events.Count - hosts.Length).Select(e => Describe(e, "hostname", "hostaddress")));
        }
        finally
        {
            // A new service starts without the silence.
            Assert.True(mFixture.Host.Stop());
            Assert.True(mFixture.Host.Start());
        }
    }

    [Fact]
    public void SetSettingTakesEnumNamesInAnyCaseAndReconfiguresOnlyOnChanges()
    {
        // Cast to the concrete settings class to reach its LiveExportConfigured event, counted by
        // the handler below.
        var settings = (AuditSettings)Settings;
        string before = ExportSettings();
        string[] values = before.Split(' ');
        // Picks the protocol that isn't current, so that setting it is a real change.
        string other = values[3] == "SyslogTCP" ? "SyslogUDP" : "SyslogTCP";
        int raised = 0;
        EventHandler count = (sender, args) => Interlocked.Increment(ref raised);
        settings.LiveExportConfigured += count;
        try
        {
            // The protocol name is accepted in lower case. The non-numeric port, the non-boolean
            // enabled value and the unknown property are ignored, and the call raises a single
            // reconfiguration.
            settings.SetSetting(Items("LiveExportProtocol", other.ToLowerInvariant(), "LiveExportPort", "eighty", "NoSuchProperty", "1", "LiveExportEnabled", "maybe"));
            Assert.Equal(string.Join(" ", values[0], values[1], values[2], other), ExportSettings());
            Assert.Empty(settings.GetSetting(new List<string> { "property:NoSuchProperty" }));
            WaitFor(() => raised == 1);
            settings.SetSetting(Items("LiveExportProtocol", values[3].ToUpperInvariant()));
            WaitFor(() => raised == 2);

            // The same values again: no reconfiguration.
            settings.SetSetting(Items("LiveExportProtocol", values[3], "LiveExportPort", values[2]));
            // Gives any reconfiguration that would be raised time to arrive before the count is
            // checked.
            Thread.Sleep(300);
            Assert.Equal(2, raised);
            Assert.Equal(before, ExportSettings());
        }
        finally
        {
            settings.LiveExportConfigured -= count;
        }
    }

    [Fact]
    public void WindowsEventSeverityComesFromTheCustomFunctions()
    {
        Assert.True(mFixture.Host.Stop());
        try
        {
            var source = new WindowsEventSource();
            // Read returns null when the source's custom function drops the record, and Describe
            // then returns an empty string.
            Func<string, string, string, string> firewall = (profiles, type, value) => Describe(Read(source, FirewallChannel, FirewallProvider, 2003,
                Data("Profiles", profiles, "SettingType", type, "SettingValueString", value)), "EventGroup", "Severity");
            // Profiles 5 with type 1 and value No is rated Critical, as is profiles 4 in the
            // service test above.
            Assert.Equal("firewall Critical", firewall("5", "1", "No"));
            // Profiles 3, another setting type, value Yes and non-numeric profiles each produce no
            // entry.
            Assert.Equal("", firewall("3", "1", "No") + firewall("4", "2", "No") + firewall("4", "1", "Yes") + firewall("public", "1", "No"));

            Func<string, string> timeChange = newTime => Describe(Read(source, "System", "Microsoft-Windows-Kernel-General", 1,
                Data("NewTime", newTime, "OldTime", "2024-05-01T10:00:00Z")), "EventGroup", "Severity");
            // A shift of 4.9 seconds forward or 4 seconds back is too small to log.
            Assert.Equal("", timeChange("2024-05-01T10:00:04.9Z") + timeChange("2024-05-01T09:59:56Z"));
            Assert.Equal("system Low", timeChange("2024-05-01T09:59:55Z"));
            // A new time that cannot be parsed is logged rather than dropped.
            Assert.Equal("system Low", timeChange("later"));
        }
        finally
        {
            ForgetWindowsEvents();
            Assert.True(mFixture.Host.Start());
        }
    }

    [Fact]
    public void EventQueryNamesTheProviderTheIdsAndTheTimeAfter()
    {
        var config = new XmlDocument();
        config.LoadXml("<WindowsEventSource><EventSource channel='A' provider='P'><EventList><Event id='1' /><Event id='22' /></EventList></EventSource>"
            + "<EventSource channel='B'><EventList><Event id='7' /></EventList></EventSource></WindowsEventSource>");
        XmlNodeList sources = config.DocumentElement.SelectNodes("EventSource");
        var probe = new QueryProbe();
        // A provider attribute adds a Provider clause; the ids are joined with or, and
        // DateTime.MinValue leaves out the time clause.
        Assert.Equal("*[System[Provider[@Name='P'] and (EventID=1 or EventID=22)]]", probe.Query(sources[0], DateTime.MinValue));
        // Without a provider only the ids remain, and a real time adds a TimeCreated bound in
        // round-trip UTC format.
        Assert.Equal("*[System[(EventID=7) and TimeCreated[@SystemTime>'2020-01-02T03:04:05.0000000Z']]]",
            probe.Query(sources[1], new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
    }

    /// <summary>
    /// Exposes the protected message builder so that PRI values can be checked without a network.
    /// </summary>
    private sealed class SyslogProbe : Syslog.SyslogTransport
    {
        public override bool Send(IPAddress serverAddress, int port, AuditLogEntry entry, Sandboxed.NetworkAccess netAccess)
        {
            return false;
        }

        public string Line(AuditLogEntry entry)
        {
            return Encoding.UTF8.GetString(CreateMessage(entry));
        }
    }

    /// <summary>
    /// Exposes the query builder so that XPath strings can be checked from configuration XML.
    /// </summary>
    private sealed class QueryProbe : WindowsEventSource
    {
        public string Query(XmlNode sourceNode, DateTime since)
        {
            return createQueryString(sourceNode, since);
        }
    }

    // The queue's bookkeeping is one per process: a test's own queue runs while the host is
    // stopped.
    private void WhileStopped(Action action)
    {
        // Stopping the host leaves the process-wide queue bookkeeping to the test's own queue, and
        // the finally block restarts the host even when an assertion fails.
        Assert.True(mFixture.Host.Stop());
        try
        {
            action();
        }
        finally
        {
            Assert.True(mFixture.Host.Start());
        }
    }

    private static UserIdentification User(string name, string host = null)
    {
        return new UserIdentification { UserPrincipalName = name, HostAddress = host };
    }

    private static IEnumerable<AuditLogEntry.SeverityValue> Severities()
    {
        // Enum order is what the severity mapping assertions rely on.
        return Enum.GetValues(typeof(AuditLogEntry.SeverityValue)).Cast<AuditLogEntry.SeverityValue>();
    }

    // The named attributes of an event (or properties of an entry), joined by spaces.
    private static string Describe(object entry, params string[] names)
    {
        var element = entry as XElement;
        // For an element, an attribute missing on it is looked up on its parent <event> wrapper,
        // which carries datetime and severity; any other object is read by property name through
        // reflection. Null gives an empty string.
        return entry == null ? "" : string.Join(" ", names.Select(n => element != null
            ? (string)element.Attribute(n) ?? (string)element.Parent.Attribute(n) : entry.GetType().GetProperty(n).GetValue(entry).ToString()));
    }

    private static string Names(IEnumerable<XElement> events)
    {
        // Raw entries are shown by their item text and all others by element name, so the raw
        // lines in tests read as their numbers.
        return string.Join(" ", events.Select(e => (string)e.Attribute("item") ?? e.Name.LocalName));
    }

    // The events of the document exported through the session (inner elements, with messages).
    private static List<XElement> Export()
    {
        // Each export is itself logged as LogRetrieved by the tester user, so later exports
        // contain these entries.
        string path = Path.GetTempFileName();
        Assert.Equal(FileResult.Success, Session.GetAuditlogFile(User("tester"), path));
        return Events(XDocument.Load(path).Root);
    }

    private static List<XElement> Events(XElement root)
    {
        // Each <event> wrapper holds exactly one child, the typed entry, which is what tests
        // inspect.
        return root.Elements("event").Select(e => e.Elements().Single()).ToList();
    }

    // The events of the stored log.
    private static List<XElement> Logged(string folder = HostFixture.AuditLogFolder)
    {
        // The stored log is a sequence of <event> elements without a root, so one is added before
        // parsing.
        return Events(XElement.Parse("<log>" + File.ReadAllText(folder + "log.txt") + "</log>"));
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls 200 times at 50 ms, about ten seconds, swallowing parse and IO errors from a log
        // that is still being written.
        for (int i = 0; i < 200; ++i)
        {
            try
            {
                if (condition())
                {
                    return;
                }
            }
            catch (Exception e) when (e is XmlException || e is IOException)
            {
            }
            Thread.Sleep(50);
        }
        // The last check runs unguarded, so a timeout or a persistent exception fails the test.
        Assert.True(condition());
    }

    private static List<SettingItem> Items(params string[] namesAndValues)
    {
        // The pairs come from Data, so an odd trailing name is dropped.
        return Data(namesAndValues).Select(pair => new SettingItem { Key = "property:" + pair.Key, Value = pair.Value }).ToList();
    }

    private static string ExportSettings()
    {
        var keys = new List<string> { "property:LiveExportEnabled", "property:LiveExportHostName", "property:LiveExportPort", "property:LiveExportProtocol" };
        // Values come back in key order: enabled, host, port, protocol.
        return string.Join(" ", Settings.GetSetting(keys).Select(item => item.Value));
    }

    private static void ExportTo(string host, int port, string protocol)
    {
        // Counts connection entries before the change, so the wait below needs a new connection
        // rather than an old one.
        int established = HostFixture.LoggedEventIds().Count(id => id == "ExportConnectionEstablished");
        Settings.SetSetting(Items("LiveExportHostName", host, "LiveExportPort", port.ToString(), "LiveExportProtocol", protocol, "LiveExportEnabled", "True"));
        // TCP uses the Syslog514 rule and UDP the Syslog rule.
        FirewallRule rule = protocol == "SyslogTCP" ? FirewallRule.Syslog514 : FirewallRule.Syslog;
        WaitFor(() => Firewall.IsRuleEnabled(rule) && Firewall.GetRemotePort(rule) == port && HostFixture.LoggedEventIds().Count(id => id == "ExportConnectionEstablished") > established);
    }

    // The entry logged after turning export off lets the exporter thread end.
    private static void ExportOff()
    {
        Settings.SetSetting(Items("LiveExportEnabled", "False"));
        WaitFor(() => !Firewall.IsRuleEnabled(FirewallRule.Syslog) && !Firewall.IsRuleEnabled(FirewallRule.Syslog514));
        Session.LogRawMessage("export off", null, EventSeverity.Low);
        Thread.Sleep(200);
    }

    private static List<string> Receive(Func<string> next, string marker)
    {
        var lines = new List<string>();
        // Collects messages until one contains the marker; how long each read may block is up to
        // the caller's reader.
        while (!lines.Any(l => l.Contains(marker)))
        {
            lines.Add(next());
        }
        return lines;
    }

    // The next message over TCP; reachability checks connect without sending.
    private static string ReadConnection(TcpListener listener)
    {
        // Reads a connection to its end, so one message is a whole connection; empty connections
        // are skipped.
        string text = "";
        while (text == "")
        {
            // Waits for a pending connection so that the accept doesn't block without a limit.
            WaitFor(listener.Pending);
            using (TcpClient client = listener.AcceptTcpClient())
            {
                text = new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
            }
        }
        return text;
    }

    private static KeyValuePair<string, string>[] Data(params string[] namesAndValues)
    {
        // Pairs up consecutive names and values: ("a","1","b","2") gives a=1 and b=2.
        return Enumerable.Range(0, namesAndValues.Length / 2).Select(i => new KeyValuePair<string, string>(namesAndValues[2 * i], namesAndValues[2 * i + 1])).ToArray();
    }

    // The entry that a record written now gives when the source reads what it missed, or null.
    private static AuditLogEntry Read(WindowsEventSource source, string channel, string provider, int id, KeyValuePair<string, string>[] data)
    {
        // The short sleep ensures that the record is created strictly after the time passed to
        // GetMissedEvents.
        DateTime since = DateTime.Now;
        Thread.Sleep(5);
        EventLogChannels.Write(channel, provider, id, data);
        var raised = new List<AuditLogEntry>();
        AuditEventAddedEventHandler collect = (sender, entry) => raised.Add(entry);
        source.AuditEventAdded += collect;
        source.GetMissedEvents(since);
        source.AuditEventAdded -= collect;
        // More than one raised entry throws; none gives null.
        return raised.SingleOrDefault();
    }

    // The channels keep their records for the life of the process, and a start after a crash
    // (StartTests) would read them all again.
    private static void ForgetWindowsEvents()
    {
        ((IList)typeof(EventLogChannels).GetField("records", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
    }

    // A queue in a new folder, from a log, a trim copy and counters on file.
    private PersistentCircularQueue Queue(string log, string trim = null, uint deleted = 0, uint exported = 0, uint max = 10, uint trimAfter = 10,
        DeleteReason reason = DeleteReason.NoneDeleted)
    {
        // A fresh folder per queue keeps its files apart from the service's own log.
        mFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(mFolder);
        // The counters and last delete reason on file are what the queue reads at construction.
        new PersistentAdministration { NumberOfDeletedEventsOnFile = deleted, NumberOfExportedEventsOnFile = exported, LastDeleteReason = reason }
            .Save<PersistentAdministration>(mFolder + "PersistentAdministration.xml");
        if (log != null)
        {
            File.WriteAllText(mFolder + "log.txt", log);
        }
        if (trim != null)
        {
            File.WriteAllText(mFolder + "log-trim.txt", trim);
        }
        return new PersistentCircularQueue(mFolder, max, trimAfter);
    }

    // Stored raw entries, a second apart.
    private static string Lines(params string[] items)
    {
        // Entry i gets second i of a fixed minute, all Low severity raw entries with CRLF line
        // endings.
        return string.Concat(items.Select((item, i) => $"<event datetime=\"2024-05-01T10:00:0{i}+00:00\" severity=\"Low\"><Raw item=\"{item}\" /></event>\r\n"));
    }

    private string OnFile()
    {
        return Names(Logged(mFolder));
    }

    private static AuditLogEntry Raw(string item)
    {
        return new AuditLogEntry(AuditEventIdEx.Raw) { Item = item };
    }

    private static string Counters(PersistentCircularQueue queue)
    {
        // Deleted count, then exported count.
        return queue.PersistentNumberOfDeletedEventsOnFile + " " + queue.PersistentNumberOfExportedEventsOnFile;
    }

    private static List<XElement> Write(PersistentCircularQueue queue)
    {
        var document = new StringBuilder();
        using (XmlWriter writer = XmlWriter.Create(document))
        {
            // writeEvents writes only event elements, so a root is added to make the output
            // parseable.
            writer.WriteStartElement("log");
            queue.writeEvents(writer);
            writer.WriteEndElement();
        }
        return Events(XElement.Parse(document.ToString()));
    }
}
