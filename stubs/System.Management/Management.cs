// Stand-in for the Windows host's WMI: the System.Management members ImageDiags calls. It
// answers from the stand-in machine's data, the XML file named by the STANDIN_WMI environment
// variable (see ../machine/wmi.xml for its form), evaluating the SELECT list and the WHERE
// clause of each WQL query.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message) { }
    }

    public class ObjectGetOptions { }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData property = properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    throw new ManagementException("Not found");
                return property;
            }
        }

        public int Count
        {
            get { return properties.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(List<PropertyData> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly StandInClass wmiClass;

        internal ManagementObject(StandInClass wmiClass, List<PropertyData> properties)
            : base(properties)
        {
            this.wmiClass = wmiClass;
        }

        /// <summary>
        /// Runs a method of the object's class: args holds the in parameters in order, and the
        /// out parameters are written back into it.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // The result is replayed from a call recorded for the class in the data file, not
            // computed by running the method.
            return wmiClass.InvokeMethod(methodName, args);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope;
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // The query is evaluated at once against the data STANDIN_WMI names. An unset variable
            // or a bad query therefore throws from Get, where WMI by default raises such errors
            // only while the results are enumerated.
            return StandInMachine.Load().Query(scope, queryString);
        }

        public void Dispose() { }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string scope;
        private readonly string className;

        /// <summary>
        /// A class path, "Win32_BIOS" in root\cimv2 or "root\wmi:MSSmBios_RawSMBiosTables".
        /// </summary>
        public ManagementClass(string path)
        {
            int colon = path.IndexOf(':');
            scope = colon < 0 ? @"root\cimv2" : path.Substring(0, colon);
            className = colon < 0 ? path : path.Substring(colon + 1);
        }

        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            this.scope = scope;
            // The options argument is ignored in this stub.
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return StandInMachine.Load().Query(scope, "SELECT * FROM " + className);
        }

        public void Dispose() { }
    }
}
