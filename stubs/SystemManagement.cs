// Stands in for System.Management (WMI), answered from the stand-in spooler's folder SPOOLER_ROOT
// (see PrinterQueueWatch.cs): the printer files are the Win32_PnPEntity and Win32_Printer rows.
// Only the program's three queries are understood.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PrinterQueueWatch;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var printers = Lines.Printers().Select(p => p.Lines);
            var m = Regex.Match(query, @"^\s*select\s+\*\s+from\s+Win32_PnPEntity\s+where\s+(Name\s*=|DeviceId\s+like)\s*'((?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                // Undoes the caller's \\ and \' escapes; Name = is matched whole, LIKE with % as any text.
                var value = Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1");
                var key = m.Groups[1].Value.EndsWith("=") ? "Name" : "DeviceId";
                var pattern = "^" + string.Join(".*", (key == "Name" ? new[] { value } : value.Split('%')).Select(Regex.Escape)) + "$";
                return new ManagementObjectCollection(printers.Where(p => Regex.IsMatch(p[key] ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    .Select(p => new ManagementObject("Name", p["Name"], "DeviceID", p["DeviceId"], "PnPDeviceID", p["DeviceId"], "Description", p["DriverName"])));
            }
            if (Regex.IsMatch(query, @"^\s*select\s+Name\s+from\s+Win32_Printer\s+where\s+WorkOffline\s*=\s*true\s*$", RegexOptions.IgnoreCase))
                return new ManagementObjectCollection(printers.Where(p => p.Flag("WorkOffline")).Select(p => new ManagementObject("Name", p["Name"], "WorkOffline", true)));
            throw new NotSupportedException("The stand-in WMI does not answer: " + query);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public int Count => objects.Count;

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Property names and values, in turn.
        internal ManagementObject(params object[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2)
                properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
        }

        /// <summary>
        /// A property name not set here throws KeyNotFoundException in this stub, where
        /// System.Management throws a ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName) => properties[propertyName];
    }
}
