/*
 * Holds one lazily created instance that owns a single AuditServer and drives it through lifecycle
 * calls. InfraRegister creates the server and registers it with the connector, Connect and Stop
 * forward to it, and Terminate unregisters it and drops the reference. Init, Start, Prepare,
 * Disconnect and RecoverInternal only trace.
 */
using Ixvera.IFace.Auditi;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.AA
{
  public class Module
  {
    public static Module Instance()
    {
      if (mModule == null)
      {
        mModule = new Module();
      }
      return mModule;
    }

    private Module()
    {
      Dus.Trace2("Construct AuditModule");
    }


    public void Init()
    {
    }

    public void InfraRegister()
    {
      Dus.Trace2("Register AuditServer");

      mAuditServer = new AuditServer();
      AuditServiceConnector.RegisterServer(mAuditServer);

      Dus.Trace2("Server registered");
    }

    public void Start()
    {
      // Nothing to do here - everything was handled in recovery.
      Dus.Trace2("Start AuditServer");
    }

    public void Stop()
    {
      Dus.Trace2("Stop AuditServer");
      // A null check is needed here because Stop may run before InfraRegister or after Terminate.
      if (mAuditServer != null)
      {
        mAuditServer.Stop();
      }
    }

    /// <summary>
    /// Requires InfraRegister() to have run first, since mAuditServer is otherwise null. Terminate()
    /// also clears it.
    /// </summary>
    public void Connect()
    {
      Dus.Trace2("Connect AuditServer");
      mAuditServer.Connect();
    }

    public void Prepare()
    {
      Dus.Trace2("Prepare AuditServer");
    }

    public void Disconnect()
    {
      Dus.Trace2("Disconnect AuditServer");
    }

    public void Terminate()
    {
      Dus.Trace2("Terminate AuditServer");
      // The server is unregistered before the field is cleared, so a later Stop finds null and
      // does nothing.
      AuditServiceConnector.UnregisterServer();
      mAuditServer = null;
    }

    public void RecoverInternal()
    {
      Dus.Trace2("");
    }

    private AuditServer mAuditServer;
    private static Module mModule;
  }
}
