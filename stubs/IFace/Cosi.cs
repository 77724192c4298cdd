// Stand-in for the controller's operating-system control (COS): only the firewall control that
// the audit part drives. It keeps each rule's enabled state and remote port.
using System.Collections.Generic;

namespace Ixvera.IFace.Cosi
{
    public enum FirewallRule { Syslog, Syslog514 }

    public interface IFirewallControl
    {
        void EnableRule(FirewallRule rule);
        void DisableRule(FirewallRule rule);
        void ModifyRemotePort(FirewallRule rule, int port);
    }

    public interface IServerSession
    {
        IFirewallControl GetFirewallControl();
        void UnregisterClient();
    }

    public interface ICos
    {
        IServerSession RegisterClient(string name);
    }

    public class Cos : ICos, IServerSession, IFirewallControl
    {
        private readonly object mLock = new object();
        private readonly HashSet<FirewallRule> mEnabledRules = new HashSet<FirewallRule>();
        private readonly Dictionary<FirewallRule, int> mRemotePorts = new Dictionary<FirewallRule, int>();

        public IServerSession RegisterClient(string name)
        {
            return this;
        }

        public IFirewallControl GetFirewallControl()
        {
            return this;
        }

        public void UnregisterClient()
        {
        }

        public void EnableRule(FirewallRule rule)
        {
            lock (mLock)
            {
                mEnabledRules.Add(rule);
            }
        }

        public void DisableRule(FirewallRule rule)
        {
            lock (mLock)
            {
                mEnabledRules.Remove(rule);
            }
        }

        public void ModifyRemotePort(FirewallRule rule, int port)
        {
            lock (mLock)
            {
                mRemotePorts[rule] = port;
            }
        }

        public bool IsRuleEnabled(FirewallRule rule)
        {
            lock (mLock)
            {
                return mEnabledRules.Contains(rule);
            }
        }

        public int GetRemotePort(FirewallRule rule)
        {
            lock (mLock)
            {
                int port;
                return mRemotePorts.TryGetValue(rule, out port) ? port : 0;
            }
        }
    }

    public sealed class CosConnector : Connector<ICos>
    {
    }
}
