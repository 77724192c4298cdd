// Does the host's part: runs the two modules through the start phases, waits until standard input
// ends or a line is entered, then runs the stop phases.
using System;
using Ixvera.Ctlrsvc.AA;
using Ixvera.Ctlrsvc.AA.Accounting;
using Ixvera.IFace.Pri2;

internal static class Program
{
    private static int Main()
    {
        var host = new ModuleHost(new PriAAServerStarter(), new AccountingModule());
        bool started = host.Start();
        Console.WriteLine("Started; enter a line or end the input to stop.");
        Console.ReadLine();
        bool stopped = host.Stop();
        Console.WriteLine("Stopped.");
        return started && stopped ? 0 : 1;
    }
}
