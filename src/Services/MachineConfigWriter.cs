using System;
using System.IO;
using System.Runtime.Versioning;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// Direct merge-write of the machine-wide Alrolio config. When the process lacks
/// permission to write it, the request is handed to the machine-config broker
/// instead.
///
/// Merge contract: per tool table, each key is replaced when already present and
/// appended when missing — NEVER overwrite another tool's keys. Atomic: temp + rename.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineConfigWriter
{
    public static bool TryMerge(string tool, string apiKey, string apiUrl, string agentSlug = "")
    {
        try
        {
            // A managed or enrolled machine is pinned to its own control plane: refuse
            // to write credentials that point anywhere else.
            var enrolled = DeviceIdentity.ReadEnrolled();
            // A managed credential's URL takes precedence over the enrolled one.
            string? pinnedUrl = AlrolioConfig.IsManagedCredential
                ? AlrolioConfig.ResolveConnectCredentials().ApiUrl
                : enrolled.HasValue ? enrolled.Value.ApiUrl : null;
            // The write is refused only when the machine is pinned to a non-empty URL. An unpinned
            // machine, or an empty pinned URL, accepts any apiUrl.
            if ((AlrolioConfig.IsManagedCredential || enrolled.HasValue)
                && !string.IsNullOrEmpty(pinnedUrl)
                && !AlrolioConfig.SameControlplane(pinnedUrl, apiUrl))
                return false;

            Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
            var path = AlrolioConfig.MachineConfigPath;
            // When the file is missing, this merges into empty text, so the first write produces a
            // file holding only this tool's table.
            var merged = MergeIni(File.Exists(path) ? File.ReadAllText(path) : "", tool, apiKey, apiUrl, agentSlug);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, merged);
            // Write to a temp file, then rename over the target, so readers see either the old
            // file or the new one whole.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Only access denial falls back to the broker, and the request carries the current
            // user name. Every other failure returns false.
            return MachineConfigBroker.Submit(new MachineConfigBroker.Request(
                tool, apiKey, apiUrl, agentSlug, Environment.UserName));
        }
        catch
        {
            return false;
        }
    }

    internal static string MergeIni(string existing, string tool, string apiKey, string apiUrl, string agentSlug)
        => IniMerge.MergeTool(existing, tool, apiKey, apiUrl, agentSlug);
}
