namespace BrabeRio.Services;

/// <summary>One health-check line as the panels show it; built from `wax doctor --json` or from
/// HealthCheck's own results.</summary>
public sealed record DoctorResult(string Name, bool Ok, string Detail, string Hint, bool Fixed);

/// <summary>An agent of the signed-in tenant, as listed by the connect API.</summary>
public sealed record RemoteAgent(string Slug, string Name, string AgentType);

/// <summary>The agent an installer key resolved to and the hook key minted for it; empty strings
/// where the API gave nothing.</summary>
public sealed record InstallerResolution(string AgentSlug, string HookKey, string AgentName);

/// <summary>The installed wax CLI's version and the path it was run from.</summary>
public sealed record WaxVersion(string Installed, string Path);
