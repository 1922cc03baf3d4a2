using System;
using System.Collections.Generic;

namespace BrabeRio.Services;

/// <summary>
/// Matcher logic shared by every universal-hook tool — the matcher contract
/// (substring OR over `|`-separated tokens) must be identical everywhere so per-tool
/// profile definitions are reusable across Claude/Codex/etc.
/// </summary>
public sealed class HooksToolProfile
{
    /// <summary>Tools the cloud governance engine reads from hook events. A profile that
    /// trims any of these silently blinds a role-constrained agent to that tool class.
    /// "Write" also covers NotebookEdit, which matches by substring.</summary>
    public static readonly string[] Required = { "Bash", "Edit", "Write", "Read", "Grep" };

    // When Events is set, an event missing from it counts as off; only a null Events
    // falls back to the caller's default.
    public bool Enabled { get; init; }                                          // universal hook on/off (default false)
    public Dictionary<string, bool>? Events { get; init; }                      // Claude hook event names; null => caller default
    public List<string>? Matchers { get; init; }                                // null/empty => caller fallback; always union with Required
    public Dictionary<string, int>? Timeouts { get; init; }                     // per-event timeout override in seconds

    public bool Wants(string ev, bool def) =>
        Events != null ? Events.TryGetValue(ev, out var v) && v : def;

    public int TimeoutFor(string ev, int def) =>
        Timeouts != null && Timeouts.TryGetValue(ev, out var v) ? Math.Min(Math.Max(v, 1), 120) : def;

    public string Matcher(string fallback)
    {
        var parts = (Matchers is { Count: > 0 } ? new List<string>(Matchers) : new List<string>(fallback.Split('|', StringSplitOptions.RemoveEmptyEntries)));
        foreach (var m in Required) if (!parts.Contains(m)) parts.Add(m);
        return string.Join("|", parts);
    }
}
