// Stand-in for the host's Windows event log (System.Diagnostics.Eventing.Reader), which Mono lacks:
// the records of the in-process channel store (EventLogChannels.cs), and the reader and watcher
// that select them through an EventLogQuery.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    public sealed class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    /// <summary>
    /// One record of a channel, immutable once written.
    /// </summary>
    public class EventRecord
    {
        const string eventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";

        readonly KeyValuePair<string, string>[] data;

        internal EventRecord(string channel, string provider, int eventId, DateTime systemTime, KeyValuePair<string, string>[] data)
        {
            LogName = channel;
            ProviderName = provider;
            Id = eventId;
            SystemTime = systemTime;
            this.data = data;
            List<EventProperty> properties = new List<EventProperty>();
            foreach (KeyValuePair<string, string> item in this.data)
            {
                properties.Add(new EventProperty(item.Value ?? ""));
            }
            Properties = properties.AsReadOnly();
        }

        internal string ProviderName { get; }
        /// <summary>
        /// Creation time in UTC, as the event XML holds it.
        /// </summary>
        internal DateTime SystemTime { get; }

        public int Id { get; }
        public string LogName { get; }
        /// <summary>
        /// The EventData values in the order they were written.
        /// </summary>
        public IList<EventProperty> Properties { get; }
        /// <summary>
        /// Local time, as Windows gives it.
        /// </summary>
        public DateTime? TimeCreated
        {
            get { return SystemTime.ToLocalTime(); }
        }

        /// <summary>
        /// There are no provider message templates here: the description is one "Name: value"
        /// line per data item.
        /// </summary>
        public string FormatDescription()
        {
            StringBuilder description = new StringBuilder();
            foreach (KeyValuePair<string, string> item in data)
            {
                if (description.Length > 0)
                {
                    description.Append(Environment.NewLine);
                }
                description.AppendFormat("{0}: {1}", item.Key, item.Value);
            }
            return description.ToString();
        }

        /// <summary>
        /// The event XML: System (Provider, EventID, TimeCreated, Channel) and the named EventData
        /// values.
        /// </summary>
        public string ToXml()
        {
            StringBuilder xml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (XmlWriter writer = XmlWriter.Create(xml, settings))
            {
                writer.WriteStartElement("Event", eventNamespace);
                writer.WriteStartElement("System", eventNamespace);
                writer.WriteStartElement("Provider", eventNamespace);
                writer.WriteAttributeString("Name", ProviderName);
                writer.WriteEndElement();
                writer.WriteElementString("EventID", eventNamespace, Id.ToString(CultureInfo.InvariantCulture));
                writer.WriteStartElement("TimeCreated", eventNamespace);
                writer.WriteAttributeString("SystemTime", SystemTime.ToString("o", CultureInfo.InvariantCulture));
                writer.WriteEndElement();
                writer.WriteElementString("Channel", eventNamespace, LogName);
                writer.WriteEndElement();
                writer.WriteStartElement("EventData", eventNamespace);
                foreach (KeyValuePair<string, string> item in data)
                {
                    writer.WriteStartElement("Data", eventNamespace);
                    writer.WriteAttributeString("Name", item.Key);
                    writer.WriteString(item.Value ?? "");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return xml.ToString();
        }
    }

    /// <summary>
    /// Reads the records of the query's channel that match it, oldest first, as they were when
    /// the reader was made.
    /// </summary>
    public class EventLogReader : IDisposable
    {
        readonly List<EventRecord> results;
        int next;

        public EventLogReader(EventLogQuery eventQuery)
        {
            results = EventLogChannels.Select(eventQuery);
        }

        /// <summary>
        /// Null once all records have been read.
        /// </summary>
        public EventRecord ReadEvent()
        {
            lock (results)
            {
                return next < results.Count ? results[next++] : null;
            }
        }

        /// <summary>
        /// Ends the query; later reads give null.
        /// </summary>
        public void Dispose()
        {
            lock (results)
            {
                results.Clear();
            }
        }
    }

    public sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record)
        {
            EventRecord = record;
        }

        public EventRecord EventRecord { get; }
    }

    /// <summary>
    /// While enabled, raises EventRecordWritten for each matching record written to the channel.
    /// As on Windows, the event is raised on a thread-pool thread, one record at a time and in the
    /// order written. Disabling stops delivery of records not yet raised; a handler already
    /// running is not waited for.
    /// </summary>
    public class EventLogWatcher : IDisposable
    {
        readonly object watcherLock = new object();
        readonly Queue<EventRecord> pending = new Queue<EventRecord>();
        bool enabled;
        bool delivering;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            Query = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        internal EventLogQuery Query { get; }

        public bool Enabled
        {
            get
            {
                lock (watcherLock)
                {
                    return enabled;
                }
            }
            set
            {
                lock (watcherLock)
                {
                    if (enabled == value)
                    {
                        return;
                    }
                    enabled = value;
                    if (!enabled)
                    {
                        pending.Clear();
                    }
                }
                if (value)
                {
                    EventLogChannels.AddWatcher(this);
                }
                else
                {
                    EventLogChannels.RemoveWatcher(this);
                }
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }

        internal void Deliver(EventRecord record)
        {
            lock (watcherLock)
            {
                if (!enabled)
                {
                    return;
                }
                pending.Enqueue(record);
                if (delivering)
                {
                    return;
                }
                delivering = true;
            }
            ThreadPool.QueueUserWorkItem(_ => DeliverPending());
        }

        void DeliverPending()
        {
            while (true)
            {
                EventRecord record;
                lock (watcherLock)
                {
                    if (!enabled || pending.Count == 0)
                    {
                        delivering = false;
                        return;
                    }
                    record = pending.Dequeue();
                }
                EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record));
            }
        }
    }
}
