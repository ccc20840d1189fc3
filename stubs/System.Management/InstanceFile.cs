// Stand-in for Windows's WMI repository: the instance file the System.Management stand-in reads.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management {
    // The file holds one block per instance: a line "[namespace Class]", then "Property = value"
    // lines, where a value is an integer, true/false or a "quoted string". A header with no
    // properties after it declares a class without instances. Lines starting with # are comments.
    internal sealed class InstanceFile {
        public const string Variable = "STUB_WMI_FILE";

        private readonly List<Instance> instances = new List<Instance>();

        private sealed class Instance {
            public string Namespace;
            public string Class;
            public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        // Null when the variable is unset or the file is missing.
        public static InstanceFile Load(string path) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var file = new InstanceFile();
            Instance current = null;
            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(path)) {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) {
                    string[] parts = line.Substring(1, line.Length - 2).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2) throw Bad(path, lineNo, "expected [namespace Class]");
                    current = new Instance { Namespace = Namespace(parts[0]), Class = parts[1] };
                    file.instances.Add(current);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == null || eq <= 0) throw Bad(path, lineNo, "expected Property = value after a [namespace Class] line");
                current.Values[line.Substring(0, eq).Trim()] = Value(line.Substring(eq + 1).Trim(), path, lineNo);
            }
            return file;
        }

        // "\\.\root\WMI" and "root\wmi" are the same namespace.
        public static string Namespace(string scope) {
            string ns = (scope ?? string.Empty).Replace('/', '\\');
            if (ns.StartsWith(@"\\", StringComparison.Ordinal)) {
                int slash = ns.IndexOf('\\', 2);
                ns = slash < 0 ? string.Empty : ns.Substring(slash + 1);
            }
            return ns.ToLowerInvariant();
        }

        public bool HasNamespace(string ns) { return instances.Exists(i => i.Namespace == ns); }

        public bool HasClass(string ns, string cls) { return instances.Exists(i => i.Namespace == ns && Same(i.Class, cls)); }

        public IEnumerable<Dictionary<string, object>> Instances(string ns, string cls) {
            foreach (Instance i in instances) {
                // A bare header only declares the class.
                if (i.Namespace == ns && Same(i.Class, cls) && i.Values.Count > 0) yield return i.Values;
            }
        }

        private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        // Integers come as UInt32 like most WMI counters (Int64 when they don't fit).
        private static object Value(string text, string path, int lineNo) {
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') return text.Substring(1, text.Length - 2);
            if (text == "true") return true;
            if (text == "false") return false;
            long n;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) {
                if (n >= 0 && n <= uint.MaxValue) return (uint)n;
                return n;
            }
            throw Bad(path, lineNo, "a value must be an integer, true, false or a \"quoted string\"");
        }

        private static ManagementException Bad(string path, int lineNo, string what) {
            return new ManagementException(string.Format(CultureInfo.InvariantCulture, "{0}({1}): {2}", path, lineNo, what));
        }
    }
}
