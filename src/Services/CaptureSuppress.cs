/*
 * Keeps one per-user registry flag that other code can poll. Suppress writes it as a DWORD, Clear
 * deletes it, and IsSuppressed reads it. All three swallow registry errors, so callers never see
 * an exception and a failed read simply means not suppressed.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BrabeRio.Services;

/// <summary>
/// HKCU sentinel that signals automatic-capture detection should be
/// paused while the user is actively testing from the Captures tab.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CaptureSuppress
{
    private const string KeyPath = @"Software\Alrolio";
    private const string ValueName = "CaptureSuppressed";

    public static bool IsSuppressed()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            var raw = key?.GetValue(ValueName);
            // Both a DWORD 1 and the string "1" count as set. A missing key, a missing value, any
            // other value or a read error all return false.
            return raw switch
            {
                int i => i == 1,
                string s => s == "1",
                _ => false,
            };
        }
        catch { return false; }
    }

    public static void Suppress()
    {
        try
        {
            // CreateSubKey creates the key when it is absent, so Suppress also works on a fresh
            // profile.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(ValueName, 1, RegistryValueKind.DWord);
        }
        catch { /* swallow */ }
    }

    public static void Clear()
    {
        try
        {
            // The key is opened writable so the value can be deleted. A missing key gives null, so
            // nothing happens, and a missing value is tolerated.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch { /* swallow */ }
    }
}
