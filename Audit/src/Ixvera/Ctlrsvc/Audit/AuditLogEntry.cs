/*
 * Models one audit log record and converts it to and from XML and to a CEF line. Each entry has a
 * fixed event id and settable fields with defaults. The string twins of Severity, Timing and
 * HostAddress parse input leniently, so FromXml can assign raw attribute values without checking
 * them. Message is looked up from localized resources each time it is read, and both ToXml and
 * ToCEF use it. IsDuplicateOf compares entries by reflection within a time window.
 */
using System;
using System.Net;
using System.Xml;
using System.Reflection;
using Ixvera.Ctlrsvc.Audit;
using System.Resources;
using System.Text;
using System.Net.Sockets;
using Ixvera.Ctlrsvc.Aa2.src;

namespace Ixvera.Ctlrsvc.Audit
{
    public sealed class AuditLogEntry
    {
        private const string DefaultUser = "system";
        private const string DefaultEventGroup = "hcd";

        /// <summary>
        /// Set only by the constructor; FromXml maps unknown element names to Extended, so every
        /// parsed entry still has an id.
        /// </summary>
        private readonly AuditEventIdEx mAuditEventId;

        public string ExtendedEventId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string EventGroup { get; set; } = DefaultEventGroup;
        public string UserName { get; set; } = DefaultUser;
        public string UserGroup { get; set; }
        public SeverityValue Severity { get; set; } = SeverityValue.Medium;
        public string HostName { get; set; }
        public string DestinationUser { get; set; }
        public string Item { get; set; }
        public string ItemValue { get; set; }
        public TimingValue Timing { get; set; }
        public string Result { get; set; }
        public IPAddress HostAddress { get; set; }
        public string ServerTime { get; set; }

        public AuditEventIdEx EventId { get { return this.mAuditEventId; } }

        public string SeverityString
        {
            get { return this.Severity.ToString(); }
            set
            {
                SeverityValue outValue;
                // Parsing ignores case, so "high" becomes High; text that fails to parse, null, or
                // a number that is not a defined member such as "9" leaves the current severity,
                // which starts as Medium.
                if ( Enum.TryParse( value, ignoreCase: true, result: out outValue )
                    && Enum.IsDefined( typeof( SeverityValue ), outValue ) )
                {
                    this.Severity = outValue;
                }
            }
        }

        public string TimingString
        {
            get { return this.Timing.ToString(); }
            set
            {
                TimingValue outValue;
                // Same lenient rule as SeverityString: an absent or unknown value keeps the
                // current timing, which starts as Once (zero).
                if ( Enum.TryParse( value, ignoreCase: true, result: out outValue )
                    && Enum.IsDefined( typeof( TimingValue ), outValue ) )
                {
                    this.Timing = outValue;
                }
            }
        }

        public string HostAddressString
        {
            // Returns the literal text "null" rather than a null reference when no address is set.
            get { return (this.HostAddress == null ? "null" : this.HostAddress.ToString()); }
            set
            {
                IPAddress outValue;
                // The TryParse result is not checked: unparsable or null text sets HostAddress to
                // null and clears any earlier address.
                IPAddress.TryParse( value, out outValue );
                this.HostAddress = outValue;
            }
        }

        // generate log messages on the fly, as they depends on the language currently loaded
        public string Message
        {
            get
            {
                // Extended events use a key built from group and extended id, so group "abc" and
                // id "X1" give "Extended_abc_X1"; other events use the enum name. A missing
                // resource gives null, which ToXml skips and ToCEF turns into an empty string.
                if ( this.EventId == AuditEventIdEx.Extended )
                    return AuditEventMessagesEx.GetString( $"Extended_{this.EventGroup}_{this.ExtendedEventId}" );
                else
                    return AuditEventMessagesEx.GetString( this.EventId.ToString() );
            }
        }

        public AuditLogEntry( AuditEventIdEx auditEvent )
        {
            this.mAuditEventId = auditEvent;
            // Starts as local time; FromXml overwrites it with the parsed value.
            this.TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Entries are duplicates when their timestamps are at most acceptedTimeDifferenceMillis
        /// apart and all compared properties are equal; a null other is never a duplicate. With
        /// 2500, identical entries 2000 ms apart match, but entries 3000 ms apart do not.
        /// </summary>
        public bool IsDuplicateOf( AuditLogEntry other, double acceptedTimeDifferenceMillis )
        {
            if ( other == null )
                return false;   // we have nothing to compare to

            if ( Math.Abs( this.TimeStamp.Subtract( other.TimeStamp ).TotalMilliseconds ) > acceptedTimeDifferenceMillis )
                return false;

            // Covers EventId, Severity, Timing, HostAddress and the string fields; TimeStamp was
            // checked above, Message derives from other fields, and the ...String properties
            // mirror typed ones, so those are skipped.
            foreach ( PropertyInfo prop in this.GetType().GetProperties() )
            {
                // exceptions for compare, as we are not comparing strings
                if ( prop.Name != "TimeStamp" && prop.Name != "Message" && !prop.Name.EndsWith( "String" ) )
                {
                    object thisValue = prop.GetValue( this );
                    object otherValue = prop.GetValue( other );
                    // The reference check covers the same object and two nulls; boxed enums and
                    // IPAddress values fall through to Equals. A null only on this side counts as
                    // different.
                    if ( thisValue != otherValue )
                    {
                        if ( thisValue == null || !thisValue.Equals( otherValue ) )
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes an event element with datetime and severity, holding one child named after
        /// EventId. The child carries the non-default fields as attributes and, when
        /// generateMessage is true and a resource exists, the localized message as text. The writer
        /// is flushed at the end.
        /// </summary>
        public void ToXml( XmlWriter writer, bool generateMessage = false )
        {
            writer.WriteStartElement( "event" );
            // Quoting the colons keeps them literal whatever the culture's time separator; zzz
            // appends the local offset, such as +01:00.
            writer.WriteAttributeString( "datetime", $"{this.TimeStamp:yyyy-MM-ddTHH\':\'mm\':\'sszzz}" );
            writer.WriteAttributeString( "severity", this.SeverityString );
            writer.WriteStartElement( this.EventId.ToString() );

            // The default group is left out, as is Once timing below; FromXml keeps those same
            // defaults when the attributes are missing.
            if ( !string.IsNullOrEmpty( this.EventGroup ) && !this.EventGroup.Equals( DefaultEventGroup ) )
                writer.WriteAttributeString( "group", this.EventGroup );

            if ( !string.IsNullOrEmpty( this.ExtendedEventId ) )
                writer.WriteAttributeString( "extendedid", this.ExtendedEventId );

            if ( !string.IsNullOrEmpty( this.UserName ) )
                writer.WriteAttributeString( "username", this.UserName );

            if ( !string.IsNullOrEmpty( this.UserGroup ) )
                writer.WriteAttributeString( "usergroup", this.UserGroup );

            if ( !string.IsNullOrEmpty( this.Item ) )
                writer.WriteAttributeString( "item", this.Item );

            if ( !string.IsNullOrEmpty( this.ItemValue ) )
                writer.WriteAttributeString( "itemvalue", this.ItemValue );

            if ( !string.IsNullOrEmpty( this.HostName ) )
                writer.WriteAttributeString( "hostname", this.HostName );

            if ( !string.IsNullOrEmpty( this.DestinationUser ) )
                writer.WriteAttributeString( "destinationuser", this.DestinationUser );

            if ( this.HostAddress != null )
                writer.WriteAttributeString( "hostaddress", this.HostAddressString );

            if ( this.Timing != TimingValue.Once )
                writer.WriteAttributeString( "timing", this.TimingString );

            if ( !string.IsNullOrEmpty( this.Result ) )
                writer.WriteAttributeString( "result", this.Result );

            if ( !string.IsNullOrEmpty( this.ServerTime ) )
                writer.WriteAttributeString( "servertime", this.ServerTime );

            string msg = null;
            if ( generateMessage )
                msg = this.Message;

            if ( !string.IsNullOrEmpty( msg ) )
                writer.WriteString( msg );

            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.Flush();
        }

        /// <summary>
        /// Reads nodes until the first end element. The event element supplies datetime and
        /// severity, and each other element builds a new entry, so the last one read wins. Returns
        /// null if no such element is read.
        /// </summary>
        public static AuditLogEntry FromXml( XmlReader reader )
        {
            AuditLogEntry entry = null;

            // states for our reading loop and helper variables
            AuditEventIdEx auditEvent;
            string extendedEventId;
            // If datetime is missing or unparsable, TryParse sets this to DateTime.MinValue; the
            // current time remains only when no event element comes first.
            DateTime dateTime = DateTime.Now;
            string sev = "";

            // we need to loop through the nodes manually, as we have an unknown subnode that we do not want to read
            while ( reader.Read() && reader.NodeType != XmlNodeType.EndElement )
            {
                if ( reader.NodeType == XmlNodeType.Element )
                {
                    if ( reader.Name == "event" )
                    {
                        // read some default values
                        DateTime.TryParse( reader.GetAttribute( "datetime" ), out dateTime );
                        // Null when the attribute is absent; the SeverityString setter then leaves
                        // severity at Medium.
                        sev = reader.GetAttribute( "severity" );
                    }
                    else
                    {
                        // check if we know the event type, otherwise assume extended
                        if ( Enum.TryParse( reader.Name, out auditEvent ) )
                            extendedEventId = reader.GetAttribute( "extendedid" );
                        else
                        {
                            // This TryParse matches case exactly, so differently cased or unknown
                            // names are both kept as the extended id of an Extended entry; a known
                            // name takes its extended id from the extendedid attribute.
                            auditEvent = AuditEventIdEx.Extended;
                            extendedEventId = reader.Name;
                        }

                        entry = new AuditLogEntry( auditEvent )
                        {
                            TimeStamp = dateTime,
                            SeverityString = sev,
                            ExtendedEventId = extendedEventId,
                            UserName = reader.GetAttribute( "username" ),
                            UserGroup = reader.GetAttribute( "usergroup" ),
                            Item = reader.GetAttribute( "item" ),
                            ItemValue = reader.GetAttribute( "itemvalue" ),
                            HostName = reader.GetAttribute( "hostname" ),
                            DestinationUser = reader.GetAttribute( "destinationuser" ),
                            HostAddressString = reader.GetAttribute( "hostaddress" ),
                            TimingString = reader.GetAttribute( "timing" ),
                            Result = reader.GetAttribute( "result" ),
                            ServerTime = reader.GetAttribute( "servertime" )
                        };

                        // Assigned only when present, so the default group from the property
                        // initializer remains when the attribute is absent.
                        string group = reader.GetAttribute( "group" );
                        if ( group != null )
                            entry.EventGroup = group;
                    }
                }
            }
            return entry;
        }

        // returns true if we have any subnodes
        public static bool SkipXml( XmlReader reader )
        {
            // Advances past nodes until the first end element and reports whether any element
            // start was seen; self-closing children produce no end element, so they don't end the
            // loop. End of input also ends it.
            bool hasSubnodes = false;
            while ( reader.Read() )
            {
                XmlNodeType nodeType = reader.NodeType;
                if ( nodeType == XmlNodeType.Element )
                    hasSubnodes = true;
                else if ( nodeType == XmlNodeType.EndElement )
                    break;
            }
            return hasSubnodes;
        }

        // output in the log exchange format
        public string ToCEF()
        {
            // see https://kc.mcafee.com/resources/sites/MCAFEE/content/live/CORP_KNOWLEDGEBASE/78000/KB78712/en_US/CEF_White_Paper_20100722.pdf
            // severity is integer between 0..10
            int cef_severity = 1;
            // Ignore through Critical map to 0, 1, 3, 5 and 7; an undefined enum value keeps the
            // initial 1.
            switch ( Severity )
            {
                case SeverityValue.Ignore:
                    cef_severity = 0;
                    break;
                case SeverityValue.Low:
                    cef_severity = 1;
                    break;
                case SeverityValue.Medium:
                    cef_severity = 3;
                    break;
                case SeverityValue.High:
                    cef_severity = 5;
                    break;
                case SeverityValue.Critical:
                    cef_severity = 7;
                    break;
            }

            // A missing resource gives an empty name field instead of passing null to the escaper.
            string message = this.Message;
            if ( message == null )
                message = "";

            // Extended entries report their extended id, other entries the enum name; the header
            // field becomes group:event, for example "abc:ServiceStarted".
            string cef_event = this.EventId == AuditEventIdEx.Extended ? this.ExtendedEventId : this.EventId.ToString();

            // The fixed prefix holds format version, vendor, product and device version; signature
            // id, name and severity follow, separated by pipes, then space-separated key=value
            // extensions.
            StringBuilder sb = new StringBuilder( "CEF:0|Ixvera|PRISMAsync|1.0|" );
            sb.AppendFormat( "{0}:{1}|{2}|{3}|", EscapeCEFHeaderField( this.EventGroup ), EscapeCEFHeaderField( cef_event ), EscapeCEFHeaderField( message ), cef_severity );
            if ( !string.IsNullOrWhiteSpace( this.UserName ) )
                sb.AppendFormat( " suser={0}", EscapeCEFExtensionValue( this.UserName ) );
            if ( !string.IsNullOrWhiteSpace( this.UserGroup ) )
                sb.AppendFormat( " spriv={0}", EscapeCEFExtensionValue( this.UserGroup ) );
            if ( this.HostAddress != null )
            {
                // IPv4 uses the standard src key and IPv6 a labelled custom address field; an
                // address of any other family is omitted.
                switch ( this.HostAddress.AddressFamily )
                {
                    case AddressFamily.InterNetwork:
                        sb.AppendFormat( " src={0}", EscapeCEFExtensionValue( this.HostAddress.ToString() ) );
                        break;
                    case AddressFamily.InterNetworkV6:
                        sb.AppendFormat( " c6a2Label=sourceAddress c6a2={0}", EscapeCEFExtensionValue( this.HostAddress.ToString() ) );
                        break;
                }
            }
            if ( !string.IsNullOrWhiteSpace( this.HostName ) )
                sb.AppendFormat( " shost={0}", EscapeCEFExtensionValue( this.HostName ) );
            if ( !string.IsNullOrWhiteSpace( this.DestinationUser ) )
                sb.AppendFormat( " duser={0}", EscapeCEFExtensionValue( this.DestinationUser ) );
            // With a value, Item becomes the label of custom string 1 and ItemValue its content;
            // without one, Item alone goes into msg.
            if ( !string.IsNullOrWhiteSpace( this.Item ) )
            {
                if ( !string.IsNullOrWhiteSpace( this.ItemValue ) )
                    sb.AppendFormat( " cs1Label={0} cs1={1}", EscapeCEFExtensionValue( this.Item ), EscapeCEFExtensionValue( this.ItemValue ) );
                else
                    sb.AppendFormat( " msg={0}", EscapeCEFExtensionValue( this.Item ) );
            }
            // Result and server time are cut to 63 characters after escaping; the other extension
            // values are cut to 1023.
            if ( !string.IsNullOrWhiteSpace( this.Result ) )
                sb.AppendFormat( " outcome={0}", EscapeCEFExtensionValue( this.Result, 63 ) );
            if ( !string.IsNullOrWhiteSpace( this.ServerTime ) )
                sb.AppendFormat( " deviceCustomDate1Label=serverTime deviceCustomDate1={0}", EscapeCEFExtensionValue( this.ServerTime, 63 ) );
            // The key marks a session start, a session end or a single event (rt); the value is
            // milliseconds since the Unix epoch.
            string timeKey = "rt";
            if ( this.Timing == TimingValue.StartSession )
                timeKey = "start";
            else if ( this.Timing == TimingValue.EndSession )
                timeKey = "end";
            // A local or unspecified DateTime gets the local offset, so the epoch value is the
            // true instant; a UTC-kind timestamp gets offset zero.
            DateTimeOffset localTime = new DateTimeOffset( this.TimeStamp ); // will set it to local timezone
            sb.AppendFormat( " {0}={1}", timeKey, localTime.ToUnixTimeMilliseconds() );

            return sb.ToString();
        }

        private static string EscapeCEFHeaderField( string headerField )
        {
            // Backslashes are doubled first so the backslashes added before pipes are not doubled
            // again: a|b\c becomes a\|b\\c. The escaped text, not the input, is cut to 1023
            // characters.
            string escaped = headerField.Replace( "\\", "\\\\" ).Replace( "|", "\\|" ).Replace( "\0", "[0x00]" );
            if ( escaped.Length <= 1023 )
                return escaped;
            else
                return escaped.Substring( 0, 1023 );
        }

        /// <summary>
        /// Backslashes are escaped first, then equals signs, NUL and line breaks, so "a=b" becomes
        /// "a\=b"; pipes are left unchanged. The escaped result is cut to maxLength.
        /// </summary>
        private static string EscapeCEFExtensionValue( string extensionValue, int maxLength = 1023 )
        {
            // A "\r\n" pair becomes "\n", and a lone '\r' or '\n' becomes "\r" or "\n".
            string escaped = extensionValue.Replace( "\\", "\\\\" ).Replace( "=", "\\=" ).Replace( "\0", "[0x00]" )
                .Replace( "\r\n", "\\n" ).Replace( "\n", "\\n" ).Replace( "\r", "\\r" );
            if ( escaped.Length <= maxLength )
                return escaped;
            else
                return escaped.Substring( 0, maxLength );
        }

        /// <summary>
        /// Ignore through Critical in rising order; SeverityString accepts these names or their
        /// numbers, and ToCEF maps them to its own scale.
        /// </summary>
        public enum SeverityValue
        {
            Ignore = 0,
            Low = 1,
            Medium = 2,
            High = 3,
            Critical = 4
        }

        /// <summary>
        /// Once, the zero value, is the default and is omitted by ToXml; the session values pick
        /// the start or end key in ToCEF.
        /// </summary>
        public enum TimingValue
        {
            Once = 0,
            StartSession = 1,
            EndSession = 2
        }
    }
}
