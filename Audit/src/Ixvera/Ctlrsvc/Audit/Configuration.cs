/*
 * Holds the live-export settings, defaulting to disabled, empty host, port 514 and TCP; CopyFrom
 * copies every public property from another instance by reflection.
 */
namespace Ixvera.Ctlrsvc.Audit
{
  public class Configuration
  {
    public          bool                LiveExportEnabled       { get; set; }
    public          string              LiveExportHostName      { get; set; } = "";
    public          int                 LiveExportPort          { get; set; } = 514;
    public LiveExport.ProtocolType LiveExportProtocol { get; set; } = LiveExport.ProtocolType.SyslogTCP;


    public void CopyFrom(Configuration source)
    {
      foreach (System.Reflection.PropertyInfo p in this.GetType().GetProperties())
      {
        p.SetValue(this, p.GetValue(source));
      }
    }
  }
}
