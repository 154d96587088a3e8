/*
 * Stand-in for the maker's entitlement-context library (not served by any registry): the machine
 * bindings, values that identify this machine, read per operating system. Each is published as
 * "Legacy.MachineBindingN": 1 the hardware UUID, 2 the operating system's machine id, 3 the first
 * network adapter's address, 4 the board serial number, 5 a SHA-1 digest of the others, which
 * identifies the machine as a whole. A value that can't be read here is left out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    public interface ILegacyMachineBindings
    {
        /// <summary>
        /// The bindings by number, 1 to 5.
        /// </summary>
        IDictionary<int, string> ReadBindings();
    }

    public abstract class LegacyMachineBindings : ILegacyMachineBindings
    {
        protected abstract string ReadHardwareUuid();
        protected abstract string ReadMachineId();
        protected abstract string ReadBoardSerial();

        public IDictionary<int, string> ReadBindings()
        {
            var bindings = new Dictionary<int, string>
            {
                [1] = Safely(ReadHardwareUuid),
                [2] = Safely(ReadMachineId),
                [3] = Safely(ReadNetworkAddress),
                [4] = Safely(ReadBoardSerial)
            };
            var known = bindings.Where(b => !string.IsNullOrWhiteSpace(b.Value)).ToDictionary(b => b.Key, b => b.Value.Trim());
            if (known.Count > 0)
            {
                var digest = SHA1.HashData(Encoding.UTF8.GetBytes(string.Join("|", known.OrderBy(b => b.Key).Select(b => $"{b.Key}={b.Value}"))));
                known[5] = Convert.ToHexString(digest).ToLowerInvariant();
            }

            return known;
        }

        private static string ReadNetworkAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .OrderBy(a => a, StringComparer.Ordinal)
                .FirstOrDefault(a => a.Length > 0 && a.Any(c => c != '0'));
        }

        protected static string ReadFirstFile(params string[] paths)
        {
            return paths.Where(File.Exists).Select(File.ReadAllText).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        }

        private static string Safely(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class LinuxLegacyMachineBindings : LegacyMachineBindings
    {
        protected override string ReadHardwareUuid() => ReadFirstFile("/sys/class/dmi/id/product_uuid");
        protected override string ReadMachineId() => ReadFirstFile("/etc/machine-id", "/var/lib/dbus/machine-id");
        protected override string ReadBoardSerial() => ReadFirstFile("/sys/class/dmi/id/board_serial");
    }

    public class OSXLegacyMachineBindings : LegacyMachineBindings
    {
        private string m_PlatformInfo;

        private string ReadPlatformValue(string name)
        {
            if (m_PlatformInfo == null)
            {
                using (var process = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true }))
                {
                    m_PlatformInfo = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }

            var match = Regex.Match(m_PlatformInfo, $"\"{name}\" = \"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        protected override string ReadHardwareUuid() => ReadPlatformValue("IOPlatformUUID");
        protected override string ReadMachineId() => ReadPlatformValue("IOPlatformUUID");
        protected override string ReadBoardSerial() => ReadPlatformValue("IOPlatformSerialNumber");
    }

    public class WindowsLegacyMachineBindings : LegacyMachineBindings
    {
#pragma warning disable CA1416 // created only on Windows
        private static string ReadRegistry(string key, string name) => Microsoft.Win32.Registry.GetValue(key, name, null) as string;

        protected override string ReadHardwareUuid() => ReadRegistry(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
        protected override string ReadMachineId() => ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        protected override string ReadBoardSerial() => ReadRegistry(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
#pragma warning restore CA1416
    }

    /// <summary>
    /// Publishes the machine bindings as context values; with no bindings (an unsupported system) it
    /// holds none.
    /// </summary>
    public class LegacyMachineBindingsContextProvider : ContextProvider
    {
        private readonly ILegacyMachineBindings m_Bindings;

        public LegacyMachineBindingsContextProvider(ILegacyMachineBindings bindings)
        {
            m_Bindings = bindings;
        }

        protected override IDictionary<string, string> ReadValues()
        {
            return m_Bindings?.ReadBindings().ToDictionary(b => $"Legacy.MachineBinding{b.Key}", b => b.Value) ?? new Dictionary<string, string>();
        }
    }
}
