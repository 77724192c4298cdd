using Ixvera.Proglibs.Dus;
using System.Net;
using System.Threading;
using Ixvera.Ctlrsvc.Audit;
using Ixvera.Ctlrsvc.Aa2.src;

/// <summary>
/// Runs one background thread that sends audit entries to the syslog collector one at a time,
/// blocking on networkWait while the collector is unreachable.
/// </summary>
public class LiveExport
{
    private bool enabled = false;
    private Thread exporterThread;
    private AuditLogger auditLogger;
    private NetworkMonitor networkMonitor;
    private ManualResetEvent networkWait;
    object configureLock = new object();
    object gateLock = new object();

    public LiveExport(AuditLogger auditLogger)
    {
      this.auditLogger = auditLogger;
      this.networkMonitor = new NetworkMonitor(auditLogger.NetAccess);
      networkWait = new ManualResetEvent(false);
      networkMonitor.NetworkAddressReachableEvent += NetworkMonitor_NetworkAddressReachableEvent;
    }

    private void NetworkMonitor_NetworkAddressReachableEvent(object sender, NetworkAddressReachableEventArgs e)
    {
      Dus.Trace2(string.Format("LiveExport server reachable: {0}", e.IsReachable));
      if (e.IsReachable)
      {
        // Opening the gate releases the exporter thread, which is blocked in WaitOne.
        networkWait.Set();
        auditLogger.LogEntry(new AuditLogEntry(AuditEventIdEx.ExportConnectionEstablished));
      }
      else
      {
        // The gate is closed only while export is enabled; after Enable is set to false it stays
        // open, so the exiting thread cannot block on it. gateLock keeps Enable from turning
        // false, and so its Set, between the check and the Reset.
        lock (gateLock)
        if(enabled)
        {
          networkWait.Reset();
          auditLogger.LogEntry(new AuditLogEntry(AuditEventIdEx.ExportConnectionUnreachable));
        }  
      }
    }

    public bool Enable
    {
      get
      {
        return enabled;
      }
      set
      {
        if (enabled != value)
        {
          if (value)
          {            
            if(exporterThread != null && exporterThread.IsAlive)
            {
              Dus.Trace2("Warning: previous thread still active");
              // A previous thread may still be inside Send; the wait is capped at 5 s, and a new
              // thread is started even if the old one has not ended. The old one then leaves its
              // loop, as it is no longer exporterThread.
              exporterThread.Join(5000);
              Dus.Trace2(string.Format("Active after waiting: {0}", exporterThread.IsAlive));
            }
            enabled = true;
            exporterThread = new Thread(LogExporter);
            exporterThread.Name = "LiveExport";
            exporterThread.Start();
          }
          else
          {
            lock (gateLock) enabled = false;
            // Wakes a thread blocked on networkWait so it can see enabled == false and exit its
            // loop.
            networkWait.Set();
          }
        }
      }
    }
    private int RemotePort
    {
      get
      {
        return networkMonitor.RemotePort;
      }
    }
    private IPAddress RemoteAddress
    {
      get
      {
        return networkMonitor.RemoteAddress;
      }
    }

    public enum ProtocolType { SyslogUDP, SyslogTCP };
    ProtocolType Protocol = ProtocolType.SyslogUDP;

    public void Reconfigure(string remoteAddress, int remotePort, ProtocolType protocol)
    {
      lock (configureLock)
      {
        networkMonitor.Configure(remoteAddress, remotePort, protocol == ProtocolType.SyslogTCP);
        // The transport is rebuilt only when the protocol changes or none exists yet, so repeated
        // calls with the same protocol keep the current connection object.
        if (transport == null || protocol != Protocol)
        {
          if (protocol == ProtocolType.SyslogTCP) {
            transport = new Syslog.SyslogTcpTransport();
          } else {
            transport = new Syslog.SyslogUdpTransport();
          }
        }
        Protocol = protocol;
      }
    }
    /// <summary>
    /// Reconfigure must have been called before this thread sends, because transport stays null
    /// until then.
    /// </summary>
    private void LogExporter()
    {
      while (enabled && exporterThread == Thread.CurrentThread)
      {
        // An entry that failed to send is kept and retried before any newer one is fetched, so the
        // collector receives entries in order and none are skipped.
        if (exportEntry == null)
        {
          exportEntry = auditLogger.getNextEventForExport();
        }
        Dus.Trace3(string.Format("Event available: {0}", exportEntry != null));
        networkWait.WaitOne();
        Dus.Trace3("Network available");
        // Holding configureLock keeps Reconfigure from swapping the transport or the target while
        // a send is in progress.
        lock(configureLock)
        {
          if (exportEntry != null)
          {
            if (transport.Send(RemoteAddress, RemotePort, exportEntry, auditLogger.NetAccess))
            {
              auditLogger.setExportSuccesful();
              exportEntry = null;
            }
            else
            {
              // A failed send triggers a reachability check; if the collector is found
              // unreachable, the gate closes and the loop blocks until it can be reached again.
              networkMonitor.AccessFailed();
            }
            // Adds a 50 ms pause after each attempt, which caps the send rate at about 20 entries
            // per second and keeps a failing send from retrying in a tight loop.
            Thread.Sleep(50); 
          }
        }
      }
      Dus.Trace2("Export stops");
    }

    private Syslog.SyslogTransport transport;
    private AuditLogEntry exportEntry = null;
}
