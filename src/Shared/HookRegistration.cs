using System.Text.Json.Nodes;
using BrabeRio.Services;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Whether Claude Code's own settings make it run a live wax-hook before each tool
/// use for a given hook profile — the governance gate, as opposed to the telemetry
/// hooks on the other events. Any OS.
/// </summary>
public static class HookRegistration
{
    /// <summary>The outcome of <see cref="Inspect"/>.</summary>
    /// <param name="Enforcing">
    /// True when home/.claude/settings.json has a PreToolUse hook that runs a live
    /// wax-hook for the profile.
    /// </param>
    public sealed record Result(bool Enforcing);

    /// <summary>
    /// Inspects <paramref name="home"/>/.claude/settings.json for a hooks.PreToolUse
    /// group whose hook command runs a live wax-hook with <c>--profile</c>
    /// <paramref name="tool"/> (a command without <c>--profile</c> belongs to
    /// "claude-code", as HookInstaller treats it). Missing or unreadable settings: not
    /// enforcing.
    /// </summary>
    /// <param name="userName">
    /// Whose home this is. The answer depends on the home folder alone; the name is
    /// part of the call because the service runs the same inspection across every
    /// user's profile and reports per user, where the home is looked up from the name.
    /// </param>
    /// <param name="home">The user's home folder.</param>
    /// <param name="tool">The hook profile, e.g. "claude-code".</param>
    public static Result Inspect(string userName, string home, string tool)
    {
        try
        {
            var path = Path.Combine(home, ".claude", "settings.json");
            if (!File.Exists(path)) return new Result(false);
            if (JsonNode.Parse(File.ReadAllBytes(path)) is not JsonObject root) return new Result(false);
            if (root["hooks"] is not JsonObject hooks || hooks["PreToolUse"] is not JsonArray groups)
                return new Result(false);

            var bundled = HookInstaller.BundledHookPath();
            foreach (var group in groups)
            {
                if (group is not JsonObject g || g["hooks"] is not JsonArray entries) continue;
                foreach (var entry in entries)
                {
                    // A non-string command is skipped, not fatal: one odd entry written by
                    // another tool must not hide ours.
                    if (entry is not JsonObject h || h["command"] is not JsonValue v
                        || !v.TryGetValue<string>(out var cmd)) continue;
                    if ((HookInstaller.ProfileFromCommand(cmd) ?? "claude-code") != tool) continue;
                    if (HookCommand.AnyLiveIn(cmd, bundled)) return new Result(true);
                }
            }
            return new Result(false);
        }
        catch { return new Result(false); }
    }
}
