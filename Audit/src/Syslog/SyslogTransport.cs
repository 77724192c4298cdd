/*
 * Turns an audit entry into a syslog-style message and sends it over UDP or TCP through a
 * NetworkAccess object. CreateMessage maps the entry's severity to a syslog level and computes PRI
 * with the fixed Lpr facility. It then adds a timestamp and the local host name, appends the
 * entry's CEF text, and encodes the result as UTF-8. Each subclass's Send passes those bytes to
 * the matching NetworkAccess call, traces any failure reason and returns the success flag.
 */
using System;
using System.Globalization;
using System.Net;
using Ixvera.Proglibs.Dus;
using Ixvera.Ctlrsvc.Audit;

namespace Syslog
{
    abstract class SyslogTransport
    {
        /// <summary>
        /// The numeric values follow the syslog facility codes.
        /// </summary>
        public enum Facility
        {
            Kernel = 0,
            User = 1,
            Mail = 2,
            Daemon = 3,
            Auth = 4,
            Syslog = 5,
            Lpr = 6,
            News = 7,
            UUCP = 8,
            Cron = 9,
            Auth2 = 10,
            Ftp = 11,
            Ntp = 12,
            LogAudit = 13,
            LogAlert = 14,
            Cron2 = 15,
            Local0 = 16,
            Local1 = 17,
            Local2 = 18,
            Local3 = 19,
            Local4 = 20,
            Local5 = 21,
            Local6 = 22,
            Local7 = 23
        }
        /// <summary>
        /// The numeric values follow the syslog severity codes, where lower means more severe.
        /// </summary>
        public enum Level
        {
            Emergency = 0,
            Alert = 1,
            Critical = 2,
            Error = 3,
            Warning = 4,
            Notice = 5,
            Information = 6,
            Debug = 7
        }
        protected byte[] CreateMessage(AuditLogEntry entry)
        {
            SyslogTransport.Level level;
            // Ignore and Low both map to Information, and any unlisted severity also falls back to
            // Information.
            switch (entry.Severity)
            {
                case AuditLogEntry.SeverityValue.Ignore:
                case AuditLogEntry.SeverityValue.Low:
                    level = Level.Information;
                    break;
                case AuditLogEntry.SeverityValue.Medium:
                    level = Level.Warning;
                    break;
                case AuditLogEntry.SeverityValue.High:
                    level = Level.Error;
                    break;
                case AuditLogEntry.SeverityValue.Critical:
                    level = Level.Critical;
                    break;
                default:
                    level = Level.Information;
                    break;
            }
            // PRI is facility times 8 plus level. For example, Lpr (6) with a High entry mapped to
            // Error (3) gives 6*8+3 = 51, so the message starts with "<51>".
            int pri = ((int)Facility.Lpr) * 8 + ((int)level);
            // The header time is the local send time without a year, not the entry's TimeStamp,
            // with English month names whatever the culture.
            string message = $"<{pri}>{DateTime.Now.ToString("MMM dd HH:mm:ss", CultureInfo.InvariantCulture)} {Dns.GetHostName()} {entry.ToCEF()}";
            return System.Text.Encoding.UTF8.GetBytes(message);
        }
        public abstract bool Send(IPAddress serverAddress, int port, AuditLogEntry entry, Sandboxed.NetworkAccess netAccess);
    }

    class SyslogUdpTransport : SyslogTransport
    {
        public override bool Send(IPAddress serverAddress, int port, AuditLogEntry entry, Sandboxed.NetworkAccess netAccess)
        {
            // failureReason is only overwritten when the send fails.
            string failureReason = "";
            // Success here only means the datagram left the local socket, because UDP gives no
            // delivery confirmation.
            bool success = netAccess.sendUdp(serverAddress, port, CreateMessage(entry), ref failureReason);
            if (!success)
            {
                Dus.Trace2($"Failed to send over UDP: {failureReason}");
            }
            return success;
        }
    }

    class SyslogTcpTransport : SyslogTransport
    {
        public override bool Send(IPAddress serverAddress, int port, AuditLogEntry entry, Sandboxed.NetworkAccess netAccess)
        {
            string failureReason = "";
            // Each message gets its own connection, which sendTcp opens, writes once and closes.
            bool success = netAccess.sendTcp(serverAddress, port, CreateMessage(entry), ref failureReason);
            if (!success)
            {
                Dus.Trace2($"Failed to send over TCP: {failureReason}");
            }
            return success;
        }
    }
}
