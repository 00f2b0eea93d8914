// Stand-in for System.Management (WMI), a Windows host service: Mono's own assembly throws
// NotImplementedException. It answers "SELECT * FROM Win32_Printer [WHERE Name = '...']" with a
// row for each printer CUPS knows, its PrinterStatus and ExtendedPrinterStatus taken from the
// queue's real state as lpstat reports it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementPath
    {
        public static ManagementPath DefaultPath { get; } = new ManagementPath();
    }

    public class ManagementScope
    {
        public ManagementScope(ManagementPath path)
        {
        }

        /// <summary>
        /// Connect does nothing here and the constructor drops its path, whereas
        /// System.Management's Connect binds the scope to the WMI namespace it names and throws a
        /// ManagementException when that fails.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class SelectQuery
    {
        public string QueryString { get; set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here, where System.Management
            // throws ManagementException. A row here has only Name, PrinterStatus and
            // ExtendedPrinterStatus, far fewer properties than a real Win32_Printer instance.
            get { return _properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        // Win32_Printer values: PrinterStatus 1 Other, 3 Idle, 4 Printing; ExtendedPrinterStatus
        // 3 Idle, 4 Printing, 8 Paused, 11 Not Available.
        private const ushort Other = 1, Idle = 3, Printing = 4, Paused = 8, NotAvailable = 11;
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query.QueryString, @"FROM\s+Win32_Printer(?:\s+WHERE\s+Name\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException("Only Win32_Printer queries by Name are answered: " + _query.QueryString);
            }
            var name = match.Groups[1].Success ? Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1") : null;
            var lines = LpStat();
            var rows = new List<ManagementObject>();
            foreach (Match printer in Regex.Matches(lines, @"^printer (\S+) (.*)$", RegexOptions.Multiline))
            {
                var queue = printer.Groups[1].Value;
                if (name != null && queue != name)
                {
                    continue;
                }
                var state = printer.Groups[2].Value;
                var rejecting = Regex.IsMatch(lines, "^" + Regex.Escape(queue) + " not accepting", RegexOptions.Multiline);
                ushort status = state.Contains("now printing") ? Printing : Idle, extended = status;
                if (rejecting || state.Contains("disabled"))
                {
                    status = Other;
                    extended = rejecting ? NotAvailable : Paused;
                }
                rows.Add(new ManagementObject(new Dictionary<string, object> { { "Name", queue }, { "PrinterStatus", status }, { "ExtendedPrinterStatus", extended } }));
            }
            return new ManagementObjectCollection(rows);
        }

        private static string LpStat()
        {
            var start = new ProcessStartInfo("lpstat", "-p -a") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["LC_ALL"] = "C";
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
