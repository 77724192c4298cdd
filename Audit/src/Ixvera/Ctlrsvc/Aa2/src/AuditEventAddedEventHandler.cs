/*
 * Declares the callback signature for telling subscribers which AuditLogEntry was added.
 */
using Ixvera.Ctlrsvc.Audit;

namespace Ixvera.Ctlrsvc.Aa2.src
{
    public delegate void AuditEventAddedEventHandler(object sender, AuditLogEntry auditEvent);
}
