// Stand-in for Microsoft.MetadirectoryServices, the extension API of the synchronization service
// (a host program that loads this management agent). Only the members the project calls, plus the
// constructors and adders with which example/RunMA plays the service's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.MetadirectoryServices
{
    public interface IMAExtensibleFileImport
    {
        void GenerateImportFile(string filename, string connectTo, string user, string password, ConfigParameterCollection configParameters, bool fullImport, TypeDescriptionCollection types, ref string customData);
    }

    public interface IMAExtensibleCallExport
    {
        void BeginExport(string connectTo, string user, string password, ConfigParameterCollection configParameters, TypeDescriptionCollection types);
        void ExportEntry(ModificationType modificationType, string[] changedAttributes, CSEntry csentry);
        void EndExport();
    }

    public class ExtensibleExtensionException : Exception
    {
        public ExtensibleExtensionException(string message) : base(message) { }
    }

    public class NoSuchParameterException : Exception
    {
        public NoSuchParameterException(string name) : base("No such parameter: " + name) { }
    }

    public enum AttributeType { String, Integer, Binary, Boolean, Reference }

    public enum ModificationType { Add, Replace, Update, Delete }

    public class ConfigParameter
    {
        public ConfigParameter(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class ConfigParameterCollection
    {
        private readonly Dictionary<string, ConfigParameter> parameters = new Dictionary<string, ConfigParameter>(StringComparer.OrdinalIgnoreCase);

        public void Add(ConfigParameter parameter) { parameters[parameter.Name] = parameter; }

        public ConfigParameter this[string name]
        {
            get
            {
                ConfigParameter parameter;
                if (!parameters.TryGetValue(name, out parameter)) throw new NoSuchParameterException(name);
                return parameter;
            }
        }
    }

    public class AttributeDescription
    {
        public AttributeDescription(string name, AttributeType dataType, bool isMultiValued)
        {
            Name = name; DataType = dataType; IsMultiValued = isMultiValued;
        }
        public string Name { get; private set; }
        public AttributeType DataType { get; private set; }
        public bool IsMultiValued { get; private set; }
    }

    public class AttributeDescriptionCollection : IEnumerable<AttributeDescription>
    {
        private readonly List<AttributeDescription> items = new List<AttributeDescription>();
        public void Add(AttributeDescription attribute) { items.Add(attribute); }
        public int Count { get { return items.Count; } }
        public IEnumerator<AttributeDescription> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class TypeDescription
    {
        public TypeDescription(string name) { Name = name; Attributes = new AttributeDescriptionCollection(); AnchorAttributes = new AttributeDescriptionCollection(); }
        public string Name { get; private set; }
        public AttributeDescriptionCollection Attributes { get; private set; }
        public AttributeDescriptionCollection AnchorAttributes { get; private set; }
    }

    public class TypeDescriptionCollection
    {
        private readonly Dictionary<string, TypeDescription> types = new Dictionary<string, TypeDescription>(StringComparer.OrdinalIgnoreCase);

        public TypeDescription this[string objectType]
        {
            get
            {
                TypeDescription type;
                if (!types.TryGetValue(objectType, out type)) throw new ArgumentException("No such object type: " + objectType);
                return type;
            }
        }

        public void Add(TypeDescription type) { types[type.Name] = type; }
    }

    public class Value
    {
        private readonly object value;
        public Value(object value, AttributeType dataType) { this.value = value; DataType = dataType; }
        public AttributeType DataType { get; private set; }
        public override string ToString() { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        public long ToInteger() { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        public byte[] ToBinary() { return (byte[])value; }
        public bool ToBoolean() { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
    }

    public class ReferenceValue
    {
        private readonly string dn;
        public ReferenceValue(string dn) { this.dn = dn; }
        public override string ToString() { return dn; }
    }

    public class Attrib
    {
        public Attrib(AttributeType dataType) { DataType = dataType; Values = new List<Value>(); }
        public AttributeType DataType { get; private set; }
        public List<Value> Values { get; private set; }
        public bool IsPresent { get { return Values.Count > 0; } }
        private Value First { get { if (!IsPresent) throw new InvalidOperationException("The attribute is not present."); return Values[0]; } }
        private void Set(object value) { Values.Clear(); Values.Add(new Value(value, DataType)); }

        public string Value { get { return First.ToString(); } set { Set(value); } }
        public long IntegerValue { get { return First.ToInteger(); } set { Set(value); } }
        public byte[] BinaryValue { get { return First.ToBinary(); } set { Set(value); } }
        public bool BooleanValue { get { return First.ToBoolean(); } set { Set(value); } }
        public ReferenceValue ReferenceValue { get { return new ReferenceValue(First.ToString()); } }
    }

    public class CSEntry
    {
        private readonly Dictionary<string, Attrib> attributes = new Dictionary<string, Attrib>(StringComparer.OrdinalIgnoreCase);

        public CSEntry(string dn, TypeDescription type)
        {
            DN = new ReferenceValue(dn);
            ObjectType = type.Name;
            foreach (AttributeDescription attribute in type.Attributes) attributes[attribute.Name] = new Attrib(attribute.DataType);
        }

        public ReferenceValue DN { get; private set; }
        public string ObjectType { get; private set; }
        public string RDN { get { return DN.ToString().Split(',')[0]; } }

        public Attrib this[string name]
        {
            get
            {
                Attrib attribute;
                if (!attributes.TryGetValue(name, out attribute)) throw new ArgumentException("No such attribute: " + name);
                return attribute;
            }
        }
    }

    public static class MAUtils
    {
        /// <summary>
        /// In this stub the folder is the process's current directory, unlike the synchronization
        /// service, which gives the management agent's own data folder.
        /// </summary>
        public static string MAFolder { get { return Environment.CurrentDirectory; } }
    }
}
