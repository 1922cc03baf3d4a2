using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The per-user WinINET proxy auto-config (AutoConfigURL under HKCU's Internet
/// Settings), pointed at the PAC the local forward proxy on 127.0.0.1:18444
/// publishes. Only a PAC on that address is ever treated as ours, so a PAC the user
/// or their IT set is never touched. Every member is safe to call on any OS; off
/// Windows there is nothing to set and the reads report "not active".
/// </summary>
public static class UserProxy
{
    private const string ProxyHost = "127.0.0.1";
    private const int ProxyPort = 18444;

    private const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string AutoConfigValue = "AutoConfigURL";
    // The service publishes the PAC URL here once its forward proxy is serving.
    private const string AdminKeyPath = @"SOFTWARE\Alrolio";
    private const string PublishedPacValue = "ForwardProxyPacUrl";

    /// <summary>
    /// The PAC URL the service has published (HKLM\SOFTWARE\Alrolio ForwardProxyPacUrl),
    /// accepted only when it is an http URL on 127.0.0.1:18444. Null otherwise and off
    /// Windows.
    /// </summary>
    public static string? PacUrlIfPresent()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var url = ReadPublishedPac();
        // Anything else in that value would route the user's traffic somewhere we do
        // not run; such a value is ignored rather than installed.
        return IsOurs(url) ? url : null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadPublishedPac()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(AdminKeyPath, false);
            return (k?.GetValue(PublishedPacValue) as string)?.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// True when something accepts a TCP connection on 127.0.0.1:18444 within
    /// <paramref name="timeoutMs"/>. Any OS; never throws.
    /// </summary>
    public static bool IsForwardProxyListening(int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
            client.ConnectAsync(IPAddress.Parse(ProxyHost), ProxyPort, cts.Token).AsTask().GetAwaiter().GetResult();
            return client.Connected;
        }
        catch { return false; }
    }

    /// <summary>True when the user's AutoConfigURL is exactly <paramref name="pac"/> (false off Windows).</summary>
    public static bool IsActive(string pac)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var current = ReadAutoConfig();
        return current != null && string.Equals(current.Trim(), pac, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the user's AutoConfigURL to <paramref name="pac"/>. False when the write is
    /// denied or off Windows.
    /// </summary>
    public static bool Activate(string pac)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(InternetSettingsPath, writable: true);
            k.SetValue(AutoConfigValue, pac, RegistryValueKind.String);
        }
        catch { return false; }
        NotifySettingsChanged();
        return true;
    }

    /// <summary>
    /// Removes the user's AutoConfigURL when it points at our forward proxy. A PAC
    /// that is not ours, no PAC at all, or a non-Windows OS: nothing happens. Called on
    /// every idle pass, so it must stay harmless.
    /// </summary>
    public static void Deactivate()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            if (!IsOurs(ReadAutoConfig())) return;
            using var k = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: true);
            if (k == null) return;
            k.DeleteValue(AutoConfigValue, throwOnMissingValue: false);
        }
        catch { return; }
        NotifySettingsChanged();
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadAutoConfig()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, false);
            return k?.GetValue(AutoConfigValue) as string;
        }
        catch { return null; }
    }

    private static bool IsOurs(string? url) =>
        !string.IsNullOrWhiteSpace(url)
        && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttp
        && u.Host == ProxyHost
        && u.Port == ProxyPort;

    // WinINET caches the proxy settings per process; without this notification running
    // browsers and apps keep the old PAC until they restart.
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    [SupportedOSPlatform("windows")]
    private static void NotifySettingsChanged()
    {
        try
        {
            InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        }
        catch { /* the registry value is set; apps pick it up on their next start */ }
    }
}
