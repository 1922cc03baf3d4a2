using System.Runtime.Versioning;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// Reads and writes the machine [capture] block — the Manage On/Off state
/// Setup drives. Pure merge core for testing; TrySet is the production entry.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CapturePolicyWriter
{
    public const string SectionName = "capture";

    public static readonly string[] DefaultHosts =
    {
        "api.openai.com", "api.anthropic.com", "api.groq.com",
        "generativelanguage.googleapis.com", "api.cursor.sh", "api2.cursor.sh",
        "api3.cursor.sh", "api.mistral.ai", "api.together.xyz",
        "api.fireworks.ai", "api.perplexity.ai",
    };

    /// <summary>
    /// Persist the [capture] block into the machine config, replacing or
    /// appending the block. Writes temp-then-File.Move so concurrent readers
    /// never observe a half-written file.
    ///
    /// When the direct write is denied, the request is handed to the machine
    /// config broker instead.
    /// Returns false (quiet, never throws) on failure.
    /// </summary>
    public static bool TrySet(
        bool enabled,
        IEnumerable<string>? hosts = null,
        IEnumerable<string>? processes = null)
    {
        // A null hosts list falls back to DefaultHosts, but an empty list is honoured and joins to
        // an empty string.
        var hostsStr = string.Join(",", hosts ?? DefaultHosts);
        // A null process list gives an empty string, not a default set.
        var procsStr = string.Join(",", processes ?? []);
        try
        {
            Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
            var path = AlrolioConfig.MachineConfigPath;
            // A missing config starts from empty content, so the merge output holds only the
            // capture block.
            var existing = File.Exists(path) ? File.ReadAllText(path) : "";
            var updated = MergeCaptureSection(
                existing,
                enabled ? "1" : "0", hostsStr, procsStr);
            // The temp file sits beside the target so File.Move replaces it in one step on the
            // same volume.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, updated);
            // A leftover .tmp from an earlier failed run is overwritten by WriteAllText above and
            // needs no cleanup.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Only a denied write goes to the broker; every other failure returns false. The
            // broker gets the same joined strings and the requesting user's name.
            return MachineConfigBroker.SubmitCapture(
                new MachineConfigBroker.CaptureRequest(
                    enabled, hostsStr, procsStr, Environment.UserName));
        }
        catch { return false; }
    }

    public sealed record CaptureState(
        bool Enabled,
        IReadOnlyList<string> Hosts,
        IReadOnlyList<string> Processes);

    /// <summary>
    /// Read goes through the resolved capture policy rather than parsing this file, so it can
    /// differ from what TrySet just wrote.
    /// </summary>
    public static CaptureState Read()
    {
        var p = AlrolioConfig.ResolveCapturePolicy();
        return new CaptureState(p.Enabled, p.InterceptHosts, p.InterceptProcesses);
    }

    /// <summary>
    /// Pure merge: given existing config.ini content, a capture enabled flag,
    /// comma-separated hosts and processes, return updated content with the
    /// [capture] block replaced or appended. All other sections preserved.
    /// Delegates to Shared IniMerge.MergeCapture.
    /// </summary>
    internal static string MergeCaptureSection(
        string existing, string enabled, string hosts, string processes)
        => IniMerge.MergeCapture(existing, enabled, hosts, processes);
}
