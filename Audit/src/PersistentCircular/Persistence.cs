/*
 * Stores objects as XML files with XmlSerializer and reads them back. PersistentAdministration
 * keeps two event counters and the last delete reason. Load returns null when the XML cannot be
 * deserialized, but a missing or unreadable file still throws from the open.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace PersistentCircular
{
    [Serializable]
    public class PersistentAdministration : PersistableObject
    {
        public uint NumberOfDeletedEventsOnFile { get; set; }
        public uint NumberOfExportedEventsOnFile { get; set; }
        public DeleteReason LastDeleteReason { get; set; }
    }

    public class PersistableObject
    {
        public static T Load<T>(string fileName) where T : PersistableObject, new()
        {
            T returnValue = null;

            using (FileStream stream = File.OpenRead(fileName))
            {
                try
                {
                    // Any deserialization exception is swallowed, so a corrupt or mismatched file
                    // gives null rather than an error.
                    returnValue = new XmlSerializer(typeof(T)).Deserialize(stream) as T;
                }
                catch (Exception)
                {
                }
            }

            return returnValue;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. T selects the serializer, so it should be
        /// the object's own type, because a derived type unknown to that serializer makes Serialize
        /// throw.
        /// </summary>
        public void Save<T>(string fileName) where T : PersistableObject
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, this);
                stream.Flush();
            }
        }
    }
}
