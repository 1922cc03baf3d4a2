using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrabeRio.Services;

public sealed class InstallStatus
{
    // True if the bundled hook script is reachable. The hook is launched as a child of
    // every Claude session, so its physical presence on disk is the binary-installed
    // signal — there's no standalone install step that creates a separate binary.
    public bool BinaryInstalled { get; set; }
    public string? BinaryVersion { get; set; } = null;   // bundled hook isn't versioned today; placeholder

    // Profiles found in ~/.claude/settings.json's hooks block whose commands route
    // through claude-code hook (the install path writes exactly this shape) or
    // reference the bundled script.
    public HashSet<string> ConfiguredProfiles { get; set; } = new();

    // Profiles found in ~/.alrolio/config with a non-empty api_key — narrows
    // "configured" to "authenticated."
    public HashSet<string> ProfilesWithApiKey { get; set; } = new();

    // Legacy hooks — "claude-code hook" invocations that DON'T route through the
    // bundled script (i.e. a separately-installed binary's hook entries). Detected
    // so the UI can warn the user about pre-existing legacy hooks that would
    // double-fire alongside the new one until removed.
    public bool LegacyHooksPresent { get; set; }

    // Retired-era bridge artifact: a ~/.claude/.mcp.json server whose command is
    // "wax". Not removable from here (user-owned file). False means "none found",
    // which includes the safe unparsable-file case.
    public bool LegacyMcpPresent { get; set; }

    public bool DetectionComplete { get; set; }
}

public static class InstallStatusReader
{
    /// <summary>
    /// The bundled path is resolved once and handed to both scanners, so "ours" and "legacy" are
    /// judged against the same path.
    /// </summary>
    public static InstallStatus Detect()
    {
        var bundled     = HookInstaller.BundledHookPath();
        var installed   = bundled != null;
        var configured  = ConfiguredProfilesFromSettings(bundled);
        var authed      = ProfilesWithApiKeyFromConfig();
        var (legacy, legacyMcp) = DetectLegacyArtifacts(bundled);
        return new InstallStatus
        {
            BinaryInstalled     = installed,
            BinaryVersion       = installed ? "bundled" : null,
            ConfiguredProfiles  = configured,
            ProfilesWithApiKey  = authed,
            LegacyHooksPresent  = legacy,
            LegacyMcpPresent    = legacyMcp,
            DetectionComplete   = true,
        };
    }

    // Walks ~/.claude/settings.json's hooks block, collects profile names from any
    // command that routes through `claude-code hook`, references the bundled script
    // path, or uses the older wax-hook router wiring.
    public static HashSet<string> ConfiguredProfilesFromSettings(string? bundledPath)
    {
        var result = new HashSet<string>();
        var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
        if (!File.Exists(settingsPath)) return result;
        JsonObject? root;
        // Parse errors AND the outer cast must be guarded — a non-object settings root
        // (array/string) would otherwise throw InvalidCastException OUT of Detect(),
        // which lands on a background thread and KILLS THE WHOLE APP.
        // Mirrors the inner AsObject() 'as' pattern.
        try {
            // A root that parses to an array, string or literal null takes this return, so the
            // method never throws past here on a non-object root.
            if (JsonNode.Parse(File.ReadAllBytes(settingsPath)) is not JsonObject r) return result;
            root = r;
        } catch { return result; }
        // A missing or non-object hooks block means no configured profiles, not an error.
        if (root["hooks"] is not JsonObject hooksBlock) return result;

        foreach (var (_, eventNode) in hooksBlock)
        {
            if (eventNode is not JsonArray eventGroups) continue;
            foreach (var group in eventGroups)
            {
                if (group is not JsonObject g) continue;
                if (g["hooks"] is not JsonArray hooksList) continue;
                foreach (var h in hooksList)
                {
                    if (h is not JsonObject hook) continue;
                    var cmd = HookInstaller.CommandOf(hook);
                    // Ours: the bundled script path, a "claude-code hook" route, or
                    // the older "wax-hook" router wiring.
                    if ((bundledPath != null && cmd.Contains(bundledPath, StringComparison.OrdinalIgnoreCase))
                        || cmd.Contains("claude-code hook", StringComparison.Ordinal)
                        || cmd.Contains("wax-hook", StringComparison.OrdinalIgnoreCase))  // ours regardless of marker
                    {
                        // A matching command with no extractable profile is skipped rather than
                        // added as an empty name.
                        var prof = HookInstaller.ProfileFromCommand(cmd);
                        if (!string.IsNullOrEmpty(prof)) result.Add(prof);
                    }
                }
            }
        }
        return result;
    }

    // Reads ~/.alrolio/config (INI-style sections) and returns every section that
    // carries a non-empty api_key.
    public static HashSet<string> ProfilesWithApiKeyFromConfig()
    {
        var result = new HashSet<string>();
        var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrolio", "config");
        if (!File.Exists(configPath)) return result;
        // Keys that appear before the first section header belong to no profile and are ignored.
        string? current = null;
        foreach (var raw in File.ReadAllLines(configPath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The header text is trimmed, so "[ dev ]" yields "dev"; a repeated section just
            // re-selects it, and the set removes duplicates.
            if (line.StartsWith('[') && line.EndsWith(']')) { current = line.Substring(1, line.Length - 2).Trim(); continue; }
            if (current == null) continue;
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line.Substring(0, eq).Trim();
            // The line is split at the first '=', so values may contain '='; quotes are stripped,
            // so api_key = "" counts as empty.
            var val = line.Substring(eq + 1).Trim().Trim('"');
            if (key == "api_key" && !string.IsNullOrEmpty(val)) result.Add(current);
        }
        return result;
    }

    // Legacy hooks: a "claude-code hook" command that doesn't reference the bundled
    // script. Legacy MCP: a ~/.claude/.mcp.json server whose command is "wax".
    // Unparsable files count as "none found".
    public static (bool, bool) DetectLegacyArtifacts(string? bundledPath)
    {
        bool legacyHooks = false;
        bool legacyMcp = false;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        bool HasLegacyHook(JsonObject hooksBlock)
        {
            foreach (var (_, eventNode) in hooksBlock)
            {
                if (eventNode is not JsonArray eventGroups) continue;
                foreach (var group in eventGroups)
                {
                    if (group is not JsonObject g) continue;
                    if (g["hooks"] is not JsonArray hooksList) continue;
                    foreach (var h in hooksList)
                    {
                        if (h is not JsonObject hook) continue;
                        var cmd = HookInstaller.CommandOf(hook);
                        // When no bundled script exists, every claude-code hook command counts as
                        // legacy.
                        if (cmd.Contains("claude-code hook", StringComparison.Ordinal)
                            && (bundledPath == null || !cmd.Contains(bundledPath, StringComparison.OrdinalIgnoreCase)))
                            return true;
                    }
                }
            }
            return false;
        }

        var settingsPath = Path.Combine(home, ".claude", "settings.json");
        if (File.Exists(settingsPath))
        {
            try
            {
                // The 'as' cast turns a non-object root into "no legacy hooks" instead of an
                // InvalidCastException.
                if ((JsonNode.Parse(File.ReadAllBytes(settingsPath)) as JsonObject)?["hooks"] is JsonObject hooksBlock)
                    legacyHooks = HasLegacyHook(hooksBlock);
            }
            catch { }
        }

        var mcpPath = Path.Combine(home, ".claude", ".mcp.json");
        if (File.Exists(mcpPath))
        {
            try
            {
                if ((JsonNode.Parse(File.ReadAllBytes(mcpPath)) as JsonObject)?["mcpServers"] is JsonObject servers)
                {
                    foreach (var (_, serverNode) in servers)
                    {
                        // This is an exact, case-sensitive match on "wax"; a command like
                        // "wax.exe" or a full path does not count.
                        if (serverNode is JsonObject server && (server["command"]?.GetValue<string>() ?? "") == "wax")
                        {
                            legacyMcp = true;
                            // One match settles the answer, so the scan stops here.
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        return (legacyHooks, legacyMcp);
    }
}
