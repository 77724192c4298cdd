using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.AA.Config.Connector
{
    /// <summary>
    /// Holds the singleton connector object
    /// </summary>
    public static class AAConfigurationConnector
    {
        /// <summary>
        /// Set once per process and cleared before it is set again; the asserts in the setter and
        /// clearer enforce this order.
        /// </summary>
        private static IPersistClient configuration;

        /// <summary>
        /// Gets a configuration
        /// </summary>
        /// <returns>The connector object</returns>
        public static IPersistClient GetAAConfiguration()
        {
            Dus.Trace3();
            // Callers must have called SetAAConfiguration first; a null here means the process was
            // not initialised or was already cleared.
            Dus.Assert(configuration != null, "Configuration connector is null");
            return configuration;
        }

        /// <summary>
        /// Sets the configuration connector object for this process
        /// </summary>
        /// <param name="config">The configuration object</param>
        public static void SetAAConfiguration(IPersistClient config)
        {   
            Dus.Trace2();
            // A second set without a clear in between trips this assert, so a connector is never
            // silently replaced.
            Dus.Assert(configuration == null, "Configuration connector isn't null");
            configuration = config;
            // Passing null trips this assert after the field has already been overwritten.
            Dus.Assert(configuration != null, "Configuration connector is null");
        }

        /// <summary>
        /// Clears the configuration connector object for this process
        /// </summary>
        public static void ClearAAConfiguration()
        {
            Dus.Trace2();
            // Clearing twice in a row trips this assert.
            Dus.Assert(configuration != null, "Configuration connector is already null");
            configuration = null;
        }
    }
}
