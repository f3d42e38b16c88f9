// Stand-in for WMI (System.Management), which Linux does not have. Only the members that
// src/Program.cs calls. A query on Win32_ComputerSystemProduct answers one object whose UUID is
// the text of the file that the environment variable PRODUCT_UUID_FILE names, else of
// /sys/class/dmi/id/product_uuid (the SMBIOS UUID on Linux). A missing file, or any other query,
// answers no objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            string path = Environment.GetEnvironmentVariable("PRODUCT_UUID_FILE");
            if (string.IsNullOrEmpty(path)) path = "/sys/class/dmi/id/product_uuid";
            if (query.IndexOf("Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(path))
                objects.Add(new ManagementObject(File.ReadAllText(path)));
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        private readonly string uuid;

        internal ManagementObject(string uuid)
        {
            this.uuid = uuid;
        }

        public object this[string propertyName]
        {
            get { return string.Equals(propertyName, "UUID", StringComparison.OrdinalIgnoreCase) ? uuid : null; }
        }
    }
}
