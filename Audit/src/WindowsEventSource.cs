/*
 * Watches the Windows event log channels listed in Audit.WindowsEventSource.xml and turns matching
 * records into AuditLogEntry objects. Start builds one XPath query per EventSource node and
 * subscribes an EventLogWatcher to it. GetMissedEvents reads the same channels for records newer
 * than a given time. Both paths go through ProcessEvent, which fills the base fields and applies
 * the channel's DefaultEvent properties and then the event's own properties from the config. It
 * raises the entry only if its severity reaches MinimumSeverityLevel. eventConfig is shared: Start
 * and GetMissedEvents reload it, and ProcessEvent reads it for every record.
 */
using Microsoft.Win32;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Ixvera.Ctlrsvc.Audit;
using Ixvera.Ctlrsvc.Aa2.src;

internal class WindowsEventSource : AuditEventSource
{
    const string eventConfigFile = "Audit.WindowsEventSource.xml";
    XmlDocument eventConfig = new XmlDocument();
    /// <summary>
    /// Filled by Start, and emptied by Stop after each watcher is disabled and disposed.
    /// </summary>
    List<EventLogWatcher> watchers = new List<EventLogWatcher>();

    override protected void Stop()
    {
        foreach (EventLogWatcher watcher in watchers)
        {
            // Disabling first stops further EventRecordWritten callbacks before the subscription
            // is freed. Clearing the list lets a later Start begin empty.
            watcher.Enabled = false;
            watcher.Dispose();
        }
        watchers.Clear();
    }

    override public void GetMissedEvents(DateTime since)
    {
        // MinValue means no earlier time is known, so nothing is replayed.
        if (since == DateTime.MinValue)
        {
            return;
        }

        eventConfig.Load(eventConfigFile);
        foreach (XmlNode sourceNode in eventConfig.DocumentElement.SelectNodes("EventSource"))
        {
            string queryString = createQueryString(sourceNode, since);
            // Each EventSource node needs a channel attribute, otherwise InnerText is read from
            // null and this throws.
            EventLogQuery query = new EventLogQuery(sourceNode.Attributes["channel"].InnerText, PathType.LogName, queryString);

            try
            {
                using (EventLogReader reader = new EventLogReader(query))
                for (EventRecord eventRecord = reader.ReadEvent(); eventRecord != null; eventRecord = reader.ReadEvent())
                {
                    ProcessEvent(eventRecord);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied on one channel is traced, and the loop moves on to the next
                // channel. Other exceptions propagate to the caller.
                Dus.Trace1($"ERROR: Not allowed to read {queryString}");
                continue;
            }
        }
    }

    override protected void Start()
    {
        eventConfig.Load(eventConfigFile);
        foreach (XmlNode sourceNode in eventConfig.DocumentElement.SelectNodes("EventSource"))
        {
            // Passing MinValue leaves out the time condition, so the watcher only filters by
            // provider and event ID.
            string queryString = createQueryString(sourceNode, DateTime.MinValue);
            EventLogQuery query = new EventLogQuery(sourceNode.Attributes["channel"].InnerText, PathType.LogName, queryString);

            EventLogWatcher watcher = new EventLogWatcher(query);
            watcher.EventRecordWritten += Watcher_EventRecordWritten;
            try
            {
                // Enabling can fail for lack of rights. The watcher is still added to the list, so
                // Stop disposes it anyway.
                watcher.Enabled = true;
            }
            catch (UnauthorizedAccessException)
            {
                Dus.Trace1($"ERROR: Not allowed to subscribe to {queryString}");
            }
            watchers.Add(watcher);
        }
    }

    protected string createQueryString(XmlNode sourceNode, DateTime since)
    {
        StringBuilder queryBuilder = new StringBuilder();
        XmlAttribute providerAttribute = sourceNode.Attributes["provider"];
        if (providerAttribute != null)
        {
            queryBuilder.AppendFormat("*[System[Provider[@Name='{0}'] and (", providerAttribute.InnerText);
        }
        else
        {
            queryBuilder.Append("*[System[(");
        }
        int counter = 0;
        foreach (XmlNode eventNode in sourceNode.SelectNodes("EventList/Event"))
        {
            // The counter puts " or " before every ID except the first.
            if (++counter > 1) queryBuilder.Append(" or ");
            queryBuilder.AppendFormat("EventID={0}", eventNode.Attributes["id"].InnerText);
        }
        if (since != DateTime.MinValue)
        {
            // The round-trip "O" format writes the full date and time with fractional seconds. The
            // closing ")]]]" also ends the ID group and the System block.
            queryBuilder.AppendFormat(") and TimeCreated[@SystemTime>'{0}']]]", since.ToString("O"));
        }
        else
        {
            queryBuilder.Append(")]]");
        }

        return queryBuilder.ToString();
    }

    /// <summary>
    /// Returns Ignore when NewTime and OldTime differ by less than 5 seconds in either direction,
    /// and Low otherwise. For example, a change from 10:00:00 to 10:00:03 is 3 s and gives Ignore,
    /// while 10:00:00 to 09:59:50 is 10 s and gives Low. Missing or unparsable times also give Low.
    /// </summary>
    private string customFunction_TimeDeltaInsignificant(XmlDocument eventXml)
    {
        try
        {
            string newTimeString = eventXml.SelectSingleNode("//Event/EventData/Data[@Name='NewTime']").InnerText;
            string oldTimeString = eventXml.SelectSingleNode("//Event/EventData/Data[@Name='OldTime']").InnerText;
            DateTime newTime = DateTime.Parse(newTimeString);
            DateTime oldTime = DateTime.Parse(oldTimeString);
            TimeSpan diff = newTime - oldTime;

            if (Math.Abs(diff.TotalSeconds) < 5)
            {
                return AuditLogEntry.SeverityValue.Ignore.ToString();
            }
        }
        catch (Exception) { }

        return AuditLogEntry.SeverityValue.Low.ToString();
    }

    /// <summary>
    /// Returns Critical only when Profiles has bit 0x4 set, SettingType is 1 and the value string
    /// is exactly "No". For example, Profiles 6 passes the bit test and Profiles 3 does not. Any
    /// missing or non-numeric field yields Ignore.
    /// </summary>
    private string customFunction_CheckFirewallDisabled(XmlDocument eventXml)
    {
        try
        {
            int profilesValue = Int32.Parse(eventXml.SelectSingleNode("//Event/EventData/Data[@Name='Profiles']").InnerText);
            int settingType = Int32.Parse(eventXml.SelectSingleNode("//Event/EventData/Data[@Name='SettingType']").InnerText);
            string settingValue = eventXml.SelectSingleNode("//Event/EventData/Data[@Name='SettingValueString']").InnerText;

            if (((profilesValue & 0x4) != 0) && settingType == 1 && "No".Equals(settingValue))
            {
                return AuditLogEntry.SeverityValue.Critical.ToString();
            }
        }
        catch (Exception) { }

        return AuditLogEntry.SeverityValue.Ignore.ToString();
    }

    /// <summary>
    /// For each Property node, the sources are tried in a fixed order: xpath, value, regex,
    /// formatMessage, then customFunction. A later source that produces a value overwrites an
    /// earlier one. xpath and regex only count when they find something, and an unknown function
    /// name changes nothing. The final non-null string is set by reflection, so the target property
    /// must accept a string. eventConfigNode must not be null.
    /// </summary>
    private void ApplyEventProperties(ref AuditLogEntry auditEvent, XmlNode eventConfigNode, string eventDescription, string[] eventProperties, XmlDocument eventXml)
    {
        System.Type auditEventType = auditEvent.GetType();

        foreach (XmlNode propertyConfigNode in eventConfigNode.SelectNodes("Property"))
        {
            string propertyName = propertyConfigNode.Attributes["name"].InnerText;
            string propertyValue = null;
            XmlNode xpathExpression = propertyConfigNode.Attributes["xpath"];
            XmlNode valueConstant = propertyConfigNode.Attributes["value"];
            XmlNode valueRegex = propertyConfigNode.Attributes["regex"];
            XmlNode valueFormat = propertyConfigNode.Attributes["formatMessage"];
            XmlNode customFunction = propertyConfigNode.Attributes["customFunction"];

            if (xpathExpression != null)
            {
                XmlNode resultNode = eventXml.SelectSingleNode(xpathExpression.InnerText);
                if (resultNode != null)
                {
                    propertyValue = resultNode.InnerText;
                }
            }

            if (valueConstant != null)
            {
                propertyValue = valueConstant.InnerText;
            }

            if (valueRegex != null)
            {
                // Only capture group 1 is used, so the pattern needs a group. Singleline lets "."
                // match across the line breaks of multi-line descriptions.
                Match regexMatch = Regex.Match(eventDescription, valueRegex.InnerText, RegexOptions.Singleline);
                if (regexMatch.Success)
                {
                    propertyValue = regexMatch.Groups[1].Value;
                }
            }

            if (valueFormat != null)
            {
                // Placeholders index eventProperties, where {0} is the filler, so "{1} on {2}"
                // inserts the first and second event properties.
                propertyValue = String.Format(valueFormat.InnerText, eventProperties);
            }

            if (customFunction != null)
            {
                switch (customFunction.InnerText)
                {
                    case "TimeDeltaInsignificant":
                        propertyValue = customFunction_TimeDeltaInsignificant(eventXml);
                        break;
                    case "CheckFirewallDisabled":
                        propertyValue = customFunction_CheckFirewallDisabled(eventXml);
                        break;
                    default:
                        break;
                }
            }

            if (propertyValue != null)
            {
                // The lookup is by exact public property name. An unknown name is skipped
                // silently.
                PropertyInfo propertyInfo = auditEventType.GetProperty(propertyName);
                if (propertyInfo != null)
                {
                    propertyInfo.SetValue(auditEvent, propertyValue);
                }
            }
        }
    }

    private void ProcessEvent(EventRecord evt)
    {
        Dus.Trace2($"Received event {evt.Id} from channel {evt.LogName}");
        string eventDescription = evt.FormatDescription();

        // Parse XML document
        XmlDocument eventXmlDocument = new XmlDocument();
        // Turning namespaces off lets plain paths such as //Event/EventData/Data match the event
        // XML without a namespace manager. DTDs are refused.
        using (XmlTextReader reader = new XmlTextReader(new StringReader(evt.ToXml())) { Namespaces = false, DtdProcessing = DtdProcessing.Prohibit }) 
        {
            eventXmlDocument.Load(reader);
        }

        // Create event description parameters
        string[] descriptionParams = new string[evt.Properties.Count+1];
        int paramCounter = 0;
        descriptionParams[paramCounter++] = "unused";
        foreach (EventProperty property in evt.Properties)
        {
            descriptionParams[paramCounter++] = property.Value.ToString();
        }

        // A record without a creation time is stamped with the local current time.
        DateTime timeCreated = evt.TimeCreated.HasValue ? evt.TimeCreated.Value : DateTime.Now;
        var auditEvent = new AuditLogEntry(AuditEventIdEx.Extended)
        {
            TimeStamp = timeCreated,
            Severity = AuditLogEntry.SeverityValue.Low,
            ExtendedEventId = evt.Id.ToString(),
            EventGroup = evt.LogName,
        };

        // Apply default properties for this log, if specified
        string defaultEventConfigPath = String.Format("EventSource[@channel='{0}']/DefaultEvent", evt.LogName);
        // The DefaultEvent node is optional, and when it is present it is applied first so
        // event-specific rules can override it.
        XmlNode defaultEventConfigNode = eventConfig.DocumentElement.SelectSingleNode(defaultEventConfigPath);
        if (defaultEventConfigNode != null) 
        {
            ApplyEventProperties(ref auditEvent, defaultEventConfigNode, eventDescription, descriptionParams, eventXmlDocument);
        }

        // Apply event specific properties
        string eventConfigPath = String.Format("EventSource[@channel='{0}']/EventList/Event[@id='{1}']", evt.LogName, evt.Id);
        XmlNode eventConfigNode = eventConfig.DocumentElement.SelectSingleNode(eventConfigPath);
        // Queries only select IDs listed in the config, so this node is expected to exist for
        // every received record.
        ApplyEventProperties(ref auditEvent, eventConfigNode, eventDescription, descriptionParams, eventXmlDocument);

        // Entries below the configured minimum severity, for example those a custom function set
        // to Ignore, are dropped here.
        if (auditEvent.Severity >= MinimumSeverityLevel)
        {
            OnAuditEventAdded(auditEvent);
        }
    }

    private void Watcher_EventRecordWritten(object sender, EventRecordWrittenEventArgs arg)
    {
        // A notification without a record carries no event to process and is skipped.
        if (arg.EventRecord == null)
        {
            return;
        }

        ProcessEvent(arg.EventRecord);
    }
}
