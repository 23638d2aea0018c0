// Stand-in for WMI (System.Management), compiled into the agent only off Windows (see
// src/SystemAgent.csproj). It defines only what cybeVel calls, and answers the one query that
// cybeVel sends, the processes whose parent is a given PID, from /proc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management {

    internal class ManagementObjectSearcher : IDisposable {

        private string query;

        public ManagementObjectSearcher(string queryString) {
            this.query = queryString;
        }

        public ManagementObjectCollection Get() {
            Match match = Regex.Match(this.query, @"^Select \* From Win32_Process Where ParentProcessID=(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success) {
                throw new NotSupportedException("Only the children of a process can be queried: " + this.query);
            }
            string parentID = match.Groups[1].Value;

            List<ManagementObject> children = new List<ManagementObject>();
            foreach (string directory in Directory.GetDirectories("/proc")) {
                string processID = Path.GetFileName(directory);
                if (!Char.IsDigit(processID[0])) {
                    continue;
                }
                try {
                    // After the command name, which ends at the last ')', come the state and then
                    // the parent's PID.
                    string stat = File.ReadAllText(Path.Combine(directory, "stat"));
                    string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    if (parentID.Equals(fields[1])) {
                        children.Add(new ManagementObject(Convert.ToUInt32(processID)));
                    }
                }
                catch (IOException) {
                    // The process ended while it was being read.
                }
            }
            return new ManagementObjectCollection(children);
        }

        public void Dispose() {
        }
    }

    internal class ManagementObjectCollection : IEnumerable, IDisposable {

        private List<ManagementObject> objects;

        public ManagementObjectCollection(List<ManagementObject> objects) {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() {
            return this.objects.GetEnumerator();
        }

        public void Dispose() {
        }
    }

    internal class ManagementObject {

        private Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ManagementObject(uint processID) {
            this.properties.Add("ProcessID", processID);
        }

        public object this[string propertyName] {
            get {
                return this.properties[propertyName];
            }
        }
    }
}
