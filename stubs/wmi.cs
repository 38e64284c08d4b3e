// Stand-in for System.Management (WMI), which Mono does not implement, with the types and members
// that OptiCare PC calls. Built by stubs/env.sh into stubs/build/mono, which MONO_PATH puts before
// Mono's own. Instances come from plain files in the folder that WMI_STANDIN_DATA names, one file a
// namespace and class: <folder>/root/cimv2/Win32_PnPEntity.txt holds one instance a paragraph, one
// "Property=value" a line. A missing folder or file means no instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementException : Exception { public ManagementException(string m) : base(m) { } }

    public class ManagementBaseObject
    {
        internal Dictionary<string, string> Props;
        internal ManagementBaseObject(Dictionary<string, string> props) { Props = props; }
        /// <summary>
        /// Every property value comes back as a string, whereas System.Management returns typed
        /// values such as integers, booleans or arrays.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                string v;
                if (Props.TryGetValue(propertyName, out v)) return v;
                throw new ManagementException("Non trouvé : " + propertyName);
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly string file, block;
        internal ManagementObject(Dictionary<string, string> props, string file, string block) : base(props) { this.file = file; this.block = block; }

        /// <summary>Removes this instance from its file.</summary>
        public void Delete()
        {
            var blocks = Store.Blocks(file);
            int i = blocks.IndexOf(block);
            if (i < 0) throw new ManagementException("Non trouvé");
            blocks.RemoveAt(i);
            File.WriteAllText(file, string.Join("\n\n", blocks) + "\n");
        }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementObject> items;
            int i = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> items) { this.items = items; }
            public ManagementBaseObject Current { get { return items[i]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++i < items.Count; }
            public void Reset() { i = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope, query;
        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }
        public ManagementObjectSearcher(string scope, string queryString) { this.scope = scope; query = queryString; }

        /// <summary>Evaluates SELECT props FROM Class [WHERE Prop = value | Prop &lt;&gt; value].</summary>
        public ManagementObjectCollection Get()
        {
            // Only a single SELECT with at most one = or <> condition is understood and anything
            // else throws; real WQL also accepts AND, OR, LIKE and more.
            var m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|<>|!=)\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Requête non valide");
            string[] props = m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            string file = Path.Combine(Store.Folder, scope.Replace('\\', '/'), m.Groups[2].Value + ".txt");
            var list = new List<ManagementObject>();
            foreach (string block in Store.Blocks(file))
            {
                var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in block.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) all[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                if (m.Groups[3].Success)
                {
                    string have, want = m.Groups[5].Value.Trim().Trim('\'', '"');
                    all.TryGetValue(m.Groups[3].Value, out have);
                    bool same = string.Equals(have ?? "", want, StringComparison.OrdinalIgnoreCase);
                    if (same != (m.Groups[4].Value == "=")) continue;
                }
                var shown = props.Length == 1 && props[0] == "*" ? all
                    : props.ToDictionary(p => p, p => { string v; all.TryGetValue(p, out v); return v; }, StringComparer.OrdinalIgnoreCase);
                list.Add(new ManagementObject(shown, file, block));
            }
            return new ManagementObjectCollection(list);
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>DMTF date yyyyMMddHHmmss.ffffff+UUU (UUU: minutes from UTC) to local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length < 14) throw new ArgumentOutOfRangeException("dmtfDate");
            var d = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (dmtfDate.Length >= 21 && dmtfDate[14] == '.') d = d.AddTicks(long.Parse(dmtfDate.Substring(15, 6)) * 10);
            if (dmtfDate.Length >= 25) d = d.AddMinutes(-int.Parse(dmtfDate.Substring(21, 4))).ToLocalTime();
            return d;
        }
    }

    static class Store
    {
        internal static string Folder { get { return Environment.GetEnvironmentVariable("WMI_STANDIN_DATA") ?? ""; } }
        internal static List<string> Blocks(string file)
        {
            if (Folder.Length == 0 || !File.Exists(file)) return new List<string>();
            return Regex.Split(File.ReadAllText(file).Replace("\r", ""), @"\n\s*\n").Select(b => b.Trim())
                .Where(b => b.Split('\n').Any(l => l.Contains("=") && !l.StartsWith("#"))).ToList();
        }
    }
}
