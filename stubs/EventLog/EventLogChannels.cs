// Stand-in for the host's Windows event log (System.Diagnostics.Eventing.Reader), which Mono lacks:
// an in-process store of channels, the query that selects records from it, and the call that
// writes a record into a channel as Windows would. Compiled into the audit assembly, where these
// types win over System.Core's (CS0436 is silenced).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    /// <summary>
    /// Understands only the form WindowsEventSource builds:
    /// *[System[Provider[@Name='X'] and (EventID=1 or EventID=2) and TimeCreated[@SystemTime>'time']]]
    /// where the provider and the time condition are optional. Any other query string throws
    /// ArgumentException. Channel and provider names compare exactly.
    /// </summary>
    public class EventLogQuery
    {
        static readonly Regex queryForm = new Regex(
            @"^\*\[System\[(?:Provider\[@Name='(?<provider>[^']*)'\] and )?" +
            @"\((?<ids>EventID=\d+(?: or EventID=\d+)*)\)" +
            @"(?: and TimeCreated\[@SystemTime>'(?<since>[^']*)'\])?\]\]$");

        internal string Channel { get; }
        internal string Provider { get; }
        internal HashSet<int> EventIds { get; } = new HashSet<int>();
        /// <summary>
        /// UTC; null when the query has no time condition.
        /// </summary>
        internal DateTime? CreatedAfter { get; }

        public EventLogQuery(string path, PathType pathType, string query)
        {
            Match match = queryForm.Match(query ?? "");
            if (!match.Success)
            {
                throw new ArgumentException($"Unsupported event query: {query}", nameof(query));
            }

            Channel = path;
            Provider = match.Groups["provider"].Success ? match.Groups["provider"].Value : null;
            foreach (string id in match.Groups["ids"].Value.Split(new[] { " or " }, StringSplitOptions.None))
            {
                EventIds.Add(Int32.Parse(id.Substring("EventID=".Length), CultureInfo.InvariantCulture));
            }
            if (match.Groups["since"].Success)
            {
                // SystemTime is UTC, so a time without an offset is taken as UTC; one with an
                // offset (the "O" format of a local time) is converted.
                CreatedAfter = DateTime.Parse(match.Groups["since"].Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
        }

        internal bool Matches(EventRecord record)
        {
            return record.LogName == Channel
                && (Provider == null || record.ProviderName == Provider)
                && EventIds.Contains(record.Id)
                && (CreatedAfter == null || record.SystemTime > CreatedAfter.Value);
        }
    }

    /// <summary>
    /// The channels of this process: every record written stays for the life of the process.
    /// Thread-safe.
    /// </summary>
    public static class EventLogChannels
    {
        static readonly object storeLock = new object();
        static readonly List<EventRecord> records = new List<EventRecord>();
        static readonly List<EventLogWatcher> watchers = new List<EventLogWatcher>();

        /// <summary>
        /// Writes a record into a channel as Windows would: created now, with the data items as
        /// its named EventData values in the given order. Enabled watchers whose query names the
        /// channel, provider and id are told of it.
        /// </summary>
        public static void Write(string channel, string provider, int eventId, params KeyValuePair<string, string>[] data)
        {
            EventRecord record;
            List<EventLogWatcher> listeners = new List<EventLogWatcher>();
            lock (storeLock)
            {
                // Taken under the lock so the store's order is also the order of creation times.
                record = new EventRecord(channel, provider, eventId, DateTime.UtcNow, data);
                records.Add(record);
                foreach (EventLogWatcher watcher in watchers)
                {
                    if (watcher.Query.Matches(record))
                    {
                        listeners.Add(watcher);
                    }
                }
            }
            foreach (EventLogWatcher watcher in listeners)
            {
                watcher.Deliver(record);
            }
        }

        internal static List<EventRecord> Select(EventLogQuery query)
        {
            lock (storeLock)
            {
                return records.FindAll(record => query.Matches(record));
            }
        }

        internal static void AddWatcher(EventLogWatcher watcher)
        {
            lock (storeLock)
            {
                watchers.Add(watcher);
            }
        }

        internal static void RemoveWatcher(EventLogWatcher watcher)
        {
            lock (storeLock)
            {
                watchers.Remove(watcher);
            }
        }
    }
}
