using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Per-user Codex hook entries left over from before the managed config took over.
/// While the managed config enforces the wax-hook, a user entry for it would run the
/// hook a second time on every event, so those entries are removed. Any OS.
/// </summary>
public static class CodexLeftoverHooks
{
    private const string HookMarker = "wax-hook";

    /// <summary>The user's Codex hook file, <paramref name="home"/>/.codex/hooks.json.</summary>
    public static string UserHooksPath(string home) => Path.Combine(home, ".codex", "hooks.json");

    /// <summary>
    /// When <paramref name="enforcing"/> and <paramref name="path"/> holds a JSON
    /// object with a "hooks" object (event → [{matcher?, hooks:[{type, command}]}]),
    /// removes every hook whose command contains "wax-hook", then the groups and events
    /// that removal left empty, writes the file back atomically and logs what was
    /// removed. Otherwise — not enforcing, no file, nothing to remove, a file that does
    /// not parse — the file is left exactly as it is.
    /// </summary>
    public static void Prune(string path, bool enforcing, Action<string> log)
    {
        // Without the managed config the user entry is the only thing running the hook;
        // removing it would switch governance off.
        if (!enforcing) return;
        try
        {
            if (!File.Exists(path)) return;
            JsonObject? root;
            try { root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
            catch (JsonException)
            {
                // A file we cannot read back faithfully is not ours to rewrite; it is
                // left alone quietly, since this runs every pass.
                return;
            }
            if (root?["hooks"] is not JsonObject hooks) return;

            var removed = 0;
            foreach (var eventName in hooks.Select(kv => kv.Key).ToList())
            {
                if (hooks[eventName] is not JsonArray groups) continue;
                var eventTouched = false;
                for (var gi = groups.Count - 1; gi >= 0; gi--)
                {
                    if (groups[gi] is not JsonObject g || g["hooks"] is not JsonArray entries) continue;
                    var groupTouched = false;
                    for (var hi = entries.Count - 1; hi >= 0; hi--)
                    {
                        if (entries[hi] is JsonObject h && h["command"] is JsonValue v
                            && v.TryGetValue<string>(out var cmd)
                            && cmd.Contains(HookMarker, StringComparison.OrdinalIgnoreCase))
                        {
                            entries.RemoveAt(hi);
                            removed++;
                            groupTouched = true;
                        }
                    }
                    // Only groups this pass emptied are dropped; one the user left empty
                    // is theirs.
                    if (groupTouched && entries.Count == 0)
                    {
                        groups.RemoveAt(gi);
                        eventTouched = true;
                    }
                }
                if (eventTouched && groups.Count == 0) hooks.Remove(eventName);
            }
            if (removed == 0) return;

            var tmp = path + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Codex may read the file at any moment; the rename means it sees the old
            // file or the new one whole.
            File.Move(tmp, path, overwrite: true);
            log($"pruned {removed} leftover wax-hook {(removed == 1 ? "entry" : "entries")} from {path} (the managed config already runs it)");
        }
        catch (Exception ex)
        {
            log($"could not prune leftover wax-hook entries from {path} ({ex.GetType().Name}: {ex.Message})");
        }
    }
}
