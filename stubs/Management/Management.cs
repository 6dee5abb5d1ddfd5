// Stand-in for System.Management (WMI), written for this plug-in's calls: Mono throws
// NotImplementedException for WMI, so the two classes the plug-in asks for are answered from this
// machine: Win32_Processor.ProcessorId from /proc/cpuinfo, Win32_BaseBoard.SerialNumber from
// /sys/class/dmi/id/board_serial (null where the machine doesn't show it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementObjectCollection.Of(className);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string className;

        /// <summary>
        /// Only "Select * From Class" is understood.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            className = queryString.Split(' ').Last();
        }

        public ManagementObjectCollection Get()
        {
            return ManagementObjectCollection.Of(className);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects = new List<ManagementObject>();

        internal static ManagementObjectCollection Of(string className)
        {
            var collection = new ManagementObjectCollection();
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (className.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                string[] keys = { "vendor_id", "cpu family", "model", "stepping", "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
                var first = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries).First()
                    .Split('\n').Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                values["ProcessorId"] = string.Join("-", keys.Where(first.ContainsKey).Select(k => first[k]));
            }
            else if (className.Equals("Win32_BaseBoard", StringComparison.OrdinalIgnoreCase))
            {
                string serial = "/sys/class/dmi/id/board_serial";
                values["SerialNumber"] = File.Exists(serial) ? File.ReadAllText(serial).Trim() : null;
            }
            // Every class, even an unknown one, gives exactly one object, with no properties
            // unless it is one of the two classes above; real WMI returns every instance of a
            // known class and throws ManagementException for an invalid class.
            collection.objects.Add(new ManagementObject(values));
            return collection;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        public ManagementObject(Dictionary<string, object> values)
        {
            Properties = new PropertyDataCollection(values);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                if (!values.ContainsKey(propertyName))
                {
                    throw new ManagementException("Not found");
                }
                return new PropertyData(values[propertyName]);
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

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
