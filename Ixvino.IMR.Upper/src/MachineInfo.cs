/*
 * Reads machine identifiers from Linux system files, using the first non-empty one found and
 * falling back to the host name when none can be read.
 */
using System;
using System.IO;
using System.Linq;

namespace Ixvino.IMR.Upper
{
    /// <summary>
    /// 机器信息：CPU、BIOS序列号
    /// </summary>
    public class MachineInfo
    {
        public string GetCPUSerialNumber()
        {
            // Takes the text after the colon on the first /proc/cpuinfo line starting with Serial;
            // without such a line it falls back to the machine-id files.
            var serial = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("Serial")) : null;
            return serial != null ? serial.Split(':')[1].Trim() : Read("/etc/machine-id", "/var/lib/dbus/machine-id");
        }

        public string GetBIOSSerialNumber()
        {
            return Read("/sys/class/dmi/id/product_uuid", "/sys/class/dmi/id/board_serial", "/etc/machine-id", "/var/lib/dbus/machine-id");
        }

        private static string Read(params string[] files)
        {
            foreach (var f in files)
            {
                try
                {
                    var s = File.ReadAllText(f).Trim();
                    // Missing, unreadable or blank files are skipped, and the next path is tried
                    // in the given order.
                    if (s.Length > 0) return s;
                }
                catch (Exception) { }
            }
            return Environment.MachineName;
        }
    }
}
