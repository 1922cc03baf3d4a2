namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The per-user environment (HKCU\Environment, through
/// <see cref="EnvironmentVariableTarget.User"/>) that sends command-line tools —
/// which ignore the WinINET PAC — through the local forward proxy and makes them
/// trust its CA. Only values equal to the ones set here are ever removed, so a
/// user's own proxy or CA settings survive. Windows only in effect: elsewhere
/// Activate reports nothing, IsActive is false and Deactivate does nothing.
/// </summary>
public static class UserEnv
{
    private const string NoProxy = "localhost,127.0.0.1";
    private static readonly string[] ProxyVars = { "HTTP_PROXY", "HTTPS_PROXY" };
    // Node, OpenSSL-based tools (curl, git, Ruby) and Python requests respectively.
    private static readonly string[] CaVars = { "NODE_EXTRA_CA_CERTS", "SSL_CERT_FILE", "REQUESTS_CA_BUNDLE" };

    /// <summary>
    /// Sets HTTP_PROXY/HTTPS_PROXY to http://127.0.0.1:<paramref name="port"/>,
    /// NO_PROXY to localhost,127.0.0.1 and the CA-bundle variables to
    /// <paramref name="caBundlePath"/>. Returns a status line when something changed
    /// or failed, null when everything was already set (and off Windows).
    /// </summary>
    public static string? Activate(int port, string caBundlePath)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var changed = new List<string>();
        try
        {
            foreach (var (name, value) in Desired(port, caBundlePath))
            {
                // Each set broadcasts a settings change to every top-level window, so
                // values already in place are left alone.
                if (string.Equals(Get(name), value, StringComparison.Ordinal)) continue;
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.User);
                changed.Add(name);
            }
        }
        catch (Exception ex)
        {
            return $"failed to set per-user capture env ({ex.GetType().Name}: {ex.Message})";
        }
        if (changed.Count == 0) return null;
        return $"set per-user capture env ({string.Join(", ", changed)}) → {ProxyUrl(port)}; new shells pick it up";
    }

    /// <summary>
    /// Removes the variables <see cref="Activate"/> sets for <paramref name="port"/>,
    /// each only while it still holds the value set there (the CA variables are matched
    /// against PolicyPaths.MachineCaBundlePath, the bundle the app activates with).
    /// Harmless when nothing is set.
    /// </summary>
    public static void Deactivate(int port)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var (name, value) in Desired(port, PolicyPaths.MachineCaBundlePath))
        {
            try
            {
                var current = Get(name);
                if (current == null) continue;
                // Paths compare without case, as the file system does on Windows.
                var comparison = CaVars.Contains(name) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                if (!string.Equals(current, value, comparison)) continue;
                Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.User);
            }
            catch { /* one variable failing must not keep the others set */ }
        }
    }

    /// <summary>
    /// True when HTTP_PROXY or HTTPS_PROXY (per-user) holds a proxy URL of the form
    /// this class writes, http://127.0.0.1:&lt;port&gt;. False off Windows.
    /// </summary>
    public static bool IsActive()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return ProxyVars.Any(v => IsOurProxyUrl(Get(v)));
        }
        catch { return false; }
    }

    private static bool IsOurProxyUrl(string? value)
    {
        const string prefix = "http://127.0.0.1:";
        return value != null
            && value.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(value.AsSpan(prefix.Length), out _);
    }

    private static string ProxyUrl(int port) => $"http://127.0.0.1:{port}";

    private static IEnumerable<(string Name, string Value)> Desired(int port, string caBundlePath)
    {
        foreach (var v in ProxyVars) yield return (v, ProxyUrl(port));
        yield return ("NO_PROXY", NoProxy);
        foreach (var v in CaVars) yield return (v, caBundlePath);
    }

    private static string? Get(string name) =>
        Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
}
