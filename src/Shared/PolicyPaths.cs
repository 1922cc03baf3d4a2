namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Where the policy files live, on the machine and in the user's home.
///
/// Every path is computed on each access rather than cached: the home folder
/// follows HOME on Linux, and tests (and a service impersonating a user) point
/// it somewhere else after the type has been loaded.
/// </summary>
public static class PolicyPaths
{
    /// <summary>
    /// The machine-wide Alrolio folder: %ProgramData%\Alrolio on Windows, the
    /// CommonApplicationData folder (/usr/share/Alrolio) elsewhere. The service
    /// reads it; a user session can only write it with admin rights.
    /// </summary>
    public static string MachinePolicyDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrolio");

    /// <summary>The machine-side copy of the operator's policy (policy.json).</summary>
    public static string MachinePolicyPath => Path.Combine(MachinePolicyDir, "policy.json");

    /// <summary>The machine-side effective guard settings (guard-effective.json).</summary>
    public static string MachineEffectiveGuardPath => Path.Combine(MachinePolicyDir, "guard-effective.json");

    /// <summary>The local copy of the endpoint catalog (catalog.json).</summary>
    public static string MachineCatalogPath => Path.Combine(MachinePolicyDir, "catalog.json");

    /// <summary>
    /// The forward proxy's CA bundle (forward-proxy-ca.pem), which the per-user
    /// environment points TLS clients at while capture is on.
    /// </summary>
    public static string MachineCaBundlePath => Path.Combine(MachinePolicyDir, "forward-proxy-ca.pem");

    /// <summary>The user-side policy file (~/.alrolio/policy.json), mirrored to the machine copy.</summary>
    public static string UserHomePolicyPath => Path.Combine(UserAlrolioDir, "policy.json");

    /// <summary>
    /// The user-side effective guard settings (~/.alrolio/guard-effective.json),
    /// the file HookInstaller.LoadHooksProfile reads.
    /// </summary>
    public static string UserHomeEffectiveGuardPath => Path.Combine(UserAlrolioDir, "guard-effective.json");

    internal static string UserAlrolioDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrolio");
}
