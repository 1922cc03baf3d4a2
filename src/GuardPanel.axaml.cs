/*
 * Shows a read-only Avalonia view of the guard policy, built from two JSON files that are polled
 * by typed watchers. Whenever either watcher reports a change, a full Render is posted to the UI
 * thread. Render rebuilds every card from the watchers' current values, and each section clears
 * its own containers first, so repeated renders never stack up duplicates. The effective-guard
 * file path is chosen once, at construction. The raw JSON card reads the policy file straight from
 * disk rather than through a watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrabeRio.Services;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio;

/// <summary>
/// Guard policy view. Shows what is in effect on this machine, as synced
/// from the controlplane. Read-only from setup.
///
/// Layout (stacked cards in a ScrollViewer):
///   1. Meta strip    — agent slug · policy version · etag · last sync + refresh
///   2. Effective     — origin pills + origin overrides list
///   3. Claude hooks  — top-level config map
///   4. Network       — blocked domains, blocked processes, allowed processes
///   5. Other fields  — blocked users (count), blocked user active,
///                      cowork policy, Claude Code hooks
///   6. Raw JSON      — collapsible expander
///
/// Watchers:
///   • PolicyPaths.MachinePolicyPath         → policy.json
///   • PolicyPaths.MachineEffectiveGuardPath → guard-effective.json
///      (falls back to UserHome copy when the machine ProgramData one
///       hasn't been provisioned yet)
/// </summary>
public partial class GuardPanel : UserControl
{
    /// <summary>
    /// Shared brushes for primary text, such as keys and headers, and for secondary text, such as
    /// values and counts.
    /// </summary>
    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.FromRgb(0x73, 0x73, 0x7A));
    private static readonly IBrush PrimaryBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xEC));

    /// <summary>
    /// Feeds the meta, hooks, network and other-fields cards. Its Value can be null before a
    /// successful load, so every reader goes through null-conditional access.
    /// </summary>
    private readonly JsonFileWatcher<GuardPolicyJson> _policyWatcher;
    /// <summary>
    /// Feeds only the origins card.
    /// </summary>
    private readonly JsonFileWatcher<EffectiveGuardJson> _effectiveWatcher;

    public GuardPanel()
    {
        InitializeComponent();

        // The policy file is polled every 2 seconds and the effective file every 5 seconds.
        _policyWatcher = new JsonFileWatcher<GuardPolicyJson>(
            PolicyPaths.MachinePolicyPath,
            pollInterval: TimeSpan.FromSeconds(2),
            label: "policy.json");

        // Prefer machine-wide ProgramData; fall back to user-home copy if
        // the machine one isn't there yet.
        var effectivePath =
            File.Exists(PolicyPaths.MachineEffectiveGuardPath)
                ? PolicyPaths.MachineEffectiveGuardPath
                : PolicyPaths.UserHomeEffectiveGuardPath;

        // The path is fixed here. If the machine file appears after construction, this watcher
        // stays on the user-home copy until a new panel is created.
        _effectiveWatcher = new JsonFileWatcher<EffectiveGuardJson>(
            effectivePath,
            pollInterval: TimeSpan.FromSeconds(5),
            label: "guard-effective.json");

        // Render touches controls, so it is posted to the UI thread whichever thread raises
        // Changed.
        _policyWatcher.Changed += () => Dispatcher.UIThread.Post(Render);
        _effectiveWatcher.Changed += () => Dispatcher.UIThread.Post(Render);

        _policyWatcher.Start();
        _effectiveWatcher.Start();

        // Labels the raw JSON card with the same file that RenderRawJson reads.
        RawSourcePath.Text = PolicyPaths.MachinePolicyPath;

        // The first paint uses whatever the watchers hold right now; sections with nothing loaded
        // show their empty states.
        Render();

        // Watchers run until the control leaves the visual tree; without this their polling would
        // outlive the panel and keep posting Render to a dead view. Coming back starts them again.
        DetachedFromVisualTree += (_, _) =>
        {
            _policyWatcher.Dispose();
            _effectiveWatcher.Dispose();
        };
        // On each attach Start is called again, including the first attach after the constructor's
        // own Start calls.
        AttachedToVisualTree += (_, _) =>
        {
            _policyWatcher.Start();
            _effectiveWatcher.Start();
        };
    }

    /// <summary>
    /// Reloads both files, then renders directly, so the view updates even if a reload raises no
    /// Changed.
    /// </summary>
    private void OnRefresh(object? sender, RoutedEventArgs e)
    {
        _policyWatcher.ReloadNow();
        _effectiveWatcher.ReloadNow();
        Render();
    }

    /// <summary>
    /// Every section reads the watchers' current values independently, so the order only sets which
    /// card is refreshed first.
    /// </summary>
    private void Render()
    {
        RenderMetaCard();
        RenderEffectiveOrigins();
        RenderHooksConfig();
        RenderNetworkFilter();
        RenderOtherFields();
        RenderRawJson();
    }

    // ----- Section: meta card ---------------------------------------------

    private void RenderMetaCard()
    {
        var p = _policyWatcher.Value;
        // A missing slug or etag shows an em dash; a missing policy version shows 0 through
        // GetValueOrDefault.
        MetaAgentSlug.Text    = string.IsNullOrEmpty(p?.AgentSlug) ? "—" : p.AgentSlug;
        MetaPolicyVersion.Text = (p?.PolicyVersion).GetValueOrDefault().ToString();
        MetaEtag.Text         = string.IsNullOrEmpty(p?.Etag) ? "—" : p.Etag;
        // Shows the time of the watcher's last load, not any timestamp from the policy content.
        MetaLastSync.Text     = RelativeTime(_policyWatcher.LastLoaded);
    }

    // ----- Section: origin pills + overrides ------------------------------

    private void RenderEffectiveOrigins()
    {
        // Both containers are cleared up front because Render runs on every change.
        OriginPillsRow.Children.Clear();
        OverriddenList.Children.Clear();

        var origins = _effectiveWatcher.Value?.Origins;
        // With no origins, the pills and the overridden label are hidden and only the empty state
        // shows.
        if (origins is null || origins.Count == 0)
        {
            OriginPillsRow.IsVisible = false;
            OverriddenLabel.IsVisible = false;
            EffectiveEmptyState.IsVisible = true;
            return;
        }

        OriginPillsRow.IsVisible = true;
        EffectiveEmptyState.IsVisible = false;

        // Count keys per kind for the pill counters.
        var counts = new Dictionary<string, int>();
        // Origins maps each setting key to the level it came from. For example, {a:"agent",
        // b:"default", c:"agent"} gives counts agent=2 and default=1.
        foreach (var kind in origins.Values)
        {
            counts[kind] = counts.GetValueOrDefault(kind, 0) + 1;
        }

        // Most-local first — agent > group > tenant > default.
        foreach (var kind in new[] { "agent", "group", "tenant", "default" })
        {
            // Kinds outside the four listed are counted but get no summary pill. They still appear
            // in the overridden list below, because they are not "default".
            if (counts.TryGetValue(kind, out var n) && n > 0)
            {
                OriginPillsRow.Children.Add(MakeOriginPill(kind, n));
            }
        }

        // Overridden keys — anything where origin != "default".
        var overridden = origins
            .Where(kv => kv.Value != "default")
            .OrderBy(kv => kv.Key)
            .ToList();

        // The label shows only when at least one key came from a non-default level.
        OverriddenLabel.IsVisible = overridden.Count > 0;

        foreach (var (key, kind) in overridden)
        {
            // Each row puts the key on the left and its origin pill right-aligned in the Auto
            // column.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 2),
                Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)),
            };

            var keyBlock = new TextBlock
            {
                Text = key,
                FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
                FontSize = 12,
                Foreground = PrimaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 3, 0, 3),
            };
            Grid.SetColumn(keyBlock, 0);
            row.Children.Add(keyBlock);

            // A null count makes a pill that shows the kind name only.
            var pill = MakeOriginPill(kind, null);
            Grid.SetColumn(pill, 1);
            pill.Margin = new Thickness(0, 3, 8, 3);
            pill.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(pill);

            OverriddenList.Children.Add(row);
        }
    }

    // ----- Section: Claude Code hooks config ------------------------------

    private void RenderHooksConfig()
    {
        HooksConfigList.Children.Clear();

        // Falls back to GuardConfig only when Config is null. A Config that is present but not an
        // object gives no entries and no fallback.
        var config = _policyWatcher.Value?.Config ?? _policyWatcher.Value?.GuardConfig;
        var entries = ObjectEntries(config);
        // Empty covers a null config, a non-object config and {}.
        if (entries.Count == 0)
        {
            HooksEmptyState.IsVisible = true;
            return;
        }

        HooksEmptyState.IsVisible = false;

        // Rows are sorted by key so the list keeps the same order across renders.
        foreach (var (key, value) in entries.OrderBy(e => e.Key))
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 2),
                Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)),
            };

            var keyBlock = new TextBlock
            {
                Text = key,
                FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
                FontSize = 12,
                Foreground = PrimaryBrush,
                Margin = new Thickness(8, 3, 0, 3),
            };
            Grid.SetColumn(keyBlock, 0);
            row.Children.Add(keyBlock);

            var valBlock = new TextBlock
            {
                Text = PrettyValue(value),
                FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
                FontSize = 12,
                Foreground = MutedBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 3, 8, 3),
            };
            Grid.SetColumn(valBlock, 1);
            row.Children.Add(valBlock);

            HooksConfigList.Children.Add(row);
        }
    }

    /// <summary>
    /// Text uses the hue at full opacity and the background uses the same hue at alpha 38, roughly
    /// 15%. "default" and any unknown kind fall through to grey. New brushes are built on each
    /// call.
    /// </summary>
    private static (Avalonia.Media.IBrush text, Avalonia.Media.IBrush bg) OriginColors(string kind) => kind switch
    {
        "agent"  => (new SolidColorBrush(Color.FromRgb(0xB0, 0x70, 0xE0)), new SolidColorBrush(Color.FromArgb(38, 0xB0, 0x70, 0xE0))),
        "group"  => (new SolidColorBrush(Color.FromRgb(0x65, 0x90, 0xE5)), new SolidColorBrush(Color.FromArgb(38, 0x65, 0x90, 0xE5))),
        "tenant" => (new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x44)), new SolidColorBrush(Color.FromArgb(38, 0xFF, 0xA5, 0x44))),
        _        => (new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0xA8)), new SolidColorBrush(Color.FromArgb(38, 0xA0, 0xA0, 0xA8))),
    };

    // ----- Section: network filter (block_domains, etc) -------------------

    private void RenderNetworkFilter()
    {
        var p = _policyWatcher.Value;
        BlockDomainsRow.Children.Clear();
        BlockProcessesRow.Children.Clear();
        AllowProcessesRow.Children.Clear();

        // Each list gets a header with its item count even when the list is null, which then shows
        // 0.
        BuildListSection(BlockDomainsRow,   "Blocked domains",  p?.BlockDomains);
        BuildListSection(BlockProcessesRow, "Blocked processes", p?.BlockProcesses);
        BuildListSection(AllowProcessesRow, "Allowed processes", p?.AllowProcesses);
    }

    /// <summary>
    /// Appends a header row (label and count) to target, then one indented monospace line per item.
    /// </summary>
    private void BuildListSection(StackPanel target, string label, List<string>? items)
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var h = new TextBlock { Text = label, FontSize = 12, Foreground = PrimaryBrush };
        Grid.SetColumn(h, 0);
        header.Children.Add(h);
        var count = new TextBlock { Text = (items?.Count ?? 0).ToString(), FontSize = 11, Foreground = MutedBrush };
        Grid.SetColumn(count, 1);
        header.Children.Add(count);
        target.Children.Add(header);

        // A null or empty list leaves just the header.
        if (items is null || items.Count == 0) return;
        foreach (var item in items)
        {
            target.Children.Add(new TextBlock
            {
                Text = item,
                FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xC0)),
                Margin = new Thickness(8, 0, 0, 0),
            });
        }
    }

    // ----- Section: other policy fields -----------------------------------

    private void RenderOtherFields()
    {
        var p = _policyWatcher.Value;
        // Blocked users are shown only as a count, and cowork policy and hooks only as key counts.
        CountBlockedUsers.Text  = (p?.BlockedUsers?.Count ?? 0).ToString();
        BlockedUserActive.Text  = (p?.BlockedUserActive ?? false) ? "yes — AI hosts blocked" : "no";
        CountCoworkPolicy.Text  = ObjectKeyCount(p?.CoworkPolicy).ToString();
        CountClaudeCodeHooks.Text = ObjectKeyCount(p?.ClaudeCodeHooks).ToString();
    }

    /// <summary>
    /// Counts top-level properties; null or any non-object JSON value gives 0.
    /// </summary>
    private static int ObjectKeyCount(JsonElement? el)
    {
        if (el is not { ValueKind: JsonValueKind.Object } v) return 0;
        int n = 0;
        foreach (var _ in v.EnumerateObject()) n++;
        return n;
    }

    // ----- Section: raw JSON ----------------------------------------------

    private void RenderRawJson()
    {
        // Reading the file directly means this card shows what is on disk even when the typed
        // watcher value is stale or failed to deserialize.
        try
        {
            if (!File.Exists(PolicyPaths.MachinePolicyPath))
            {
                RawJsonText.Text = "(no file yet)";
                return;
            }
            var raw = File.ReadAllBytes(PolicyPaths.MachinePolicyPath);
            // The document is re-serialized with indentation; it is disposed at the end of the try
            // block, after serializing.
            using var doc = JsonDocument.Parse(raw);
            RawJsonText.Text = JsonSerializer.Serialize(doc.RootElement,
                new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Any read or parse error is shown in the card instead of escaping from Render.
            RawJsonText.Text = $"(parse failed: {ex.Message})";
        }
    }

    // ----- Helpers --------------------------------------------------------

    private Border MakeOriginPill(string kind, int? count)
    {
        // Summary pills pass a count and show "KIND · n"; row pills pass null and show just
        // "KIND".
        var (text, bg) = OriginColors(kind);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(new TextBlock
        {
            Text = kind.ToUpperInvariant(),
            FontSize = 9,
            Foreground = text,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (count.HasValue)
        {
            content.Children.Add(new TextBlock
            {
                Text = "·",
                FontSize = 10,
                Foreground = text,
                VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(new TextBlock
            {
                Text = count.Value.ToString(),
                FontSize = 10,
                Foreground = text,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return new Border
        {
            Background = bg,
            CornerRadius = new Avalonia.CornerRadius(99),
            Padding = new Thickness(6, 2),
            Child = content,
        };
    }

    /// <summary>
    /// Copies an object's properties into a dictionary. A repeated property name keeps the last
    /// value, because the indexer overwrites instead of throwing. Null or non-object input gives an
    /// empty dictionary.
    /// </summary>
    private static Dictionary<string, JsonElement> ObjectEntries(JsonElement? element)
    {
        var dict = new Dictionary<string, JsonElement>();
        if (element is not { ValueKind: JsonValueKind.Object } o) return dict;
        foreach (var p in o.EnumerateObject())
        {
            dict[p.Name] = p.Value;
        }
        return dict;
    }

    /// <summary>
    /// Strings are wrapped in quotes without escaping, numbers keep their raw text, and containers
    /// are summarized, so [1,2,3] shows as "[3 items]".
    /// </summary>
    private static string PrettyValue(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => "\"" + v.GetString() + "\"",
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True   => "true",
        JsonValueKind.False  => "false",
        JsonValueKind.Null   => "null",
        JsonValueKind.Object => "{…}",
        JsonValueKind.Array  => $"[{v.GetArrayLength()} items]",
        _ => "—",
    };

    /// <summary>
    /// Subtracts from DateTime.UtcNow, so `when` is treated as UTC. Units are truncated by the int
    /// cast: 90 minutes gives TotalHours 1.5 and shows "1h ago". A future time gives a negative
    /// difference and shows "just now".
    /// </summary>
    private static string RelativeTime(DateTime? when)
    {
        if (when is null) return "never";
        var diff = DateTime.UtcNow - when.Value;
        if (diff.TotalSeconds < 60) return "just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        return $"{(int)diff.TotalDays}d ago";
    }
}
