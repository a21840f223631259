// Stand-in for WMI (namespace System.Management), which Mono does not implement. Instances come
// from the text file that the environment variable WMI_DATA names, read at each Get(): a line
// "[ClassName]" starts an instance of that class, "Property=Value" lines follow, and a value
// written {a,b} is an array. No variable or no file: no instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private String query;

        public ManagementObjectSearcher(String queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// Answers "SELECT * FROM Class", optionally with "WHERE Property = value".
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"^SELECT \* FROM (\w+)(?: WHERE (\w+) = (.+))?$", RegexOptions.IgnoreCase);
            ManagementObjectCollection result = new ManagementObjectCollection();
            String path = Environment.GetEnvironmentVariable("WMI_DATA");
            if (!match.Success || path == null || !File.Exists(path))
            {
                return result;
            }
            ManagementObject current = null;
            foreach (String line in File.ReadAllLines(path))
            {
                String text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    current = new ManagementObject();
                    if (text.Substring(1, text.Length - 2).Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(current);
                    }
                }
                else if (current != null && text.Contains("="))
                {
                    String name = text.Substring(0, text.IndexOf('='));
                    String value = text.Substring(text.IndexOf('=') + 1);
                    bool isArray = value.StartsWith("{") && value.EndsWith("}");
                    current.Properties.Add(new PropertyData(name, isArray ? (Object)value.Trim('{', '}').Split(',') : value, isArray));
                }
            }
            if (match.Groups[2].Success)
            {
                result.RemoveAll(o => !o.Properties.Exists(p => p.Name == match.Groups[2].Value && !p.IsArray && p.Value.ToString() == match.Groups[3].Value));
            }
            return result;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class PropertyDataCollection : List<PropertyData>
    {
    }

    public class PropertyData
    {
        public PropertyData(String name, Object value, bool isArray)
        {
            Name = name;
            Value = value;
            IsArray = isArray;
        }

        public String Name { get; }
        public Object Value { get; }
        public bool IsArray { get; }
    }
}
