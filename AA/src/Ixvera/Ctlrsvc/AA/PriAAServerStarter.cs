 /*
  * Runs the AA module and its configuration module through the host's lifecycle phases: Init,
  * InfraRegister, Prepare, Connect, Disconnect and Terminate. Each override passes the phase on to
  * the modules and hands any exception to Dus.FatalException. It then calls the matching base
  * Confirm method after the try block, so a caught failure still leads to confirmation whenever
  * FatalException returns. Init must come first, because it fills the fields the later phases use.
  */
 namespace Ixvera.Ctlrsvc.AA
	{
	using Ixvera.Proglibs.Dus;
	using AAModule = Ixvera.Ctlrsvc.AA.Module;

	public class PriAAServerStarter : Ixvera.IFace.Pri2.Module
	   {
		private AAModule mAAModule;
		private Ixvera.Ctlrsvc.AA.Config.AAConfigModule mAAConfigModule;

		protected override void Init()
		   {
			Dus.Trace2("Init AAModule and AAConfigModule");
			try
			   {
				// Both fields stay null until Init runs. Only the configuration module gets an
				// Init call here.
				this.mAAModule = AAModule.Instance();
				this.mAAConfigModule = Ixvera.Ctlrsvc.AA.Config.AAConfigModule.Instance();
				this.mAAConfigModule.Init();
			   }
			catch (System.Exception ex)
			   {
				Dus.FatalException(ex);
			   }
			Dus.Trace2("ConfirmInit");
			base.ConfirmInit();
		   }

		protected override void InfraRegister()
		   {
			Dus.Trace2("InfraRegister AAModule");
			try
			   {
				// Only the AA module registers. The configuration module has no step in this
				// phase.
				mAAModule.InfraRegister();
			   }
			catch (System.Exception ex)
			   {
				Dus.FatalException(ex);
			   }
			Dus.Trace2("ConfirmInfraRegister");
			base.ConfirmInfraRegister();
		   }

		protected override void Prepare()
		   {
			Dus.Trace2("Prepare AAServerModule");

			try
			   {
				this.mAAModule.Prepare();
			   }
			catch (System.Exception ex)
			   {
				Dus.FatalException(ex);
			   }
			Dus.Trace2("ConfirmPrepare");
			base.ConfirmPrepare();
		   }

		protected override void Connect()
		   {
			Dus.Trace2("Connect AAServerModule and AAConfigModule");
			try
			   {
				this.mAAModule.Connect();
				this.mAAConfigModule.Connect();
			   }
			catch (System.Exception ex)
			   {
				Dus.FatalException(ex);
			   }
			Dus.Trace2("ConfirmConnect");
			base.ConfirmConnect();
		   }

		protected override void Disconnect()
		   {
			Dus.Trace2("Disconnect AAServerModule and AAConfigModule");
			try
			   {
				// The AA module is stopped before it disconnects, and the configuration module
				// disconnects last.
				this.mAAModule.Stop();
				this.mAAModule.Disconnect();
				this.mAAConfigModule.Disconnect();
			   }
			catch (System.Exception ex)
			   {
				Dus.FatalException(ex);
			   }
			Dus.Trace2("ConfirmDisconnect");
			base.ConfirmDisconnect();
		   }

		protected override void Terminate()
		   {
			Dus.Trace2("Terminate AAServerModule and AAConfigModule");
			try
			   {
				try
				   {
					// The inner finally still terminates and disposes the configuration module if
					// this call throws. The outer catch then reports whichever exception escapes.
					this.mAAModule.Terminate();
				   }
				finally
				   {
					// The using block disposes the configuration module after Terminate, even if
					// either Terminate throws.
					using (this.mAAConfigModule)
					   {
						this.mAAConfigModule.Terminate();
					   }
				   }
			   }
			catch (System.Exception ex)
			   {
				Dus.FatalException(ex);
			   }
			Dus.Trace2("ConfirmTerminate");
			base.ConfirmTerminate();
		   }
	   }
   }
