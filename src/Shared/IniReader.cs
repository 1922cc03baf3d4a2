namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The one INI reader behind the Shared types, with the same rules as the readers
/// in Services (HealthCheck.ReadProfile, InstallStatusReader): lines are trimmed,
/// blank and # lines skipped, a [section] header's name is trimmed and matched
/// exactly, a key line is split at its first '=', key and value are trimmed and
/// surrounding double quotes are stripped from the value. IniMerge classifies lines
/// with the same two helpers, so what it writes is what these read back.
/// </summary>
internal static class IniReader
{
    /// <summary>True when the trimmed line is a [section] header; <paramref name="name"/> is trimmed.</summary>
    internal static bool TryHeader(string trimmed, out string name)
    {
        if (trimmed.Length >= 2 && trimmed.StartsWith('[') && trimmed.EndsWith(']'))
        {
            name = trimmed[1..^1].Trim();
            return true;
        }
        name = "";
        return false;
    }

    /// <summary>
    /// True when the trimmed line is a key line. Blank and comment lines are not, and
    /// neither is a line without '='.
    /// </summary>
    internal static bool TryKeyValue(string trimmed, out string key, out string value)
    {
        key = value = "";
        if (trimmed.Length == 0 || trimmed.StartsWith('#')) return false;
        var eq = trimmed.IndexOf('=');
        if (eq < 0) return false;
        key = trimmed[..eq].Trim();
        value = trimmed[(eq + 1)..].Trim().Trim('"');
        return true;
    }

    /// <summary>
    /// Every table in the file in the order it first appears, with its keys (keys
    /// case-insensitive; a repeated table is folded into the first and a later
    /// duplicate key wins, as in HealthCheck). Null when the file is missing or
    /// unreadable.
    /// </summary>
    internal static List<(string Name, Dictionary<string, string> Keys)>? ReadTables(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var tables = new List<(string Name, Dictionary<string, string> Keys)>();
            // Keys before the first header belong to no table and are never returned.
            Dictionary<string, string>? current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (TryHeader(line, out var name))
                {
                    current = tables.Find(t => t.Name == name).Keys;
                    if (current == null)
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        tables.Add((name, current));
                    }
                    continue;
                }
                if (current != null && TryKeyValue(line, out var key, out var value))
                    current[key] = value;
            }
            return tables;
        }
        catch
        {
            // An unreadable config reads as absent, never as an error the caller must handle.
            return null;
        }
    }

    /// <summary>
    /// The keys of the <c>[section]</c> table. Null when the file is missing or
    /// unreadable, or holds no such table — callers tell "absent" from "present but
    /// empty".
    /// </summary>
    internal static Dictionary<string, string>? ReadSection(string path, string section)
        => ReadTables(path)?.Find(t => t.Name == section).Keys;

    /// <summary>The value of <paramref name="key"/>, or "" when missing.</summary>
    internal static string Get(this Dictionary<string, string>? table, string key)
        => table != null && table.TryGetValue(key, out var v) ? v : "";
}
