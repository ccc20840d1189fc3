// Stand-in for Windows's System.Management (WMI): answers WQL from the instance file named by STUB_WMI_FILE.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management {
    // Only the members the analyzer calls. Like real WMI, a wrong namespace fails in Get() and a
    // wrong class only when the results are enumerated.
    public class ManagementObjectSearcher : IDisposable {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString) {
            this.scope = scope;
            this.query = queryString;
        }

        public ManagementObjectCollection Get() {
            Match m = Wql.Match(query ?? string.Empty);
            if (!m.Success) throw new ManagementException("Invalid query ");
            string[] props = null;
            if (m.Groups["props"].Value.Trim() != "*") {
                props = m.Groups["props"].Value.Split(',');
                for (int i = 0; i < props.Length; i++) props[i] = props[i].Trim();
            }
            // Read at every query, so a changed file shows on the next reading.
            InstanceFile file = InstanceFile.Load(Environment.GetEnvironmentVariable(InstanceFile.Variable));
            string ns = InstanceFile.Namespace(scope);
            if (file != null && !file.HasNamespace(ns)) throw new ManagementException("Invalid namespace ");
            return new ManagementObjectCollection(file, ns, m.Groups["cls"].Value, props);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        private readonly InstanceFile file;
        private readonly string ns;
        private readonly string cls;
        private readonly string[] props;

        internal ManagementObjectCollection(InstanceFile file, string ns, string cls, string[] props) {
            this.file = file;
            this.ns = ns;
            this.cls = cls;
            this.props = props;
        }

        public IEnumerator GetEnumerator() {
            var found = new List<ManagementBaseObject>();
            // Without an instance file this is a WMI that knows the classes but has no instances.
            if (file == null) return found.GetEnumerator();
            if (!file.HasClass(ns, cls)) throw new ManagementException("Invalid class ");
            foreach (Dictionary<string, object> values in file.Instances(ns, cls)) {
                found.Add(new ManagementObject(values, props));
            }
            return found.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable {
        private readonly Dictionary<string, object> values;
        private readonly string[] selected;

        internal ManagementBaseObject(Dictionary<string, object> values, string[] selected) {
            this.values = values;
            this.selected = selected;
        }

        // A property left out of the SELECT list is "Not found", as in WMI; one the file does not
        // give is null, as an unset WMI property is.
        public object this[string propertyName] {
            get {
                if (selected != null && Array.FindIndex(selected, p => string.Equals(p, propertyName, StringComparison.OrdinalIgnoreCase)) < 0) {
                    throw new ManagementException("Not found ");
                }
                object v;
                return values.TryGetValue(propertyName, out v) ? v : null;
            }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject {
        internal ManagementObject(Dictionary<string, object> values, string[] selected) : base(values, selected) { }
    }

    public class ManagementException : SystemException {
        public ManagementException(string message) : base(message) { }
    }
}
