/*
 * Shows, for four tool hook files in the user's home folder, which hook entries IsAlrolio
 * recognizes, and flags event names outside ClaudeValid or files that fail to read. OnVisible runs
 * Reload at once and then every four seconds on a DispatcherTimer until OnHidden stops it. Reload
 * reads each file through ReadClaude or ReadFlat, which share ReadJson, GetString and GetTimeout
 * and return a ToolReport of sorted HookRow entries. BuildCard turns each report into a bordered
 * card whose dot color and status text come from StatusColor and StatusText, and BuildTable lists
 * the rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrabeRio;

/// <summary>
/// Review what Alrolio wired into each AI tool's hook file, and flag entries
/// whose event name the tool's schema rejects, or files that fail to parse.
/// </summary>
public partial class HooksPanel : UserControl
{
    // Theme
    private static readonly Color Text    = Color.FromRgb(0xE6, 0xE6, 0xEC);
    private static readonly Color Muted   = Color.FromRgb(0x73, 0x73, 0x7A);
    private static readonly Color Caption = Color.FromRgb(0x52, 0x55, 0x5E);
    private static readonly Color Green   = Color.FromRgb(0x52, 0xFE, 0xCA);
    private static readonly Color Red     = Color.FromRgb(0xFF, 0x66, 0x66);
    private static readonly Color CardBg  = Color.FromRgb(0x18, 0x19, 0x24);
    private static readonly Color CardBrd = Color.FromRgb(0x26, 0x27, 0x3A);

    /// <summary>Hook event names Claude Code's settings.json schema will accept.</summary>
    private static readonly HashSet<string> ClaudeValid = new(StringComparer.Ordinal)
    {
        "SessionStart", "UserPromptSubmit",
        "PreToolUse", "PostToolUse",
        "Notification", "Stop","SubagentStop", "SessionEnd",
        "PreCompact",
        "PostToolUseFailure", "PermissionRequest", "PermissionDenied",
        "SubagentStart", "StopFailure", "TeammateIdle",
        "TaskCreated", "TaskCompleted",
        "InstructionsLoaded", "CwdChanged", "ConfigChange", "FileChanged",
        "PostCompact", "WorktreeCreate", "WorktreeRemove",
        "Elicitation", "ElicitationResult",
    };

    /// <summary>
    /// Non-null only between OnVisible and OnHidden; keeping the reference lets both methods stop
    /// the running timer.
    /// </summary>
    private DispatcherTimer? _timer;

    public HooksPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stops any earlier timer first, so calling OnVisible twice does not leave two timers each
    /// reloading every four seconds. Reload runs once right away so the cards are filled before the
    /// first tick. DispatcherTimer raises Tick on the UI thread, which is why Reload may rebuild
    /// CardsStack directly.
    /// </summary>
    public void OnVisible()
    {
        _timer?.Stop();
        Reload();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _timer.Tick += (_, _) => Reload();
        _timer.Start();
    }

    /// <summary>
    /// Setting the field to null after Stop lets a later OnVisible start a fresh timer; calling
    /// OnHidden when no timer exists does nothing.
    /// </summary>
    public void OnHidden()
    {
        _timer?.Stop();
        _timer = null;
    }

    // ── Reading ──────────────────────────────────────────────────────────

    private static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// One hook entry flattened out of a tool's JSON; its fields are described inline.
    /// </summary>
    private sealed record HookRow(
        string  Event,       // hook slot name ("PreToolUse", "response", ...)
        string? Matcher,     // `matcher` field, when present (Claude only)
        string  Command,     // full hook command string
        int?    Timeout,     // `timeout` seconds, when set
        bool    ValidForTool // is this slot name in the tool's schema?
    );

    /// <summary>
    /// Result of reading one tool's file. A missing file gives Exists false, no ParseError and an
    /// empty Entries list.
    /// </summary>
    private sealed record ToolReport(
        string Tool,
        string Path,
        bool Exists,
        string? ParseError,
        List<HookRow> Entries
    )
    {
        /// <summary>
        /// Computed on each access by scanning Entries, so StatusColor and StatusText each rescan
        /// the list.
        /// </summary>
        public int InvalidCount => Entries.Count(e => !e.ValidForTool);
    }

    /// <summary>True when a hook command belongs to Alrolio governance.</summary>
    private static bool IsAlrolio(string cmd) =>
        cmd.Contains("wax-hook", StringComparison.Ordinal)
        || cmd.Contains("claude-code hook", StringComparison.Ordinal)
        || cmd.Contains("alrolio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Separates three outcomes: a missing file gives (null, null), a readable and parsable file
    /// gives (root, null), and any exception from reading or parsing gives (null, message). Callers
    /// treat a non-null error as a rejected file, so an I/O failure is shown the same way as
    /// invalid JSON.
    /// </summary>
    private static (JsonElement? root, string? error) ReadJson(string path)
    {
        if (!File.Exists(path)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // RootElement is only valid while doc is alive — clone it out.
            return (doc.RootElement.Clone(), null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Returns a timeout only when it is a JSON number that fits an Int32 with no fraction. For
    /// example 30 yields 30, while 2.5, the string "30" or a missing field yield null, and the
    /// table then shows a dash.
    /// </summary>
    private static int? GetTimeout(JsonElement obj)
    {
        if (obj.ValueKind == JsonValueKind.Object &&
            obj.TryGetProperty("timeout", out var t) &&
            t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out var n))
            return n;
        return null;
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value, so callers
    /// can skip malformed entries with a single null check.
    /// </summary>
    private static string? GetString(JsonElement obj, string prop)
    {
        if (obj.ValueKind == JsonValueKind.Object &&
            obj.TryGetProperty(prop, out var v) &&
            v.ValueKind == JsonValueKind.String)
            return v.GetString();
        return null;
    }

    /// <summary>
    /// Claude Code shape:
    /// {"hooks":{"PreToolUse":[{"matcher":"*","hooks":[{"type":"command","command":"…"}]}]}}
    /// </summary>
    private ToolReport ReadClaude()
    {
        // The path is fixed under the user profile. Only this reader walks matcher groups and
        // checks slot names against ClaudeValid.
        var path = Path.Combine(Home, ".claude", "settings.json");
        var (root, err) = ReadJson(path);
        var rows = new List<HookRow>();

        // A non-object root or a missing or non-object "hooks" leaves the list empty without any
        // error. The file then reports "no Alrolio hooks" rather than "file rejected".
        if (root is { } r && r.ValueKind == JsonValueKind.Object &&
            r.TryGetProperty("hooks", out var hooksObj) && hooksObj.ValueKind == JsonValueKind.Object)
        {
            // Each property of hooks is one event slot, such as PreToolUse; slots whose value is
            // not an array are ignored.
            foreach (var slot in hooksObj.EnumerateObject())
            {
                if (slot.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var matcherGroup in slot.Value.EnumerateArray())
                {
                    // Each array item is a matcher group that nests its own hooks array. Groups
                    // without that array are skipped, and a group without a string matcher keeps a
                    // null Matcher.
                    if (matcherGroup.ValueKind != JsonValueKind.Object) continue;
                    var matcher = GetString(matcherGroup, "matcher");
                    if (!matcherGroup.TryGetProperty("hooks", out var hooks) ||
                        hooks.ValueKind != JsonValueKind.Array) continue;
                    foreach (var h in hooks.EnumerateArray())
                    {
                        var cmd = GetString(h, "command");
                        // Only commands that IsAlrolio matches are listed. Entries from other
                        // sources are skipped even when their slot name is invalid, so
                        // InvalidCount counts Alrolio rows only.
                        if (cmd == null || !IsAlrolio(cmd)) continue;
                        // Validity is decided per slot name with ordinal comparison, so a slot
                        // named pretooluse is flagged invalid even though PreToolUse is accepted.
                        rows.Add(new HookRow(slot.Name, matcher, cmd, GetTimeout(h),
                            ClaudeValid.Contains(slot.Name)));
                    }
                }
            }
        }

        // Sorted ordinally by event name so the table order does not depend on the order of slots
        // in the file; uppercase names sort before lowercase ones.
        rows.Sort((a, b) => string.CompareOrdinal(a.Event, b.Event));
        // Exists is checked here separately from ReadJson, so a missing file yields Exists false
        // with no error and an empty list.
        return new ToolReport("Claude Code", path, File.Exists(path), err, rows);
    }

    /// <summary>
    /// Flat shape (Cursor / Copilot / Windsurf):
    /// {"hooks":{"beforeSubmitPrompt":[{"type":"command","command":"…"}]}}
    /// </summary>
    private ToolReport ReadFlat(string tool, string path)
    {
        // Follows the same steps as ReadClaude with one level less nesting: each slot holds
        // command objects directly, with no matcher groups.
        var (root, err) = ReadJson(path);
        var rows = new List<HookRow>();

        if (root is { } r && r.ValueKind == JsonValueKind.Object &&
            r.TryGetProperty("hooks", out var hooksObj) && hooksObj.ValueKind == JsonValueKind.Object)
        {
            foreach (var slot in hooksObj.EnumerateObject())
            {
                if (slot.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var h in slot.Value.EnumerateArray())
                {
                    var cmd = GetString(h, "command");
                    if (cmd == null || !IsAlrolio(cmd)) continue;
                    // Rows here carry no matcher and ValidForTool is set to true, so InvalidCount
                    // stays zero for these reports. Their status can therefore only be rejected,
                    // not installed, empty or all valid.
                    rows.Add(new HookRow(slot.Name, null, cmd, GetTimeout(h), true));
                }
            }
        }

        rows.Sort((a, b) => string.CompareOrdinal(a.Event, b.Event));
        return new ToolReport(tool, path, File.Exists(path), err, rows);
    }

    private void Reload()
    {
        // This list fixes the card order, one card per tool, and every tick rereads all four files
        // from disk.
        var reports = new List<ToolReport>
        {
            ReadClaude(),
            ReadFlat("Cursor",          Path.Combine(Home, ".cursor",        "hooks.json")),
            ReadFlat("GitHub Copilot",  Path.Combine(Home, ".copilot",       "hooks", "alrolio.json")),
            ReadFlat("Windsurf",        Path.Combine(Home, ".codeium",       "windsurf", "hooks.json")),
        };

        // Cards are rebuilt from scratch on each reload rather than updated, so no view state
        // carries over between ticks.
        CardsStack.Children.Clear();
        foreach (var r in reports)
            CardsStack.Children.Add(BuildCard(r));
    }

    // ── View ─────────────────────────────────────────────────────────────

    private static Color StatusColor(ToolReport r)
    {
        // A parse error or any invalid row takes precedence over everything else, so a file with
        // one bad slot among many good ones still shows red; a missing or empty file shows muted.
        if (r.ParseError != null || r.InvalidCount > 0) return Red;
        if (!r.Exists || r.Entries.Count == 0)          return Muted;
        return Green;
    }

    private static string StatusText(ToolReport r)
    {
        // Checks run in the same order as StatusColor: parse error, missing file, empty list,
        // invalid rows, all valid. For example, a report with three rows, one under an event
        // outside ClaudeValid, reads "1 invalid — tool rejects file".
        if (r.ParseError != null)           return "file rejected";
        if (!r.Exists)                      return "not installed";
        if (r.Entries.Count == 0)           return "no Alrolio hooks";
        if (r.InvalidCount > 0)
            return $"{r.InvalidCount} invalid — tool rejects file";
        return $"{r.Entries.Count} hooks · all valid";
    }

    /// <summary>
    /// Builds one card: a title row, the file path, then exactly one of an error message, a note or
    /// the hook table, chosen in the same order StatusText uses.
    /// </summary>
    private Control BuildCard(ToolReport r)
    {
        var card = new StackPanel { Spacing = 10 };

        // Title row: dot · TOOL NAME · status pill
        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The dot and the status text both take their color from StatusColor, so they always
        // agree.
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 8, Height = 8, Fill = new SolidColorBrush(StatusColor(r)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(dot, 0); title.Children.Add(dot);
        var name = new TextBlock { Text = r.Tool, FontSize = 15, FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Text), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 1); title.Children.Add(name);
        var status = new TextBlock { Text = StatusText(r), FontSize = 11,
            Foreground = new SolidColorBrush(StatusColor(r)),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(status, 2); title.Children.Add(status);
        card.Children.Add(title);

        // The path is trimmed with an ellipsis rather than wrapped, so a long path stays on one
        // line.
        card.Children.Add(new TextBlock
        {
            Text = r.Path, FontSize = 11, FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
            Foreground = new SolidColorBrush(Caption), TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The error branch comes first because a file that failed to read still exists on disk.
        if (r.ParseError != null)
        {
            card.Children.Add(new TextBlock
            {
                Text = "File is not valid JSON — the tool cannot load it: " + r.ParseError,
                FontSize = 11, Foreground = new SolidColorBrush(Red), TextWrapping = TextWrapping.Wrap
            });
        }
        else if (!r.Exists)
        {
            card.Children.Add(Note("Not installed on this machine."));
        }
        else if (r.Entries.Count == 0)
        {
            card.Children.Add(Note("No Alrolio hooks in this file."));
        }
        else
        {
            // Reached only when the file exists, was read without error and has at least one row
            // that IsAlrolio matched.
            card.Children.Add(BuildTable(r));
        }

        return new Border
        {
            Background = new SolidColorBrush(CardBg),
            BorderBrush = new SolidColorBrush(CardBrd),
            BorderThickness = new Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Thickness(14),
            Child = card
        };
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = new SolidColorBrush(Muted), TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The header and each row are separate grids built from the same column string, so the fixed
    /// 14, 130 and 120 pixel columns line up across rows. The star and Auto columns are sized
    /// within each row.
    /// </summary>
    private static Control BuildTable(ToolReport r)
    {
        var table = new StackPanel { Spacing = 4 };

        // Header
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("14,130,120,*,Auto") };
        head.Children.Add(HeadCell("", 0));
        head.Children.Add(HeadCell("EVENT", 1));
        head.Children.Add(HeadCell("MATCHER", 2));
        head.Children.Add(HeadCell("COMMAND", 3));
        head.Children.Add(HeadCell("T/O", 4));
        table.Children.Add(head);

        foreach (var h in r.Entries)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("14,130,120,*,Auto") };

            // The small dot and the event text both turn red for a slot name the tool does not
            // accept.
            var valid = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 6, Height = 6,
                Fill = new SolidColorBrush(h.ValidForTool ? Green : Red),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(valid, 0); row.Children.Add(valid);

            var ev = new TextBlock
            {
                Text = h.Event, FontSize = 11, FontWeight = FontWeight.Medium,
                Foreground = new SolidColorBrush(h.ValidForTool ? Text : Red)
            };
            Grid.SetColumn(ev, 1); row.Children.Add(ev);

            // Rows from the flat shape, and Claude groups without a matcher, have a null Matcher
            // and show a dash.
            var mat = new TextBlock
            {
                Text = h.Matcher ?? "—", FontSize = 10, Foreground = new SolidColorBrush(Muted)
            };
            Grid.SetColumn(mat, 2); row.Children.Add(mat);

            var cmd = new TextBlock
            {
                Text = h.Command, FontSize = 10, FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
                Foreground = new SolidColorBrush(Muted), TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(cmd, 3); row.Children.Add(cmd);

            // A timeout of 30 shows as 30s; a null timeout shows a dash.
            var t = new TextBlock
            {
                Text = h.Timeout is int to ? $"{to}s" : "—",
                FontSize = 10, Foreground = new SolidColorBrush(Muted)
            };
            Grid.SetColumn(t, 4); row.Children.Add(t);

            table.Children.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Only sets the grid column; the caller adds the cell to its grid.
    /// </summary>
    private static TextBlock HeadCell(string text, int column)
    {
        var t = new TextBlock { Text = text, FontSize = 9, Foreground = new SolidColorBrush(Muted) };
        Grid.SetColumn(t, column);
        return t;
    }
}
