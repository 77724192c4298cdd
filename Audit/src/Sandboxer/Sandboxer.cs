/*
 * Creates a restricted AppDomain, allowed only to execute code and use sockets and DNS, and
 * instantiates classes from this assembly inside it, returning a remoting proxy. The first call to
 * CreateNetworkSandboxedClass builds the domain, and later calls reuse it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;

namespace Sandboxer
{
	class Sandboxer
	{		
		static AppDomain networkDomain;
		static void SetupNetworkSandbox()
		{
			AppDomainSetup domaininfo = new AppDomainSetup();
			// The base directory is the executing assembly's folder, so the sandbox can load that
			// same assembly.
			domaininfo.ApplicationBase = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			PermissionSet ps = new PermissionSet(PermissionState.None);
			ps.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
			ps.AddPermission(new SocketPermission(PermissionState.Unrestricted));
			ps.AddPermission(new DnsPermission(PermissionState.Unrestricted));
			networkDomain = AppDomain.CreateDomain("NetworkSandbox", null, domaininfo, ps);
		}
		public static System.Object CreateNetworkSandboxedClass(String fullClassName)
        {
            if (networkDomain == null)
                SetupNetworkSandbox();
			// The class must derive from MarshalByRefObject, or this cast fails.
			var retval = (System.MarshalByRefObject)networkDomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, fullClassName);
			((ILease)retval.GetLifetimeService()).Renew(TimeSpan.FromDays(365 * 100));
			return retval;
		}
	}
}
