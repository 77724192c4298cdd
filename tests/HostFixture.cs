using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ixvera.Ctlrsvc.AA;
using Ixvera.Ctlrsvc.AA.Accounting;
using Ixvera.IFace.Pri2;
using Xunit;

// The modules, the persist store and the audit queue's bookkeeping are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts both modules through the host once, in a clean audit log folder under the test output
/// folder, as the controller would, and stops them at the end.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public const string AuditLogFolder = "c:/ixvera/apps/loginaudit/";

    public ModuleHost Host { get; }

    public HostFixture()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        if (Directory.Exists("c:"))
        {
            Directory.Delete("c:", true);
        }
        Directory.CreateDirectory("c:/ixvera/apps/accounting");
        Host = new ModuleHost(new PriAAServerStarter(), new AccountingModule());
        Assert.True(Host.Start());
    }

    /// <summary>
    /// The event ids of the stored audit log, oldest first.
    /// </summary>
    public static List<string> LoggedEventIds()
    {
        string log = File.ReadAllText(AuditLogFolder + "log.txt");
        return Regex.Matches(log, @"<event [^>]*>\s*<(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
    }

    public void Dispose()
    {
        Host.Stop();
    }
}

[CollectionDefinition("Host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
