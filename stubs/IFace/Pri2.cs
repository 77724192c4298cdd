// Stand-in for the controller's module host: the module base class, and a host that runs a list
// of modules through their phases, each phase across all modules before the next.
using System;
using System.Collections.Generic;
using Ixvera.IFace.Aai;
using Ixvera.IFace.Cosi;
using Ixvera.IFace.Systemconfig;

namespace Ixvera.IFace.Pri2
{
    public abstract class Module
    {
        private readonly HashSet<string> mConfirmed = new HashSet<string>();

        protected virtual void Init() { ConfirmInit(); }
        protected virtual void InfraRegister() { ConfirmInfraRegister(); }
        protected virtual void Register() { ConfirmRegister(); }
        protected virtual void Connect() { ConfirmConnect(); }
        protected virtual void Prepare() { ConfirmPrepare(); }
        protected virtual void Disconnect() { ConfirmDisconnect(); }
        protected virtual void Terminate() { ConfirmTerminate(); }

        protected void ConfirmInit() { mConfirmed.Add(nameof(Init)); }
        protected void ConfirmInfraRegister() { mConfirmed.Add(nameof(InfraRegister)); }
        protected void ConfirmRegister() { mConfirmed.Add(nameof(Register)); }
        protected void ConfirmConnect() { mConfirmed.Add(nameof(Connect)); }
        protected void ConfirmPrepare() { mConfirmed.Add(nameof(Prepare)); }
        protected void ConfirmDisconnect() { mConfirmed.Add(nameof(Disconnect)); }
        protected void ConfirmTerminate() { mConfirmed.Add(nameof(Terminate)); }

        /// <summary>
        /// Runs one phase and tells whether the module confirmed it.
        /// </summary>
        internal bool Run(string phase)
        {
            var phases = new Dictionary<string, Action>
            {
                { nameof(Init), Init }, { nameof(InfraRegister), InfraRegister }, { nameof(Register), Register },
                { nameof(Connect), Connect }, { nameof(Prepare), Prepare }, { nameof(Disconnect), Disconnect },
                { nameof(Terminate), Terminate },
            };
            mConfirmed.Remove(phase);
            phases[phase]();
            return mConfirmed.Contains(phase);
        }
    }

    /// <summary>
    /// Runs the modules as the controller does. The other parts of the controller that the modules
    /// use (AA service, COS, system configuration) are registered while the host exists.
    /// </summary>
    public class ModuleHost
    {
        private static readonly string[] StartPhases = { "Init", "InfraRegister", "Register", "Connect", "Prepare" };
        private static readonly string[] StopPhases = { "Disconnect", "Terminate" };
        private readonly Module[] mModules;

        public ModuleHost(params Module[] modules)
        {
            mModules = modules;
            AAServiceConnector.RegisterServer(new AAService());
            CosConnector.RegisterServer(new Cos());
            SystemConfigConnector.RegisterServer(new SystemConfig());
        }

        /// <summary>
        /// Returns false when a module did not confirm a phase.
        /// </summary>
        public bool Start()
        {
            return RunPhases(StartPhases);
        }

        public bool Stop()
        {
            return RunPhases(StopPhases);
        }

        private bool RunPhases(string[] phases)
        {
            bool allConfirmed = true;
            foreach (string phase in phases)
            {
                foreach (Module module in mModules)
                {
                    if (module.Run(phase))
                    {
                        Console.Error.WriteLine($"{module.GetType().Name}: {phase} confirmed");
                    }
                    else
                    {
                        Console.Error.WriteLine($"FATAL {module.GetType().Name} did not confirm {phase}");
                        allConfirmed = false;
                    }
                }
            }
            return allConfirmed;
        }
    }
}
