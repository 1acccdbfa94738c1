// Stand-in for WMI (System.Management), which Windows provides and Mono leaves unimplemented. An
// unsigned assembly of this name beside the program is loaded instead of Mono's own. The objects
// come from an XML data file that the PME_WMI_DATA environment variable names:
//   <Wmi><Win32_QuickFixEngineering HotFixID="KB123" InstalledOn="1/2/2024" /></Wmi>
// one element per object, named after its class, one attribute per property. A query
// "SELECT ... FROM Class [WHERE a = 'x' AND b <> 'y' AND c IS [NOT] NULL]" selects among them.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectSearcher(string scope, string query) : this(query)
        {
        }

        /// <summary>
        /// The objects of the queried class that meet every condition of the WHERE clause.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query, @"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            var conditions = match.Groups["where"].Success
                ? Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(ParseCondition).ToList()
                : new List<Func<ManagementObject, bool>>();
            var file = Environment.GetEnvironmentVariable("PME_WMI_DATA");
            var objects = string.IsNullOrEmpty(file) || !File.Exists(file)
                ? new List<ManagementObject>()
                : XDocument.Load(file).Root.Elements()
                    .Where(e => string.Equals(e.Name.LocalName, match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase))
                    .Select(e => new ManagementObject(e.Attributes().ToDictionary(a => a.Name.LocalName, a => (object)a.Value, StringComparer.OrdinalIgnoreCase)))
                    .Where(o => conditions.All(condition => condition(o)))
                    .ToList();
            return new ManagementObjectCollection(objects);
        }

        private static Func<ManagementObject, bool> ParseCondition(string condition)
        {
            var nullTest = Regex.Match(condition, @"^\s*(?<name>\w+)\s+IS\s+(?<not>NOT\s+)?NULL\s*$", RegexOptions.IgnoreCase);
            if (nullTest.Success)
            {
                var name = nullTest.Groups["name"].Value;
                var wantsValue = nullTest.Groups["not"].Success;
                return o => (o.Find(name) != null) == wantsValue;
            }
            var comparison = Regex.Match(condition, @"^\s*(?<name>\w+)\s*(?<op><>|!=|=)\s*(['""])(?<value>.*)\1\s*$");
            if (!comparison.Success)
            {
                throw new ManagementException("Invalid query condition: " + condition);
            }
            var property = comparison.Groups["name"].Value;
            var value = comparison.Groups["value"].Value;
            var equal = comparison.Groups["op"].Value == "=";
            return o => string.Equals(o.Find(property) as string, value, StringComparison.OrdinalIgnoreCase) == equal;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The result of a query; it can be enumerated again after the searcher is disposed.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// A property that the object does not have throws, as WMI does.
        /// </summary>
        public object this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");

        internal object Find(string propertyName) => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    internal class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
