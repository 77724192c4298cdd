/*
 * Opens a firewall-control session and maps live-export settings onto two syslog firewall rules:
 * Syslog514 carries TCP and Syslog carries UDP. ConfigureFirewall enables at most one of them,
 * first pointing its remote port at the configured port, and disables the other. Disconnect
 * disables both and releases the session.
 */
using Ixvera.IFace.Cosi;

namespace Ixvera.Ctlrsvc.Audit
{
  public class CosyBridge
  {
    private IServerSession CosSession;

    public CosyBridge()
    {
      CosSession = CosConnector.Connect().RegisterClient("AuditServer");
    }

    public void Disconnect()
    {
      CosSession.GetFirewallControl().DisableRule(FirewallRule.Syslog514);
      CosSession.GetFirewallControl().DisableRule(FirewallRule.Syslog);

      CosSession.UnregisterClient();
      // Once the session is cleared, further calls on this bridge need a new instance.
      CosSession = null;
    }

    public void ConfigureFirewall(Configuration config)
    {
      // Note: We have two rules mentioning syslog. Always enable/modify and disable together.

      // LiveExport over TCP
      if (config.LiveExportEnabled && config.LiveExportProtocol == LiveExport.ProtocolType.SyslogTCP)
      {
        CosSession.GetFirewallControl().ModifyRemotePort(FirewallRule.Syslog514, config.LiveExportPort);
        CosSession.GetFirewallControl().EnableRule(FirewallRule.Syslog514);
      }
      else
      {
        CosSession.GetFirewallControl().DisableRule(FirewallRule.Syslog514);
      }

      // LiveExport over UDP
      if (config.LiveExportEnabled && config.LiveExportProtocol == LiveExport.ProtocolType.SyslogUDP)
      {
        CosSession.GetFirewallControl().ModifyRemotePort(FirewallRule.Syslog, config.LiveExportPort);
        CosSession.GetFirewallControl().EnableRule(FirewallRule.Syslog);
      }
      else
      {
        CosSession.GetFirewallControl().DisableRule(FirewallRule.Syslog);
      }
    }
  }

}
