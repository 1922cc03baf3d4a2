using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Detects Windows Memory Integrity (hypervisor-enforced code integrity). When it is
/// on, the kernel driver that L0 capture needs cannot load, so traffic has to be
/// captured through the user-session forward proxy instead.
/// </summary>
public static class HvciDetector
{
    /// <summary>What was detected.</summary>
    /// <param name="L0Blocked">True when Memory Integrity is on, so L0 (driver) capture cannot run.</param>
    public sealed record State(bool L0Blocked);

    /// <summary>
    /// Reads the DeviceGuard HypervisorEnforcedCodeIntegrity scenario's Enabled value
    /// (DWORD 1 = on). Off Windows, or when unreadable, L0 is not blocked.
    /// </summary>
    public static State Detect() => new(OperatingSystem.IsWindows() && ReadHvciEnabled());

    [SupportedOSPlatform("windows")]
    private static bool ReadHvciEnabled()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", false);
            return k?.GetValue("Enabled") is int i && i == 1;
        }
        catch { return false; }
    }
}
