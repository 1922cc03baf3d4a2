using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The Alrolio configuration as the app resolves it: the machine config the service
/// reads, the admin's managed credential, and the user's own ~/.alrolio/config.
/// Everything here reads quietly — a missing or unreadable source counts as absent —
/// and every member may be called on any OS; the registry is only consulted on
/// Windows.
/// </summary>
public static class AlrolioConfig
{
    /// <summary>
    /// The capture settings the forward proxy follows: whether capture is on, and
    /// which hosts and processes it intercepts.
    /// </summary>
    public sealed record CapturePolicy(
        bool Enabled,
        IReadOnlyList<string> InterceptHosts,
        IReadOnlyList<string> InterceptProcesses);

    // The admin's machine-wide settings (a GPO / MDM writes them); AutoInstaller.IsManaged
    // reads the same key.
    private const string AdminKeyPath = @"SOFTWARE\Alrolio";

    /// <summary>
    /// The machine config (MachinePolicyDir/config), an INI file of per-tool tables
    /// and the [capture] block, written by MachineConfigWriter and CapturePolicyWriter.
    /// </summary>
    public static string MachineConfigPath => Path.Combine(PolicyPaths.MachinePolicyDir, "config");

    // The user's own config, the file HealthCheck and InstallStatusReader read; DeviceIdentity
    // and ConfigWriter use this one path too.
    internal static string UserConfigPath => Path.Combine(PolicyPaths.UserAlrolioDir, "config");

    /// <summary>
    /// True when an admin has put a non-empty ApiKey under HKLM\SOFTWARE\Alrolio.
    /// Always false off Windows. A managed credential pins the machine to its control
    /// plane and makes the sign-in view read-only.
    /// </summary>
    public static bool IsManagedCredential => !string.IsNullOrEmpty(ReadManagedCredential().ApiKey);

    /// <summary>
    /// The admin's ApiKey and ApiUrl strings under HKLM\SOFTWARE\Alrolio, "" for
    /// either when missing (and both off Windows).
    /// </summary>
    public static (string ApiKey, string ApiUrl) ReadManagedCredential()
    {
        if (!OperatingSystem.IsWindows()) return ("", "");
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(AdminKeyPath, false);
            // Only string values count, as in AutoInstaller.IsManaged; a DWORD left by
            // some other tool is not a credential.
            return (k?.GetValue("ApiKey") as string ?? "", k?.GetValue("ApiUrl") as string ?? "");
        }
        catch { return ("", ""); }
    }

    /// <summary>
    /// The credential the app talks to the control plane with: the managed credential
    /// when there is one, then (Windows) the "connect" credential stored by browser
    /// sign-in, then the [connect] table of ~/.alrolio/config. "" for what is missing.
    /// </summary>
    public static (string ApiKey, string ApiUrl) ResolveConnectCredentials()
    {
        // The admin's credential outranks the user's: it is what every user on the
        // machine is meant to report under.
        var (mk, mu) = ReadManagedCredential();
        if (!string.IsNullOrEmpty(mk)) return (mk, mu);

        if (OperatingSystem.IsWindows())
        {
            var stored = LoadStoredConnect();
            if (stored.HasValue) return stored.Value;
        }

        // Reached on every OS: the pre-Credential-Manager location, and the only one
        // off Windows. A signed-out config keeps its URL with a blanked key.
        var connect = IniReader.ReadSection(UserConfigPath, "connect");
        return (connect.Get("api_key"), connect.Get("api_url"));
    }

    [SupportedOSPlatform("windows")]
    private static (string, string)? LoadStoredConnect()
    {
        try
        {
            var c = BrabeRio.Services.CredentialStore.Load("connect");
            if (c != null && !string.IsNullOrEmpty(c.Token)) return (c.Token, c.ApiUrl ?? "");
        }
        catch { /* an unreadable credential store falls through to the config file */ }
        return null;
    }

    /// <summary>
    /// True when both URLs name the same control plane: same scheme, host and port,
    /// compared without case, whatever path or trailing slash follows. False when
    /// either is empty or not an absolute URL.
    /// </summary>
    public static bool SameControlplane(string? a, string? b)
    {
        if (!TryParse(a, out var ua) || !TryParse(b, out var ub)) return false;
        // Uri fills in the scheme's default port, so "https://x" and "https://x:443"
        // are the same control plane.
        return string.Equals(ua.Scheme, ub.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(ua.Host, ub.Host, StringComparison.OrdinalIgnoreCase)
            && ua.Port == ub.Port;
    }

    private static bool TryParse(string? s, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // A hostless absolute URI ("localhost:8000" parses with scheme "localhost") is
        // not a control plane address.
        if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host)) return false;
        uri = u;
        return true;
    }

    /// <summary>
    /// The [capture] block of the machine config (enabled, intercept_hosts,
    /// intercept_processes). A missing file or block means capture off with empty
    /// lists. On Windows an admin CaptureEnabled value (DWORD or string) under
    /// HKLM\SOFTWARE\Alrolio overrides Enabled.
    /// </summary>
    public static CapturePolicy ResolveCapturePolicy()
    {
        var capture = IniReader.ReadSection(MachineConfigPath, "capture");
        var enabled = IsTrue(capture.Get("enabled"));
        if (OperatingSystem.IsWindows())
        {
            var admin = ReadAdminCaptureEnabled();
            if (admin.HasValue) enabled = admin.Value;
        }
        return new CapturePolicy(enabled, SplitList(capture.Get("intercept_hosts")),
            SplitList(capture.Get("intercept_processes")));
    }

    [SupportedOSPlatform("windows")]
    private static bool? ReadAdminCaptureEnabled()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(AdminKeyPath, false);
            return k?.GetValue("CaptureEnabled") switch
            {
                int i => i != 0,
                long l => l != 0,
                string s => IsTrue(s),
                // Absent, or a type no admin template writes: the config file decides.
                _ => null,
            };
        }
        catch { return null; }
    }

    private static bool IsTrue(string value) =>
        value.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";

    private static IReadOnlyList<string> SplitList(string value) =>
        value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
