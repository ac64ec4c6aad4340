// Stand-in for System.Management (WMI, which Mono does not implement): the classes that
// DalbeNo.Kernel.Util asks for, read from this machine's /sys and /proc. A property this machine
// has no file for is null, as WMI gives it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        readonly string wmiClass;
        /// <summary>
        /// Only the class after FROM is kept; a WHERE clause or property list in the query is
        /// ignored here, whereas System.Management applies them.
        /// </summary>
        public ManagementObjectSearcher(string queryString) { wmiClass = Regex.Match(queryString, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value; }

        public IEnumerable<ManagementObject> Get() => ManagementObject.Instances(wmiClass);
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        ManagementObject(params string[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2) properties[namesAndValues[i]] = namesAndValues[i + 1];
        }

        /// <summary>Path such as Win32_Processor.DeviceID='CPU0': the first instance of its class.</summary>
        public ManagementObject(string path) { properties = Instances(path.Split('.')[0]).First().properties; }

        /// <summary>
        /// A property name this object lacks gives null here, whereas System.Management throws a
        /// ManagementException for a name the class does not have.
        /// </summary>
        public object this[string propertyName] => properties.TryGetValue(propertyName, out var v) ? v : null;
        public object GetPropertyValue(string propertyName) => this[propertyName];

        internal static IEnumerable<ManagementObject> Instances(string wmiClass)
        {
            switch (wmiClass.ToLowerInvariant())
            {
                case "win32_networkadapterconfiguration":
                    return Directory.GetDirectories("/sys/class/net").OrderBy(d => d, StringComparer.Ordinal).Select(d =>
                    {
                        string mac = Read(d + "/address")?.ToUpperInvariant();
                        return new ManagementObject("MacAddress", Path.GetFileName(d) == "lo" || mac == null || mac.Trim('0', ':') == "" ? null : mac);
                    }).ToList();
                case "win32_processor":
                    // Always one processor instance here, where WMI gives one per processor
                    // socket.
                    return new[] { new ManagementObject("DeviceID", "CPU0", "ProcessorId", ProcessorId()) };
                case "win32_physicalmedia":
                    return Disks().Select(d => new ManagementObject("SerialNumber", Read(d + "/serial") ?? Read(d + "/device/serial"))).ToList();
                case "win32_diskdrive":
                    return Disks().Select(d => new ManagementObject("Model", Read(d + "/device/model") ?? Path.GetFileName(d))).ToList();
                case "win32_baseboard":
                    return new[] { new ManagementObject("SerialNumber", Read("/sys/class/dmi/id/board_serial"), "Product", Read("/sys/class/dmi/id/board_name")) };
            }
            return new ManagementObject[0];
        }

        static IEnumerable<string> Disks() =>
            Directory.GetDirectories("/sys/block").Where(d => Directory.Exists(d + "/device")).OrderBy(d => d, StringComparer.Ordinal);

        static string Read(string file) => File.Exists(file) ? File.ReadAllText(file).Trim() : null;

        // CPUID leaf 1 as WMI writes it: the feature bits (EDX) then the signature (EAX), in hex.
        static readonly string[] EdxFlags = ("fpu vme de pse tsc msr pae mce cx8 apic - sep mtrr pge mca cmov " +
            "pat pse36 pn clflush - dts acpi mmx fxsr sse sse2 ss ht tm ia64 pbe").Split(' ');

        static string ProcessorId()
        {
            string cpuinfo = Read("/proc/cpuinfo") ?? "";
            Func<string, string> field = name => Regex.Match(cpuinfo, "^" + name + @"\s*:\s*(.*)$", RegexOptions.Multiline).Groups[1].Value;
            if (field("cpu family") == "") return null;
            int family = int.Parse(field("cpu family")), model = int.Parse(field("model")), stepping = int.Parse(field("stepping"));
            int eax = stepping | (model & 0xF) << 4 | Math.Min(family, 15) << 8 | (model >> 4) << 16 | Math.Max(family - 15, 0) << 20;
            var flags = new HashSet<string>(field("flags").Split(' '));
            uint edx = 0;
            for (int bit = 0; bit < 32; bit++) if (flags.Contains(EdxFlags[bit])) edx |= 1u << bit;
            return edx.ToString("X8") + eax.ToString("X8");
        }
    }
}
