/*
 * Shows the machine catalog file as a filterable table of service entries. A JsonFileWatcher on
 * the catalog path raises Changed, and the handler posts Render to the UI thread. On Windows, the
 * app-wide CatalogSyncer's completion event updates a status banner and rereads the file. Render
 * takes the watcher's current value, applies the source filter and the lowercase search text, and
 * rebuilds every row from scratch. Leaving the visual tree drops the watcher and the sync
 * subscription, and rejoining it restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Alrolio.NetworkMonitor.Shared;
using BrabeRio.Services;

namespace BrabeRio;

public partial class CatalogPanel : UserControl
{
    private readonly JsonFileWatcher<LocalCatalogFile> _watcher;
    private string _filter = "all";   // all | system | tenant
    /// <summary>
    /// Holds text that is already trimmed and lowercased, so an empty value means no search filter.
    /// </summary>
    private string _search = "";

    public CatalogPanel()
    {
        InitializeComponent(true);

        _watcher = new JsonFileWatcher<LocalCatalogFile>(
            PolicyPaths.MachineCatalogPath,
            TimeSpan.FromSeconds(5),
            "catalog.json");
        // Posting keeps Render, which touches controls, on the UI thread, whatever thread raises
        // Changed.
        _watcher.Changed += () => Dispatcher.UIThread.Post(Render);
        _watcher.Start();

        // CatalogSyncer is used only on Windows, matching the platform attribute on the fetch
        // handler.
        if (OperatingSystem.IsWindows())
            App.CatalogSyncer.SyncCompleted += OnSyncCompleted;

        MetaSourcePath.Text = PolicyPaths.MachineCatalogPath;
        Render();

        // Unsubscribing here means App.CatalogSyncer no longer holds this panel's handler after
        // the panel leaves the tree.
        DetachedFromVisualTree += (_, _) =>
        {
            _watcher.Dispose();
            if (OperatingSystem.IsWindows())
                App.CatalogSyncer.SyncCompleted -= OnSyncCompleted;
        };
        // Coming back into the tree restarts what leaving it stopped; the first attach changes nothing.
        AttachedToVisualTree += (_, _) =>
        {
            _watcher.Start();
            if (OperatingSystem.IsWindows())
            {
                // Removing before adding means the handler is never subscribed twice; removing a
                // handler that is not attached does nothing.
                App.CatalogSyncer.SyncCompleted -= OnSyncCompleted;
                App.CatalogSyncer.SyncCompleted += OnSyncCompleted;
            }
        };
    }

    private void OnSyncCompleted(bool ok, int entries, string? reason)
    {
        // The sync result is posted to the UI thread because the banner and the reload affect
        // controls.
        Dispatcher.UIThread.Post(() =>
        {
            if (ok)
            {
                StatusBanner.Text = $"Last fetch ok — {entries} entries.";
                StatusBanner.Foreground = new SolidColorBrush(Color.FromRgb(82, 254, 202)); // mint
                // Only a successful sync rereads the catalog; a failure leaves the current table
                // as it is.
                _watcher.ReloadNow();
            }
            else
            {
                // A null reason is shown as "unknown".
                StatusBanner.Text = "Fetch from cloud failed: " + (reason ?? "unknown");
                StatusBanner.Foreground = new SolidColorBrush(Color.FromRgb(255, 102, 102)); // rose
            }
        });
    }

    private void OnReload(object? sender, RoutedEventArgs e)
    {
        _watcher.ReloadNow();
        // Render is called directly rather than waiting on the watcher's Changed event.
        Render();
    }

    [SupportedOSPlatform("windows")]
    private async void OnFetchFromCloud(object? sender, RoutedEventArgs e)
    {
        // The banner changes only to this neutral gray here; the final ok or failed text comes
        // from OnSyncCompleted.
        StatusBanner.Text = "Fetching from cloud…";
        StatusBanner.Foreground = new SolidColorBrush(Color.FromRgb(115, 115, 122));
        await App.CatalogSyncer.SyncOnceAsync();
    }

    private void OnFilterChanged(object? sender, RoutedEventArgs e)
    {
        // The System option is checked first, so if both options were checked, System would win;
        // with neither checked, the filter is "all".
        if (FilterSystem.IsChecked == true) _filter = "system";
        else if (FilterTenant.IsChecked == true) _filter = "tenant";
        else _filter = "all";
        Render();
    }

    private void OnSearchKeyUp(object? sender, KeyEventArgs e)
    {
        _search = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
        Render();
    }

    private void Render()
    {
        // When the watcher has no loaded value, the catalog is treated as an empty list.
        var entries = _watcher.Value?.Entries ?? new List<LocalCatalogEntry>();

        MetaEntries.Text = entries.Count.ToString();
        MetaLastSync.Text = RelativeTime(_watcher.LastLoaded);

        if (entries.Count == 0)
        {
            EmptyStateCard.IsVisible = true;
            TableCard.IsVisible = false;
            // Rows are cleared so stale entries do not stay hidden behind the empty-state card.
            EntriesStack.Children.Clear();
            return;
        }

        EmptyStateCard.IsVisible = false;
        TableCard.IsVisible = true;

        var filtered = entries.Where(e =>
        {
            // apply source filter
            var source = string.IsNullOrEmpty(e.Source) ? "system" : e.Source!;
            // "tenant" accepts both tenant_override and tenant_only, while any other filter value
            // needs an exact source match.
            if (_filter == "tenant")
            {
                if (source != "tenant_override" && source != "tenant_only") return false;
            }
            else if (_filter != "all")
            {
                if (source != _filter) return false;
            }
            // apply search
            if (string.IsNullOrEmpty(_search)) return true;
            // Case-insensitive substring match over name, domain and tag; for example, "mail"
            // matches a domain that contains "Mail". ServiceName and Domain must be non-null here,
            // but a null Tag counts as empty.
            return e.ServiceName.ToLowerInvariant().Contains(_search)
                || e.Domain.ToLowerInvariant().Contains(_search)
                || (e.Tag ?? "").ToLowerInvariant().Contains(_search);
        }).ToList();

        EntriesStack.Children.Clear();
        foreach (var e in filtered)
            EntriesStack.Children.Add(BuildRow(e));
    }

    private Control BuildRow(LocalCatalogEntry e)
    {
        // The column widths are 140 for the name, the remaining space for the domain, 80 for the
        // tag and 110 for the source pill.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*,80,110"),
            Margin = new Thickness(0, 0, 0, 0),
        };

        grid.Children.Add(WrapCell(0, new TextBlock
        {
            Text = e.ServiceName,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 236)),
        }));
        grid.Children.Add(WrapCell(1, new TextBlock
        {
            Text = e.Domain,
            FontSize = 12,
            FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
            Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 236)),
            TextTrimming = TextTrimming.CharacterEllipsis,
        }));
        grid.Children.Add(WrapCell(2, new TextBlock
        {
            Text = e.Tag ?? "",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(115, 115, 122)),
        }));
        grid.Children.Add(WrapCell(3, MakeSourcePill(e.Source ?? "system")));

        return grid;
    }

    private static Control WrapCell(int column, Control content)
    {
        var cell = new Border { Padding = new Thickness(10, 4, 10, 4), Child = content };
        Grid.SetColumn(cell, column);
        return cell;
    }

    private static Control MakeSourcePill(string source)
    {
        string text, fg, bg;
        // Any source other than the two tenant values, including unknown strings, gets the SYSTEM
        // style. Each background is its foreground colour with a 0x26 alpha prefix.
        switch (source)
        {
            case "tenant_override":
                text = "OVERRIDE";
                fg = "#FFA544";
                bg = "#26FFA544";
                break;
            case "tenant_only":
                text = "TENANT";
                fg = "#52FECA";
                bg = "#2652FECA";
                break;
            default:
                text = "SYSTEM";
                fg = "#A0A0A8";
                bg = "#26A0A0A8";
                break;
        }

        var label = new TextBlock
        {
            Text = text,
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.Parse(fg)),
        };
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.Parse(bg)),
            CornerRadius = new CornerRadius(99),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = label,
        };
        return pill;
    }

    private static string RelativeTime(DateTime? when)
    {
        if (when is null) return "never";
        // The delta is taken against UtcNow, so `when` is treated as UTC. A time in the future
        // gives a negative delta, which reads "just now".
        var delta = DateTime.UtcNow - when.Value;
        if (delta.TotalSeconds < 60) return "just now";
        // The values are truncated, not rounded: a delta of 90 minutes fails the minutes check,
        // and 1.5 hours then gives "1h ago".
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        return $"{(int)delta.TotalDays}d ago";
    }
}
