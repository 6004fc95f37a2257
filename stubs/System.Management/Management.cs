// Stand-in for WMI (System.Management), which Mono does not implement: only the members
// that the installer calls. Win32_ComputerSystem tells the domain from USERDNSDOMAIN, as a
// Windows domain logon sets it; the Win32_Share members answer plainly and share nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that was never set reads as null in this stub, whereas System.Management
            // throws a ManagementException for a property the object does not have.
            get { return values.TryGetValue(propertyName, out object value) ? value : null; }
            set { values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(owner[propertyName]); }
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

    public class ManagementPath
    {
        private readonly string path;

        public ManagementPath(string path)
        {
            this.path = path;
        }

        public override string ToString()
        {
            return path;
        }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string path)
            : this(new ManagementPath(path))
        {
        }

        internal ManagementObject(ManagementPath path)
        {
            Path = path;
        }

        public ManagementPath Path { get; }

        /// <summary>
        /// Win32_Share SetShareInfo: answers 0 (success)
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            return 0u;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
            : base(path)
        {
        }

        public ManagementClass(ManagementPath path, ObjectGetOptions options)
            : base(path)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // This stub gives an empty object for any method name, while the real class returns
            // one with that method's input parameters defined, so any parameter name is accepted
            // here.
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Win32_Share Create: ReturnValue 0 for an existing folder, 24 (unknown directory) otherwise
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = Directory.Exists(inParameters["Path"] as string) ? 0u : 24u;
            return result;
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        public ManagementObject[] Get()
        {
            if (!string.Equals(query.ClassName, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
                return new ManagementObject[0];

            string domain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            ManagementObject computer = new ManagementObject("Win32_ComputerSystem");
            computer["PartOfDomain"] = !string.IsNullOrEmpty(domain);
            computer["Domain"] = string.IsNullOrEmpty(domain) ? "WORKGROUP" : domain;
            return new[] { computer };
        }

        public void Dispose()
        {
        }
    }
}
