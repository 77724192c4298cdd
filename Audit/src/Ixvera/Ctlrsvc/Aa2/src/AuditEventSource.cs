/*
 * Abstract base for audit event producers. Setting Enabled to a new value calls Start or Stop
 * once, and assigning the value it already has does nothing. Subclasses pass each entry they
 * produce to OnAuditEventAdded, which raises AuditEventAdded with this source as sender.
 */
using System;
using Ixvera.Ctlrsvc.Audit;

namespace Ixvera.Ctlrsvc.Aa2.src
{
    internal abstract class AuditEventSource
    {
        public event AuditEventAddedEventHandler AuditEventAdded;

        public AuditLogEntry.SeverityValue MinimumSeverityLevel { get; set; } = AuditLogEntry.SeverityValue.Low;

        private bool enabled = false;
        public bool Enabled
        {
            get { return this.enabled; }
            set
            {
                if ( this.enabled != value )
                {
                    this.enabled = value;
                    if ( this.enabled )
                        this.Start();
                    else
                        this.Stop();
                }
            }
        }

        protected abstract void Start();
        protected abstract void Stop();
        public abstract void GetMissedEvents( DateTime since );

        protected void OnAuditEventAdded( AuditLogEntry auditEvent )
        {
            this.AuditEventAdded( this, auditEvent );
        }
    }
}
