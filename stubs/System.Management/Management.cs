// Stand-in for Windows' WMI (System.Management), which this machine does not have. It keeps the
// instances in the plain text file wmi.txt in the working directory, one line an instance: the
// class name, then Prop=Value pairs, separated by tabs. Only the members NortaBexPagefile calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        public ManagementObjectSearcher(string query)
        {
            className = query.Substring(query.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
        }

        public List<ManagementObject> Get()
        {
            return ManagementObject.ReadLines().Where(l => l.Split('\t')[0] == className)
                .Select(l => new ManagementObject(l)).ToList();
        }

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        internal const string FilePath = "wmi.txt";
        private readonly string className;
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private string line; // the instance's line in the file as last read or written; null when new

        internal ManagementObject(string className, string line)
        {
            this.className = className;
            this.line = line;
        }

        internal ManagementObject(string line) : this(line.Split('\t')[0], line)
        {
            foreach (string pair in line.Split('\t').Skip(1))
            {
                string[] kv = pair.Split('=', 2);
                properties[kv[0]] = ulong.TryParse(kv[1], out ulong n) ? n
                    : bool.TryParse(kv[1], out bool b) ? b : (object)kv[1];
            }
        }

        internal static List<string> ReadLines()
        {
            return File.ReadAllLines(FilePath).Where(l => l.Trim().Length > 0).ToList();
        }

        public object this[string name]
        {
            get { return properties.TryGetValue(name, out object v) ? v : null; }
            set { properties[name] = value; }
        }

        public void Put()
        {
            string written = className + string.Concat(properties.Select(p => "\t" + p.Key + "=" + p.Value));
            List<string> lines = ReadLines();
            int i = lines.IndexOf(line);
            if (i < 0) lines.Add(written); else lines[i] = written;
            File.WriteAllLines(FilePath, lines);
            line = written;
        }

        public void Delete()
        {
            List<string> lines = ReadLines();
            lines.Remove(line);
            File.WriteAllLines(FilePath, lines);
        }

        public void Dispose() { }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(className, null);
        }

        public void Dispose() { }
    }
}
