using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>One <c>[profile]</c> section of ~/.alrolio/config; empty strings for keys the section
/// does not carry.</summary>
public sealed record ProfileInfo(string Name, string ApiKey, string ApiUrl, string AgentSlug);

/// <summary>
/// Reads and writes the per-user INI file ~/.alrolio/config, the one HealthCheck and
/// InstallStatusReader read. Parsing follows those readers exactly, so a profile this class
/// reports is the profile they see.
/// </summary>
public static class ConfigWriter
{
    // Computed per call, not cached, so a changed HOME (tests, another user profile) is honoured.
    private static string ConfigPath() => AlrolioConfig.UserConfigPath;

    /// <summary>
    /// Sets api_key, api_url and agent_slug in <c>[profile]</c>, replacing them where present and
    /// appending them (or the section) where missing; every other section and key is left alone.
    /// Quiet on failure: the callers carry on whether or not the write landed.
    /// </summary>
    public static void Merge(string profile, string apiKey, string apiUrl, string agentSlug)
    {
        try
        {
            var path = ConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var existing = File.Exists(path) ? File.ReadAllText(path) : "";
            var merged = IniMerge.MergeTool(existing, profile, apiKey, apiUrl, agentSlug);
            WriteAtomic(path, merged);
        }
        catch { }
    }

    /// <summary>
    /// Drops the <c>[profile]</c> section — its header through the line before the next header —
    /// and leaves everything else as it was. A missing file or section changes nothing. Quiet on
    /// failure.
    /// </summary>
    public static void Remove(string profile)
    {
        try
        {
            var path = ConfigPath();
            if (!File.Exists(path)) return;
            var text = File.ReadAllText(path);
            var result = IniMerge.RemoveTable(text, profile);
            if (result != text) WriteAtomic(path, result);
        }
        catch { }
    }

    /// <summary>
    /// Every section of the file in the order it first appears. A section repeated later is
    /// folded into the first, and a later duplicate key wins, as in the other readers. A missing
    /// or unreadable file gives an empty list.
    /// </summary>
    public static List<ProfileInfo> ReadAll() =>
        (IniReader.ReadTables(ConfigPath()) ?? new()).Select(t => new ProfileInfo(
            t.Name, t.Keys.Get("api_key"), t.Keys.Get("api_url"), t.Keys.Get("agent_slug"))).ToList();

    /// <summary>The file's text as it is on disk, or "" when it is missing or unreadable.</summary>
    public static string ReadRaw()
    {
        try
        {
            var path = ConfigPath();
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// A key fit for the screen: a wax_sk_/wax_pk_ key keeps its prefix (the same result as the
    /// panel's own redaction regex), any other key keeps its first four characters, and a key too
    /// short to hide anything behind a prefix is masked whole.
    /// </summary>
    public static string MaskKey(string key)
    {
        const string Dots = "••••";
        if (string.IsNullOrEmpty(key)) return "";
        if (key.Length > 7 && key.StartsWith("wax_", StringComparison.Ordinal)
            && (key[4] == 's' || key[4] == 'p') && key[5] == 'k' && key[6] == '_')
            return key.Substring(0, 7) + Dots;
        // Showing four characters of an eight-character key would reveal half of it, so only
        // longer keys keep a prefix.
        if (key.Length > 8) return key.Substring(0, 4) + Dots;
        return Dots;
    }

    private static void WriteAtomic(string path, string content)
    {
        // The temp file sits beside the target so the move is a same-volume rename: readers see
        // the old file or the new one whole, never half of it.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }
}
