// Stand-in for the controller's settings registry (a host part): the interface its clients use.
// The registry is a tree of resources, each of a type (a Resources value) and holding attributes
// (by Attributes id) and child resources. PersistConnector.Connect() gives the one in-process store,
// loaded from PersistSeed.xml beside this assembly; it is kept in memory only.
using System.Collections.Generic;

namespace Ixvera.IFace.Persisti
{
    public enum AccessType
    {
        D,
        Read_Only,
        Full_Access,
    }

    public enum BackupType
    {
        Local,
        Backup,
    }

    public class ResourceProperties
    {
        public bool DynamicList { get; set; }
        public BackupType Backup { get; set; }
        public bool Temporary { get; set; }
        public AccessType Access { get; set; }
    }

    public class AttributeProperties
    {
        public AccessType Access { get; set; }
        public BackupType Backup { get; set; }
        public bool Temporary { get; set; }
        public bool Notification { get; set; }
        public bool Secret { get; set; }
    }

    /// <summary>
    /// An attribute to create; Value is taken unconverted (see IResource.SetStringAttributeUnconverted).
    /// </summary>
    public class AttributeItem
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public AttributeProperties Properties { get; set; }
    }

    /// <summary>
    /// One attribute change: its id, and its value when that is a number (enums included).
    /// </summary>
    public class NotifyAttributeData
    {
        public int Id { get; set; }
        public int? IntValue { get; set; }
    }

    public interface INotifyAttribute
    {
        void AttributeChanged(NotifyAttributeData data);
    }

    /// <summary>
    /// A resource of the tree. Reading a missing attribute gives null, 0 or false; writing one
    /// creates it. An enum-valued attribute is kept as its number: read unconverted it gives the
    /// member's name, read as int or string the number.
    /// </summary>
    public interface IResource
    {
        string GetStringAttribute(int attributeId);
        string GetStringAttributeSecret(int attributeId);
        int GetIntAttribute(int attributeId);
        bool GetBooleanAttribute(int attributeId);
        bool SetStringAttribute(int attributeId, string value);
        bool SetStringAttributeSecret(int attributeId, string value);
        bool SetIntAttribute(int attributeId, int value);
        bool SetBooleanAttribute(int attributeId, bool value);

        /// <summary>
        /// Takes an enum member's name, digits, or REM_TRUE / REM_FALSE (stored 1 / 0); false when
        /// the value names no member of the attribute's enum.
        /// </summary>
        bool SetStringAttributeUnconverted(int attributeId, string value);
        bool SetStringAttributeUnconvertedSecret(int attributeId, string value);
        bool HasAttribute(int attributeId);

        /// <summary>
        /// False when the attribute exists already or its value does not convert.
        /// </summary>
        bool CreateAttribute(AttributeItem attribute);
        bool DeleteAttribute(int attributeId);

        /// <summary>
        /// The first child of that type, or null.
        /// </summary>
        IResource GetChildResource(int resourceType);

        /// <summary>
        /// Follows a path of type names (or numbers) from this resource, e.g. "RES_AA/RES_LIST_EMAILS".
        /// </summary>
        IResource GetChildResourceByPath(string path, out bool found);
        IResource GetChildResourceByAttributeValue(int attributeId, string value, out bool found);

        /// <summary>
        /// As GetChildResourceByAttributeValue, comparing with the unconverted value.
        /// </summary>
        IResource GetChildResourceByUnconvertedAttributeValue(int attributeId, string value, ref bool found);
        List<IResource> GetAllChildResources();
        bool HasChildResource(int resourceType);
        IResource CreateChildResource(int resourceType, ResourceProperties properties, out bool created);

        /// <summary>
        /// Attaches a resource made by IServerSession.CreateResource.
        /// </summary>
        bool AddChildResource(IResource child);
        bool RemoveChildResource(IResource child);

        /// <summary>
        /// Removes every child whose attribute has this value; false when none had.
        /// </summary>
        bool RemoveChildResourceByAttributeValue(int attributeId, string value);
        bool ReplaceChildResource(IResource oldChild, IResource newChild);
        void RemoveAllChildResources();

        /// <summary>
        /// The subscriber hears every write of an attribute of this resource, on the writer's thread.
        /// </summary>
        void SubscribeAttributeChanged(INotifyAttribute subscriber);
        void UnsubscribeAttributeChanged(INotifyAttribute subscriber);
    }

    /// <summary>
    /// A client's session; unusable after UnregisterClient.
    /// </summary>
    public interface IServerSession
    {
        IResource GetRoot();
        IResource GetResourceByPath(string path, out bool found);

        /// <summary>
        /// A new resource outside the tree, to be attached with IResource.AddChildResource.
        /// </summary>
        IResource CreateResource(int resourceType, ResourceProperties properties, out bool created);

        /// <summary>
        /// Reads one attribute by "rem:/RES_.../RES_.../ATTR_NAME".
        /// </summary>
        string GetStringAttributeByPathUnconverted(string path, out bool found);
        bool SetStringAttributeByPathUnconverted(string path, string value);
        void UnregisterClient();
    }

    public interface IPersist
    {
        IServerSession RegisterClient(string name);
    }

    public static class PersistConnector
    {
        public static IPersist Connect()
        {
            return PersistStore.Instance;
        }
    }
}
