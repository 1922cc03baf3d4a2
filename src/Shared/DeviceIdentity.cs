using System.Text.Json;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Who this device reports as: the enrollment the service recorded for the machine,
/// and the upload key / agent assigned to each hook profile. Any OS; every read is
/// quiet and a missing source reads as "not there".
/// </summary>
public static class DeviceIdentity
{
    /// <summary>The identity a hook profile uploads under.</summary>
    /// <param name="UploadKey">The profile's api_key ("" when the table carries none).</param>
    /// <param name="AgentSlug">The agent assigned to the profile ("" when unassigned).</param>
    public sealed record ProfileIdentity(string UploadKey, string AgentSlug);

    // The service writes this when it enrolls the machine; the app only reads it.
    private static string EnrollmentPath => Path.Combine(PolicyPaths.MachinePolicyDir, "enrollment.json");

    /// <summary>
    /// The machine's enrollment (MachinePolicyDir/enrollment.json, string fields
    /// device_id, api_url and tenant). Null when the file is absent or unparsable, or
    /// any of the three is missing or empty — a half-written record must not pin the
    /// machine to a control plane.
    /// </summary>
    public static (string DeviceId, string ApiUrl, string Tenant)? ReadEnrolled()
    {
        try
        {
            var path = EnrollmentPath;
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var deviceId = Str(root, "device_id");
            var apiUrl = Str(root, "api_url");
            var tenant = Str(root, "tenant");
            if (deviceId.Length == 0 || apiUrl.Length == 0 || tenant.Length == 0) return null;
            return (deviceId, apiUrl, tenant);
        }
        catch { return null; }
    }

    private static string Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// The identity for <paramref name="hookProfile"/>: its table (name matched exactly)
    /// in the machine config when that table carries a non-empty api_key, else its
    /// table in ~/.alrolio/config. Null when neither file has the table.
    /// </summary>
    public static ProfileIdentity? Resolve(string hookProfile)
    {
        // The machine config is the admin's / service's assignment and outranks what a
        // user signed in with, but only when it actually carries a key; an empty machine
        // table must not hide a user's working one.
        var machine = IniReader.ReadSection(AlrolioConfig.MachineConfigPath, hookProfile);
        if (!string.IsNullOrEmpty(machine.Get("api_key"))) return From(machine!);
        var user = IniReader.ReadSection(AlrolioConfig.UserConfigPath, hookProfile);
        if (user != null) return From(user);
        return machine != null ? From(machine) : null;
    }

    private static ProfileIdentity From(Dictionary<string, string> table) =>
        new(table.Get("api_key"), table.Get("agent_slug"));
}
