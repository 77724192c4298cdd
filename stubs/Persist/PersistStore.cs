// Stand-in for the controller's settings registry (a host part): the in-process store behind
// PersistConnector. It loads its tree from PersistSeed.xml, keeps it in memory (a new process
// starts from the seed again) and guards it with one lock. Values are kept as strings: numbers
// and enum values as decimal digits, booleans as 1 or 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ixvera.ctlrsvc.Persist.Types;

namespace Ixvera.IFace.Persisti
{
    internal sealed class PersistStore : IPersist
    {
        private const string SeedFileName = "PersistSeed.xml";

        private static readonly Lazy<PersistStore> sInstance = new Lazy<PersistStore>(() => new PersistStore(FindSeedFile()));

        /// <summary>
        /// The enum each enum-valued attribute holds.
        /// </summary>
        private static readonly Dictionary<int, Type> sAttributeEnums = new Dictionary<int, Type>
        {
            { (int)Attributes.ATTR_USERNAME, typeof(RemUserNameEnum) },
            { (int)Attributes.ATTR_GROUP_TYPE, typeof(RemGroupNameEnum) },
            { (int)Attributes.ATTR_PRIVILEGE_ID, typeof(RemPrivilegeIdEnum) },
            { (int)Attributes.ATTR_AUTHENTICATION_MODE, typeof(RemAuthenticationModeTypeEnum) },
            { (int)Attributes.ATTR_SAM_BINDING_TYPE, typeof(RemLicenseBindingTypeEnum) },
            { (int)Attributes.ATTR_AUTHENTICATION_TYPE, typeof(RemDomainAuthenticationStrategyEnum) },
            { (int)Attributes.ATTR_ACCOUNTING_BEHAVIOUR, typeof(RemAccBehaviourEnum) },
            { (int)Attributes.ATTR_ACCOUNTING_VERIFICATION_LEVEL, typeof(RemBoolEnum) },
            { (int)Attributes.ATTR_ENABLED, typeof(RemBoolEnum) },
            { (int)Attributes.ATTR_JOBNAME_HIDING_ENABLED, typeof(RemBoolEnum) },
            { (int)Attributes.ATTR_USERNAME_HIDING_ENABLED, typeof(RemBoolEnum) },
            { (int)Attributes.ATTR_ACCOUNTING_UTF8_HEADER, typeof(RemBoolEnum) },
            { (int)Attributes.ATTR_ACCOUNTING_NEW_FILE, typeof(RemAccNewFileEnum) },
            { (int)Attributes.ATTR_ACCOUNTING_HEADER_FORMAT, typeof(RemAccHeaderFormatEnum) },
            { (int)Attributes.ATTR_PROTOCOL, typeof(RemChannelEnum) },
        };

        internal readonly object Lock = new object();
        internal readonly PersistResource Root;

        internal static PersistStore Instance
        {
            get { return sInstance.Value; }
        }

        private PersistStore(string seedFile)
        {
            Root = new PersistResource(this, 0);
            foreach (XElement element in XDocument.Load(seedFile).Root.Elements("Resource"))
            {
                Root.AddChildResource(LoadResource(element, seedFile));
            }
        }

        public IServerSession RegisterClient(string name)
        {
            return new PersistSession(this);
        }

        /// <summary>
        /// The stored form of a value written unconverted, or false when it names no member of the
        /// attribute's enum.
        /// </summary>
        internal static bool TryConvert(int attributeId, string value, out string stored)
        {
            stored = value;
            Type enumType;
            int number;
            if (value == "REM_TRUE" || value == "REM_FALSE")
            {
                stored = value == "REM_TRUE" ? "1" : "0";
            }
            else if (value != null && sAttributeEnums.TryGetValue(attributeId, out enumType)
                && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                if (!Enum.IsDefined(enumType, value))
                {
                    return false;
                }
                stored = Convert.ToInt32(Enum.Parse(enumType, value)).ToString(CultureInfo.InvariantCulture);
            }
            return true;
        }

        /// <summary>
        /// The unconverted form of a stored value: the member's name for an enum-valued attribute.
        /// </summary>
        internal static string Unconvert(int attributeId, string stored)
        {
            Type enumType;
            int number;
            if (stored != null && sAttributeEnums.TryGetValue(attributeId, out enumType)
                && int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                && Enum.IsDefined(enumType, number))
            {
                return Enum.GetName(enumType, number);
            }
            return stored;
        }

        internal static int? ToInt(string stored)
        {
            int number;
            if (int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return null;
        }

        /// <summary>
        /// A resource type or attribute id given by its name or its number.
        /// </summary>
        internal static bool TryParseId<TEnum>(string name, out int id)
        {
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                return true;
            }
            if (name != null && Enum.IsDefined(typeof(TEnum), name))
            {
                id = Convert.ToInt32(Enum.Parse(typeof(TEnum), name));
                return true;
            }
            return false;
        }

        private PersistResource LoadResource(XElement element, string seedFile)
        {
            int type;
            string typeName = (string)element.Attribute("type");
            if (!TryParseId<Resources>(typeName, out type))
            {
                throw new InvalidDataException($"{seedFile}: unknown resource type '{typeName}'");
            }
            var resource = new PersistResource(this, type);
            foreach (XElement attribute in element.Elements("Attribute"))
            {
                int id;
                string stored;
                string idName = (string)attribute.Attribute("id");
                string value = (string)attribute.Attribute("value");
                if (!TryParseId<Attributes>(idName, out id) || !TryConvert(id, value, out stored))
                {
                    throw new InvalidDataException($"{seedFile}: bad attribute '{idName}' = '{value}' on {typeName}");
                }
                resource.SetSeed(id, stored);
            }
            foreach (XElement child in element.Elements("Resource"))
            {
                resource.AddChildResource(LoadResource(child, seedFile));
            }
            return resource;
        }

        /// <summary>
        /// The seed ships beside this assembly; a test runner may have copied the assembly alone,
        /// so the application's base directory is tried too.
        /// </summary>
        private static string FindSeedFile()
        {
            string besideAssembly = Path.Combine(Path.GetDirectoryName(typeof(PersistStore).Assembly.Location), SeedFileName);
            string inBaseDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SeedFileName);
            string found = new[] { besideAssembly, inBaseDirectory }.FirstOrDefault(File.Exists);
            if (found == null)
            {
                throw new FileNotFoundException("Persist seed data not found beside " + besideAssembly, SeedFileName);
            }
            return found;
        }
    }

    internal sealed class PersistSession : IServerSession
    {
        private readonly PersistStore mStore;

        internal PersistSession(PersistStore store)
        {
            mStore = store;
        }

        public IResource GetRoot()
        {
            return mStore.Root;
        }

        public IResource GetResourceByPath(string path, out bool found)
        {
            return mStore.Root.GetChildResourceByPath(path, out found);
        }

        public IResource CreateResource(int resourceType, ResourceProperties properties, out bool created)
        {
            created = true;
            return new PersistResource(mStore, resourceType);
        }

        public string GetStringAttributeByPathUnconverted(string path, out bool found)
        {
            PersistResource resource;
            int attributeId;
            found = false;
            if (!ResolveAttributePath(path, out resource, out attributeId))
            {
                return null;
            }
            return resource.GetStringAttributeUnconverted(attributeId, out found);
        }

        public bool SetStringAttributeByPathUnconverted(string path, string value)
        {
            PersistResource resource;
            int attributeId;
            return ResolveAttributePath(path, out resource, out attributeId)
                && resource.SetStringAttributeUnconverted(attributeId, value);
        }

        public void UnregisterClient()
        {
        }

        /// <summary>
        /// Splits "rem:/RES_A/RES_B/ATTR_C" into the resource RES_A/RES_B and the attribute ATTR_C.
        /// </summary>
        private bool ResolveAttributePath(string path, out PersistResource resource, out int attributeId)
        {
            resource = null;
            attributeId = 0;
            if (path.StartsWith("rem:", StringComparison.Ordinal))
            {
                path = path.Substring("rem:".Length);
            }
            int lastSlash = path.TrimEnd('/').LastIndexOf('/');
            if (!PersistStore.TryParseId<Attributes>(path.Substring(lastSlash + 1), out attributeId))
            {
                return false;
            }
            bool found;
            resource = (PersistResource)mStore.Root.GetChildResourceByPath(lastSlash < 0 ? "" : path.Substring(0, lastSlash), out found);
            return found;
        }
    }

    internal sealed class PersistResource : IResource
    {
        private readonly PersistStore mStore;
        private readonly int mType;
        private readonly List<PersistResource> mChildren = new List<PersistResource>();
        private readonly Dictionary<int, string> mAttributes = new Dictionary<int, string>();
        private readonly List<INotifyAttribute> mSubscribers = new List<INotifyAttribute>();

        internal PersistResource(PersistStore store, int type)
        {
            mStore = store;
            mType = type;
        }

        #region Attributes

        public string GetStringAttribute(int attributeId)
        {
            lock (mStore.Lock)
            {
                string stored;
                mAttributes.TryGetValue(attributeId, out stored);
                return stored;
            }
        }

        /// <summary>
        /// The stand-in keeps no secrets from its own process: a secret value is kept as it is.
        /// </summary>
        public string GetStringAttributeSecret(int attributeId)
        {
            return GetStringAttribute(attributeId);
        }

        public int GetIntAttribute(int attributeId)
        {
            return PersistStore.ToInt(GetStringAttribute(attributeId)) ?? 0;
        }

        public bool GetBooleanAttribute(int attributeId)
        {
            return GetIntAttribute(attributeId) != 0;
        }

        internal string GetStringAttributeUnconverted(int attributeId, out bool found)
        {
            lock (mStore.Lock)
            {
                string stored;
                found = mAttributes.TryGetValue(attributeId, out stored);
                return PersistStore.Unconvert(attributeId, stored);
            }
        }

        public bool SetStringAttribute(int attributeId, string value)
        {
            Write(attributeId, value, true);
            return true;
        }

        public bool SetStringAttributeSecret(int attributeId, string value)
        {
            return SetStringAttribute(attributeId, value);
        }

        public bool SetIntAttribute(int attributeId, int value)
        {
            return SetStringAttribute(attributeId, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool SetBooleanAttribute(int attributeId, bool value)
        {
            return SetIntAttribute(attributeId, value ? 1 : 0);
        }

        public bool SetStringAttributeUnconverted(int attributeId, string value)
        {
            string stored;
            if (!PersistStore.TryConvert(attributeId, value, out stored))
            {
                return false;
            }
            Write(attributeId, stored, true);
            return true;
        }

        public bool SetStringAttributeUnconvertedSecret(int attributeId, string value)
        {
            return SetStringAttributeUnconverted(attributeId, value);
        }

        public bool HasAttribute(int attributeId)
        {
            lock (mStore.Lock)
            {
                return mAttributes.ContainsKey(attributeId);
            }
        }

        public bool CreateAttribute(AttributeItem attribute)
        {
            string stored;
            return PersistStore.TryConvert(attribute.Id, attribute.Value, out stored)
                && Write(attribute.Id, stored, false);
        }

        public bool DeleteAttribute(int attributeId)
        {
            lock (mStore.Lock)
            {
                return mAttributes.Remove(attributeId);
            }
        }

        internal void SetSeed(int attributeId, string stored)
        {
            mAttributes[attributeId] = stored;
        }

        /// <summary>
        /// Stores the value (unless it exists and overwrite is false) and tells the subscribers,
        /// outside the lock so that they may use the store again.
        /// </summary>
        private bool Write(int attributeId, string stored, bool overwrite)
        {
            INotifyAttribute[] subscribers;
            lock (mStore.Lock)
            {
                if (!overwrite && mAttributes.ContainsKey(attributeId))
                {
                    return false;
                }
                mAttributes[attributeId] = stored;
                subscribers = mSubscribers.ToArray();
            }
            foreach (INotifyAttribute subscriber in subscribers)
            {
                subscriber.AttributeChanged(new NotifyAttributeData { Id = attributeId, IntValue = PersistStore.ToInt(stored) });
            }
            return true;
        }

        public void SubscribeAttributeChanged(INotifyAttribute subscriber)
        {
            lock (mStore.Lock)
            {
                if (!mSubscribers.Contains(subscriber))
                {
                    mSubscribers.Add(subscriber);
                }
            }
        }

        public void UnsubscribeAttributeChanged(INotifyAttribute subscriber)
        {
            lock (mStore.Lock)
            {
                mSubscribers.Remove(subscriber);
            }
        }

        #endregion

        #region Children

        public IResource GetChildResource(int resourceType)
        {
            lock (mStore.Lock)
            {
                return mChildren.FirstOrDefault(child => child.mType == resourceType);
            }
        }

        public IResource GetChildResourceByPath(string path, out bool found)
        {
            lock (mStore.Lock)
            {
                PersistResource resource = this;
                foreach (string typeName in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int type;
                    resource = PersistStore.TryParseId<Resources>(typeName, out type)
                        ? resource.mChildren.FirstOrDefault(child => child.mType == type)
                        : null;
                    if (resource == null)
                    {
                        break;
                    }
                }
                found = resource != null;
                return resource;
            }
        }

        public IResource GetChildResourceByAttributeValue(int attributeId, string value, out bool found)
        {
            IResource result = FindChild(attributeId, value, stored => stored);
            found = result != null;
            return result;
        }

        public IResource GetChildResourceByUnconvertedAttributeValue(int attributeId, string value, ref bool found)
        {
            IResource result = FindChild(attributeId, value, stored => PersistStore.Unconvert(attributeId, stored));
            found = result != null;
            return result;
        }

        private PersistResource FindChild(int attributeId, string value, Func<string, string> form)
        {
            lock (mStore.Lock)
            {
                return mChildren.FirstOrDefault(child => child.HasValue(attributeId, value, form));
            }
        }

        private bool HasValue(int attributeId, string value, Func<string, string> form)
        {
            string stored;
            return mAttributes.TryGetValue(attributeId, out stored) && form(stored) == value;
        }

        public List<IResource> GetAllChildResources()
        {
            lock (mStore.Lock)
            {
                return new List<IResource>(mChildren);
            }
        }

        public bool HasChildResource(int resourceType)
        {
            return GetChildResource(resourceType) != null;
        }

        public IResource CreateChildResource(int resourceType, ResourceProperties properties, out bool created)
        {
            var child = new PersistResource(mStore, resourceType);
            created = AddChildResource(child);
            return child;
        }

        public bool AddChildResource(IResource child)
        {
            lock (mStore.Lock)
            {
                mChildren.Add((PersistResource)child);
                return true;
            }
        }

        public bool RemoveChildResource(IResource child)
        {
            lock (mStore.Lock)
            {
                return mChildren.Remove((PersistResource)child);
            }
        }

        public bool RemoveChildResourceByAttributeValue(int attributeId, string value)
        {
            lock (mStore.Lock)
            {
                return mChildren.RemoveAll(child => child.HasValue(attributeId, value, stored => stored)) > 0;
            }
        }

        public bool ReplaceChildResource(IResource oldChild, IResource newChild)
        {
            lock (mStore.Lock)
            {
                int index = mChildren.IndexOf((PersistResource)oldChild);
                if (index < 0)
                {
                    return false;
                }
                mChildren[index] = (PersistResource)newChild;
                return true;
            }
        }

        public void RemoveAllChildResources()
        {
            lock (mStore.Lock)
            {
                mChildren.Clear();
            }
        }

        #endregion
    }
}
