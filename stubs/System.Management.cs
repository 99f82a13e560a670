// Stand-in for WMI (System.Management), which Mono does not implement: AlvoFen.csproj compiles it
// in place of the framework's assembly when not building on Windows. It answers
// "SELECT * FROM Win32_PnPEntity WHERE <property> LIKE '<pattern>'" over the Plug and Play devices
// listed in the file that the environment variable PNP_ENTITIES names, one a line:
// the device's name, a tab, its device id (used as PNPDeviceID and DeviceID).
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, string> _properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                string value;
                // A property that is not defined gives null in this stub, unlike
                // System.Management, which throws a ManagementException.
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public List<ManagementObject> Get()
        {
            // Only this one query form is accepted and any other throws, where WMI runs any WQL
            // query.
            Match query = Regex.Match(_query, @"^SELECT \* FROM Win32_PnPEntity WHERE (\w+) LIKE '(.*)'$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new NotSupportedException("WMI stand-in: " + _query);
            }

            Regex like = LikePattern(query.Groups[2].Value);
            var found = new List<ManagementObject>();
            string path = Environment.GetEnvironmentVariable("PNP_ENTITIES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return found;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 2) continue;

                var device = new ManagementObject(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Name", fields[0] },
                    { "PNPDeviceID", fields[1] },
                    { "DeviceID", fields[1] }
                });
                string value = device[query.Groups[1].Value] as string;
                if (value != null && like.IsMatch(value))
                {
                    found.Add(device);
                }
            }
            return found;
        }

        // WQL LIKE: % any run of characters, _ one, a backslash escapes the next character.
        private static Regex LikePattern(string pattern)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') regex.Append(".*");
                else if (c == '_') regex.Append('.');
                else if (c == '\\' && i + 1 < pattern.Length) regex.Append(Regex.Escape(pattern[++i].ToString()));
                else regex.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public void Dispose()
        {
        }
    }
}
