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
            // The file's own line ending is kept, so a CRLF file stays CRLF after the rewrite.
            var newline = text.Contains("\r\n") ? "\r\n" : "\n";
            // The final line break is set aside, so removing the last section does not take the
            // end of the previous one's last line with it.
            bool endsWithNewline = text.EndsWith('\n');
            if (endsWithNewline) text = text.Substring(0, text.Length - 1).TrimEnd('\r');
            var lines = text.Split('\n');
            var kept = new List<string>(lines.Length);
            bool inTarget = false;
            bool removed = false;
            foreach (var rawLine in lines)
            {
                var line = rawLine.TrimEnd('\r');
                var trimmed = line.Trim();
                if (IniReader.TryHeader(trimmed, out var name))
                {
                    // Every header re-decides, so a repeated [profile] further down goes too, the
                    // same way the readers would merge it into the profile.
                    inTarget = name == profile;
                    if (inTarget) removed = true;
                }
                if (!inTarget) kept.Add(line);
            }
            if (!removed) return;
            var result = string.Join(newline, kept);
            if (endsWithNewline && result.Length > 0) result += newline;
            WriteAtomic(path, result);
        }
        catch { }
    }

    /// <summary>
    /// Every section of the file in the order it first appears. A section repeated later is
    /// folded into the first, and a later duplicate key wins, as in the other readers. A missing
    /// or unreadable file gives an empty list.
    /// </summary>
    public static List<ProfileInfo> ReadAll()
    {
        var order = new List<string>();
        var sections = new Dictionary<string, Dictionary<string, string>>();
        try
        {
            var path = ConfigPath();
            if (!File.Exists(path)) return new List<ProfileInfo>();

            // Keys before the first header belong to no profile and are ignored.
            Dictionary<string, string>? current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (IniReader.TryHeader(line, out var name))
                {
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[name] = current;
                        order.Add(name);
                    }
                    continue;
                }
                // Same key rules as the other readers (split at the first '=', quotes stripped).
                if (current != null && IniReader.TryKeyValue(line, out var key, out var value))
                    current[key] = value;
            }
        }
        catch { }

        var result = new List<ProfileInfo>(order.Count);
        foreach (var name in order)
        {
            var values = sections[name];
            result.Add(new ProfileInfo(
                name,
                values.GetValueOrDefault("api_key", ""),
                values.GetValueOrDefault("api_url", ""),
                values.GetValueOrDefault("agent_slug", "")));
        }
        return result;
    }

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
