using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// A stable identifier for this machine, the hardware_uuid the control plane files
/// captures under. Any OS.
/// </summary>
public static class HardwareIdentity
{
    /// <summary>
    /// Windows' MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography), else the trimmed
    /// contents of /etc/machine-id, else "unknown". Never throws.
    /// </summary>
    public static string ReadOrUnknown()
    {
        if (OperatingSystem.IsWindows())
        {
            var guid = ReadMachineGuid();
            if (!string.IsNullOrEmpty(guid)) return guid;
        }
        try
        {
            const string machineId = "/etc/machine-id";
            if (File.Exists(machineId))
            {
                var id = File.ReadAllText(machineId).Trim();
                if (id.Length > 0) return id;
            }
        }
        catch { /* unreadable: fall through */ }
        return "unknown";
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        try
        {
            // MachineGuid lives only in the 64-bit view; a 32-bit process reading the
            // default view would be redirected away from it.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            return (k?.GetValue("MachineGuid") as string)?.Trim();
        }
        catch { return null; }
    }
}
