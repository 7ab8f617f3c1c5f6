// Stand-in for System.Management (WMI), which Mono lacks: just the members SolneRen calls, answering from a
// repository file of class instances (the path in WMI_REPOSITORY, else wmi-repository.xml beside this assembly).
// Each instance is an element named after its class, with its properties as attributes, for example
// <Win32_BIOS SerialNumber="..." SMBIOSBIOSVersion="..."/>. Class and property names match in any case, as in WMI.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    internal static class Repository
    {
        public static IEnumerable<XElement> Instances(string className)
        {
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY")
                ?? Path.Combine(Path.GetDirectoryName(typeof(Repository).Assembly.Location), "wmi-repository.xml");
            return XDocument.Load(path).Root.Elements()
                .Where(e => string.Equals(e.Name.LocalName, className, StringComparison.OrdinalIgnoreCase));
        }

        public static XAttribute Property(XElement instance, string name)
        {
            return instance.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ManagementClass
    {
        private readonly string _className;

        /// <param name="path">[\\server\namespace:]ClassName</param>
        public ManagementClass(string path)
        {
            // The server and namespace part is dropped and every class is read from the one
            // repository file, unlike System.Management, which connects to the named namespace.
            _className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Repository.Instances(_className).Select(e => new ManagementObject(e)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly string _path;
        private XElement _instance;

        /// <param name="path">ClassName.KeyProperty="value"</param>
        public ManagementObject(string path)
        {
            _path = path;
        }

        internal ManagementObject(XElement instance)
        {
            _instance = instance;
        }

        /// <summary>Binds to the instance that the path names.</summary>
        public void Get()
        {
            int dot = _path.IndexOf('.');
            string[] key = _path.Substring(dot + 1).Split(new[] { '=' }, 2);
            string value = key[1].Trim('"');
            _instance = Repository.Instances(_path.Substring(0, dot)).FirstOrDefault(e =>
                string.Equals((string)Repository.Property(e, key[0]), value, StringComparison.OrdinalIgnoreCase));
            if (_instance == null)
            {
                // This stub throws ArgumentException for an instance that is not found, unlike
                // System.Management, which throws ManagementException.
                throw new ArgumentException("Not found: " + _path);
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(_instance); }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly XElement _instance;

        internal PropertyDataCollection(XElement instance)
        {
            _instance = instance;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                XAttribute property = Repository.Property(_instance, propertyName);
                if (property == null)
                {
                    throw new ArgumentException("Not found: " + propertyName);
                }
                // Every value is returned as the attribute's string, unlike WMI, which returns
                // typed values such as a UInt64 for FreeSpace.
                return new PropertyData(property.Value);
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
