/*
 * Writes audit entries to a persistent circular queue and serves them for XML export and to a live
 * exporter. The constructor opens the queue, logs a start event and sets up live export, which is
 * set up again each time the settings raise LiveExportConfigured. LogEntry drops near-identical
 * repeats and any entry after LogStopEvent, and logs a Full event once per logger when the queue
 * reports it filled. ResolveEntry fills in host name and address, and DNS lookups pause after
 * failures. Writing, clearing and saving share one lock; export reads use another.
 */
using System;
using Ixvera.Proglibs.Dus;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using PersistentCircular;
using Sandboxed;
using NetworkAccess = Sandboxed.NetworkAccess;
using System.Net;
using Ixvera.Ctlrsvc.Aa2.src;

namespace Ixvera.Ctlrsvc.Audit
{
	public class AuditLogger
	{
		private readonly AuditSettings Settings;
		private readonly CosyBridge Cosy;

		public NetworkAccess NetAccess { get; private set; }

		// for reading from audit log
		private object readerLock = new object();

		// for logging audit events
		private object writerLock = new object();

		/// <summary>
		/// Opened with maxEntries for both size arguments; its StartupMode reports how the previous
		/// run ended.
		/// </summary>
		private PersistentCircularQueue eventQueue;
		/// <summary>
		/// Set by LogStopEvent; after that LogEntry ignores every call.
		/// </summary>
		private bool loggingStopped;
		private LiveExport liveExporter;
        /// <summary>
        /// Only entries actually added become the reference, so repeats within 2500 ms of the
        /// stored entry are all dropped.
        /// </summary>
        private AuditLogEntry lastEventLogged;
        /// <summary>
        /// Limits the Full event to one per logger instance.
        /// </summary>
        private bool loggedFullEventThisSession = false;

        public AuditLogger(AuditSettings settings, CosyBridge cosy, String path, int maxEntries)
		{
			Settings = settings;
			Cosy = cosy;

			// create persistent log queue
			eventQueue = new PersistentCircularQueue( path, (uint) maxEntries, (uint) maxEntries );
			// Logged before live export is set up; LogEntry only writes to the queue and doesn't
			// use the exporter.
			LogStartEvent();

			// create liveExporter and configure it
			NetAccess = (NetworkAccess)Sandboxer.Sandboxer.CreateNetworkSandboxedClass( "Sandboxed.NetworkAccess" );
			Settings.LiveExportConfigured += Settings_LiveExportConfigured;
			Dus.Trace2( "Created audit logger" );
			liveExporter = new LiveExport( this );
			ConfigureLiveExport();
        }

        private void ConfigureLiveExport()
        {
            // When enabling, the firewall is configured before the exporter is reconfigured and
            // enabled; when disabling, the exporter stops before the firewall is updated.
            if ( Settings.mCurrent.LiveExportEnabled )
            {
                Cosy.ConfigureFirewall( Settings.mCurrent );
                liveExporter.Reconfigure( Settings.mCurrent.LiveExportHostName, Settings.mCurrent.LiveExportPort, Settings.mCurrent.LiveExportProtocol );
                liveExporter.Enable = true;
            }
            else
            {
                liveExporter.Enable = false;
                Cosy.ConfigureFirewall( Settings.mCurrent );
            }
        }

        private void Settings_LiveExportConfigured( object sender, EventArgs e )
        {
            ConfigureLiveExport();
        }

        public void LogStartEvent()
		{
			// An uncontrolled shutdown of the previous run selects a separate start event; a
			// corrupted store logs the normal start plus a High LogCorrupted entry.
			AuditEventIdEx ev = (eventQueue.StartupMode == PersistentCircularQueue.StartMode.UncontrolledShutdown)
				? AuditEventIdEx.ServiceStartedUncontrolled : AuditEventIdEx.ServiceStarted;
			LogEntry( new AuditLogEntry( ev ) );

			if ( eventQueue.StartupMode == PersistentCircularQueue.StartMode.StorageCorrupted )
				LogEntry( new AuditLogEntry( AuditEventIdEx.LogCorrupted ) { Severity = AuditLogEntry.SeverityValue.High } );
		}

		public void LogStopEvent()
		{
			// stop liveExporter
            liveExporter.Enable = false;
            // log event
            LogEntry( new AuditLogEntry( AuditEventIdEx.ServiceStopped ) );
            // Set after the stop event is logged so that event itself is not ignored.
            loggingStopped = true;
		}

		public void LogEntry( AuditLogEntry entry )
		{
			if ( loggingStopped )
			{
				Dus.Trace2( "WARNING: An event was logged after the service was stopped - ignored" );
				return;
			}

			// log event to file
			bool gotFull = false;
			lock ( writerLock )
            {
                // Repeats of the last stored entry within 2500 ms are dropped, as judged by
                // IsDuplicateOf.
                if ( !entry.IsDuplicateOf( this.lastEventLogged, 2500 ) )
                {
                    this.eventQueue.addEntry( entry, ref gotFull );
                    this.lastEventLogged = entry;
                }
			}

			// if we got the log filling up event, log it
			if ( gotFull && !loggedFullEventThisSession )
			{
                // Set before the recursive call so that call, which may report full again, logs no
                // second Full event; the Full entry goes through the same duplicate check.
                this.loggedFullEventThisSession = true;
				LogEntry( new AuditLogEntry( AuditEventIdEx.Full ) { Severity = AuditLogEntry.SeverityValue.High } );
			}
		}

        internal void ResolveAndLogEntry( AuditLogEntry entry, string hostAddress )
        {
            ResolveEntry( ref entry, hostAddress );
            LogEntry( entry );
        }

        /// <summary>
        /// Empty input clears both fields. Localhost or this machine's name sets HostName to
        /// "localhost" with no address. An IP literal sets the address and, unless DNS is paused, a
        /// reverse-looked-up name. Any other text becomes the name and, unless paused, is resolved
        /// to an address. A null lookup result counts as a failure.
        /// </summary>
        internal void ResolveEntry( ref AuditLogEntry entry, string hostAddress )
        {
            if ( String.IsNullOrEmpty( hostAddress ) )
            {
                entry.HostName = null;
                entry.HostAddress = null;
                return;
            }

            // Special treatment for localhost, don't even bother trying to lookup
            if ( hostAddress.Equals( "localhost", StringComparison.OrdinalIgnoreCase )
                || hostAddress.Equals( Dns.GetHostName(), StringComparison.OrdinalIgnoreCase ) )
            {
                entry.HostName = "localhost";
                entry.HostAddress = null;
                return;
            }

            // Try parse Parameter to IP Address
            IPAddress hostIP;
            if ( IPAddress.TryParse( hostAddress, out hostIP ) )
            {
                // Parameter is an IPAddress
                entry.HostAddress = hostIP;
                entry.HostName = null;
                // try DNS lookup
                if ( DnsResolverEnabled )
                {
                    entry.HostName = NetAccess.resolveDns( hostIP );
                    ManageDnsSilence( entry.HostName == null );
                }
            }
            else
            {
                // Parameter is a name of a host
                entry.HostName = hostAddress;
                entry.HostAddress = null;
                // try DNS lookup
                if ( DnsResolverEnabled )
                {
                    entry.HostAddress = NetAccess.resolveDns( hostAddress );
                    ManageDnsSilence( entry.HostAddress == null );
                }
            }
        }

        private DateTime mDnsSilenceEnd = DateTime.MinValue;
        private double mDnsSilenceMinutes = 0.5; // first interval is 30 seconds 
        /// <summary>
        /// A failure pauses lookups for the current interval, which then grows by one minute, so
        /// consecutive failures give pauses of 0.5, 1.5 and 2.5 minutes; a success removes the
        /// pause and resets the interval to 0.5 minutes.
        /// </summary>
        private void ManageDnsSilence( bool requestFailed )
        {
            if ( requestFailed )
            {
                // Start DNS SIlence Interval, increase by 60 seconds
                Dus.Trace1( $"DNS Failed, no more DNS lookups for {mDnsSilenceMinutes} minutes" );
                mDnsSilenceEnd = DateTime.Now.AddMinutes( mDnsSilenceMinutes );
                mDnsSilenceMinutes += 1.0;
            }
            else
            {
                // reset the DNS Silence Interval
                mDnsSilenceEnd = DateTime.MinValue;
                mDnsSilenceMinutes = 0.5;
            }
        }

        private bool DnsResolverEnabled
        {
            get
            {
                // With the end at MinValue, lookups are always allowed.
                return (DateTime.Now > mDnsSilenceEnd);
            }
        }

        public DateTime LastTimeStampPreviousSession
        {
            get
            {
                return eventQueue.LastTimeStampPreviousSession;
            }
        }

        /// <summary>
        /// Overwrites savePath with indented UTF-8 XML: an auditlog root with a schema location, a
        /// metadata element with host name and serial number, then the queue's events. Others can
        /// still read the file while it is written.
        /// </summary>
        public void SaveDocument(String savePath)
		{
			Dus.Trace2( "Saving audit logfile" );

			// write document
			using ( StreamWriter writer = new StreamWriter( File.Open( savePath, FileMode.Create, FileAccess.Write, FileShare.Read ), Encoding.UTF8 ) )
			{
				XmlWriterSettings xmlSettings = new XmlWriterSettings();
				xmlSettings.CloseOutput = true;
                xmlSettings.Indent = true;

				using ( XmlWriter xmlWriter = XmlWriter.Create( writer, xmlSettings ) )
				{

					xmlWriter.WriteStartDocument();

					xmlWriter.WriteStartElement( "auditlog" );
					xmlWriter.WriteAttributeString( "xsi", "noNamespaceSchemaLocation", "http://www.w3.org/2001/XMLSchema-instance", "auditlog.xsd" );

					// write metadata
					xmlWriter.WriteStartElement( "metadata" );
					xmlWriter.WriteElementString( "hostname", Settings.HostName );
					xmlWriter.WriteElementString( "serialnumber", Settings.SerialNumber );
					xmlWriter.WriteEndElement();

					// write all entries
					lock ( writerLock )
					{
						// Holding writerLock stops LogEntry and ClearLog from changing the queue
						// during the dump.
						eventQueue.writeEvents( xmlWriter );
					}

					xmlWriter.WriteEndElement();
				}
			}
		}

		public void ClearLog()
		{
			// clear event queue
			lock ( writerLock )
            {
                Dus.Trace2( "Clearing audit logfile" );
                eventQueue.clearAll();
            }

		}

		public AuditLogEntry getNextEventForExport()
		{
			// Export calls lock readerLock, not writerLock, so these locks do not order them
			// against logging or clearing.
			lock ( readerLock )
			{
				return eventQueue.getNextEventForExport();
			}
		}

		public void setExportSuccesful()
		{
			lock ( readerLock )
			{
				eventQueue.setExportSuccesful();
			}
		}
	}
}
