using System;
using System.Management;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace IxdeRex.Licensing
{
    /// <summary>Proveedor de identificador de máquina vía WMI/registro (Windows).</summary>
    [SupportedOSPlatform("windows")]
    public sealed class WmiMachineIdProvider : IMachineIdProvider
    {
        /// <summary>Devuelve el número de serie del primer disco físico o, en su defecto, el GUID de la máquina.</summary>
        public string GetSerial()
        {
            // 1) Número de serie del disco físico (SerialNumber)
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
                foreach (ManagementBaseObject d in searcher.Get())
                {
                    var s = d["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch
            {
                // ignored
            }

            // 2) Fallback — GUID de máquina (MachineGuid)
            using var cryptoKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptoKey?.GetValue("MachineGuid")?.ToString() ?? "UNKNOWN";
        }
    }

    /// <summary>Proveedor de fallback (no-Windows): nombre de la máquina.</summary>
    public sealed class FallbackMachineIdProvider : IMachineIdProvider
    {
        public string GetSerial() => Environment.MachineName;
    }

    public static class MachineIdProviderFactory
    {
        public static IMachineIdProvider Create() =>
            OperatingSystem.IsWindows() ? new WmiMachineIdProvider() : new FallbackMachineIdProvider();
    }
}
