/*
 * Drives the shared host through stop and start cycles, checking the newest audit event after
 * each. It then edits the log by hand to check crash and corruption handling. The host comes from
 * the collection fixture, so the test leaves it started again.
 */
using System.IO;
using Ixvera.Ctlrsvc.AA.Config.Connector;
using Ixvera.IFace.Accounti;
using Ixvera.IFace.Auditi;
using Xunit;

[Collection("Host")]
public class StartTests
{
    private readonly HostFixture mFixture;

    public StartTests(HostFixture fixture)
    {
        mFixture = fixture;
    }

    [Fact]
    public void StartStopAndRestartAreLoggedAsTheyHappened()
    {
        // Confirms the started modules answer before any log checks.
        Assert.NotNull(AuditServiceConnector.Connect());
        Assert.NotNull(AccountServiceConnector.Connect());
        Assert.NotNull(AAConfigurationConnector.GetAAConfiguration());

        Assert.True(mFixture.Host.Stop());
        // LoggedEventIds rereads the file on each call, and its last id is the newest event.
        Assert.Equal("ServiceStopped", HostFixture.LoggedEventIds()[HostFixture.LoggedEventIds().Count - 1]);

        Assert.True(mFixture.Host.Start());
        Assert.Equal("ServiceStarted", HostFixture.LoggedEventIds()[HostFixture.LoggedEventIds().Count - 1]);

        // A log that does not end in ServiceStopped was left by a crash.
        Assert.True(mFixture.Host.Stop());
        // A complete event appended after ServiceStopped makes the log look as if the service
        // never stopped.
        File.AppendAllText(HostFixture.AuditLogFolder + "log.txt", "<event datetime=\"2020-01-01T00:00:00+00:00\" severity=\"Medium\"><Login /></event>\r\n");
        Assert.True(mFixture.Host.Start());
        Assert.Equal("ServiceStartedUncontrolled", HostFixture.LoggedEventIds()[HostFixture.LoggedEventIds().Count - 1]);

        // A damaged log is started anew, beginning with the corruption.
        Assert.True(mFixture.Host.Stop());
        // A cut-off entry damages the log's tail.
        File.AppendAllText(HostFixture.AuditLogFolder + "log.txt", "<event datetime=");
        Assert.True(mFixture.Host.Start());
        // The whole log now holds just these two ids, so all earlier events are gone.
        Assert.Equal(new[] { "ServiceStarted", "LogCorrupted" }, HostFixture.LoggedEventIds());
    }
}
