/*
 * Watches whether a configured remote host and port can be reached and reports the result through
 * NetworkAddressReachableEvent. Configure stores either an IP literal or a hostname to resolve
 * later, and on the first call it hooks the system network-change events and a repeating timer.
 * Each check runs under syncLock. It resolves the hostname if needed, requires at least one usable
 * local interface, then probes the target with netAccess over TCP or UDP. The event fires when the
 * result differs from the stored state, or on every Configure call, which forces it.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ixvera.Proglibs.Dus;
using Timer = System.Timers.Timer;
using Sandboxed;
using NetworkAccess = Sandboxed.NetworkAccess;
using Ixvera.Ctlrsvc.Aa2.src;

/// <summary>
/// Carries one flag: whether the last check reached the target.
/// </summary>
public class NetworkAddressReachableEventArgs : EventArgs
  {
    public NetworkAddressReachableEventArgs(bool reachable)
    {
      IsReachable = reachable;
    }

    public bool IsReachable { get; private set; }
  }
internal class NetworkMonitor
{
    protected NetworkAccess netAccess;
    /// <summary>
    /// Makes SetupMonitors run only on the first Configure call, so the handlers and the timer are
    /// attached once no matter how often the target changes.
    /// </summary>
    protected bool configured = false;
    private IPAddress addressToMonitor;
    private int port;
    private bool tcp;
    private Timer monitorTimer = null;
    private readonly object syncLock = new object();
    /// <summary>
    /// While false, addressToMonitor is not valid for the current hostname, and every check reports
    /// unreachable.
    /// </summary>
    private bool hostnameResolved = false;
    private string hostnameToMonitor;

    public NetworkMonitor(NetworkAccess netAccess)
    {
        this.netAccess = netAccess;            
    }

    public void Configure(string hostOrIPToMonitor, int port, bool tcp)
    {
      IPAddress ipAddress;
      // An IP literal is used directly. A hostname is only stored here, and resolution waits until
      // the next check. Until then addressToMonitor keeps its previous value.
      if (IPAddress.TryParse(hostOrIPToMonitor, out ipAddress))
      {
        addressToMonitor = ipAddress;
        hostnameResolved = true;
      }
      else 
      {
        hostnameToMonitor = hostOrIPToMonitor;
        hostnameResolved = false;
      }
      this.port = port;
      this.tcp = tcp;
      if (!configured)
      {
        configured = true;
        SetupMonitors();
      }
      // re-evaluate state
      CheckStateAndFireEvent(true);   
    }

    // resolves hostname
    private void ResolveHostname()
    {
      if (!hostnameResolved && !String.IsNullOrEmpty(hostnameToMonitor))
      {
        // If the lookup returns null, nothing changes, so each later check retries the lookup.
        IPAddress ipAddress = netAccess.resolveDns(hostnameToMonitor);
        if (ipAddress != null) {
          addressToMonitor = ipAddress;
          hostnameResolved = true;
        }
      }
    }

    private void SetupMonitors()
    {
        NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        // The interval is 300000 ms, which is 5 minutes.
        monitorTimer = new Timer(300000);
        monitorTimer.Elapsed += MonitorTimer_Elapsed;
        monitorTimer.Enabled = true; 
        
    }

    // server's port
    public int RemotePort
    {
      get
      {
        return port;
      }
    }

    // server's IP address
    public IPAddress RemoteAddress
    {
      get
      {
        return addressToMonitor;
      }
    }

    public bool NetworkAddressReachable { get; private set; }

    public event NetworkAddressReachableEventHandler NetworkAddressReachableEvent;

    private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
    {
        CheckStateAndFireEvent();
    }

    private void MonitorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // The periodic recheck happens only while the target is unreachable. Once it is reached,
        // only network-change events or AccessFailed can trigger a new check.
        if (!NetworkAddressReachable)
        {
          CheckStateAndFireEvent();        
        }        
    }

    private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
    {
        CheckStateAndFireEvent();
    }

    private void CheckStateAndFireEvent(bool forceUpdate = false)
    {
        lock (syncLock) {
            // The probe and the handlers both run inside the lock, so concurrent triggers are
            // serialized and one transition is reported once.
            bool networkAddressReachable = IsNetworkAddressReachable();
            if (networkAddressReachable != NetworkAddressReachable || forceUpdate) {
                NetworkAddressReachable = networkAddressReachable;
                // Handlers run synchronously on whichever thread triggered the check: the
                // Configure caller, a NetworkChange callback, the timer thread, or the
                // AccessFailed caller.
                NetworkAddressReachableEvent(this, new NetworkAddressReachableEventArgs(NetworkAddressReachable));
            }                
        }    
    }

    public void AccessFailed()
    {
      // The update is not forced, so the event fires only if the new probe disagrees with the
      // stored state.
      CheckStateAndFireEvent(); 
    }

    private bool IsNetworkAddressReachable()
    {
        ResolveHostname();    
        // No interface scan or probe is done until the address is known.
        if (!hostnameResolved) {
          Dus.Trace2("Hostname not resolved yet");
          return false;
        }

        bool result = false;
        bool networkUp = false;
        foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
        {
            Dus.Trace3(string.Format("Network Interface: {0}", item.Description));
            // check if the interface is not the loopback or virtual interface (they do not make it possible to reach the server)
            if (item.OperationalStatus == OperationalStatus.Up && 
              item.NetworkInterfaceType != NetworkInterfaceType.Loopback && 
              item.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
              item.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
              item.Description.IndexOf("vpn", StringComparison.OrdinalIgnoreCase) < 0 &&
              !item.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
            {
              // skip interfaces with an address in the excluded subnet
              bool skip = false;
              foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses) {
                // An interface with any IPv4 address whose text starts with this prefix is skipped
                // entirely.
                if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.ToString().StartsWith("203.0.113.")) {
                  skip = true;
                  break;
                }
              }

              // One qualifying interface is enough to treat the local network as up.
              if (!skip) {
                networkUp = true;
                break;
              }
              
            }
        }

        if (networkUp)
        {            
          // The interface scan only decides whether to probe. The answer comes from the netAccess
          // test against the current address and port, and the tcp flag set by Configure chooses
          // the protocol.
          result = tcp ? netAccess.testTcp(this.addressToMonitor, port) : netAccess.testUdp(this.addressToMonitor, port);                   
        }
      Dus.Trace3(string.Format("Client network up: {0} server reachable: {1}", networkUp, result));
      return result;
    }
}
