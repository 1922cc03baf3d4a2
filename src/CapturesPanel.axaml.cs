/*
 * Avalonia user control that lists recent captures fetched through CapturesClient and explains an
 * empty list. OnVisible runs one refresh at once and starts a 10-second DispatcherTimer, OnHidden
 * stops it, and the Refresh button also calls RefreshOnce. RefreshOnce guards against overlapping
 * fetches, rebuilds the bound row collection and sets the status line's text and colour.
 * CaptureRow.From turns each capture into display strings and brushes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Alrolio.NetworkMonitor.Shared;
using BrabeRio.Services;

namespace BrabeRio;

/// <summary>
/// Captures tab — recent AI requests this device made. Refreshes when the tab is
/// shown, every 10s while it stays visible, and on the manual "Refresh" button.
/// </summary>
public partial class CapturesPanel : UserControl
{
    /// <summary>
    /// Exists only while the tab is visible; each OnVisible replaces it and OnHidden clears it.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set for the whole of a fetch, so a tick or click that arrives during the await is ignored
    /// rather than starting a second request.
    /// </summary>
    private bool _fetching;

    private static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(82, 254, 202));
    private static readonly IBrush Warning = new SolidColorBrush(Color.FromRgb(255, 153, 51));
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(115, 115, 122));
    private static readonly IBrush Danger = new SolidColorBrush(Color.FromRgb(204, 68, 68));

    /// <summary>
    /// Bound as the list's ItemsSource in the constructor, so Clear and Add here update the list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<CaptureRow> _rows = new();
    private readonly CapturesClient _client = new();

    public CapturesPanel()
    {
        InitializeComponent();
        CapturesList.ItemsSource = _rows;
    }

    [SupportedOSPlatform("windows")]
    public void OnVisible()
    {
        _ = RefreshOnce();
        // Stops any earlier timer first, so calling OnVisible twice without OnHidden leaves only
        // one timer ticking.
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // If a fetch runs longer than 10 seconds, the next tick is dropped by the _fetching guard
        // instead of queuing.
        _timer.Tick += async (_, _) => await RefreshOnce();
        _timer.Start();
    }

    public void OnHidden()
    {
        _timer?.Stop();
        _timer = null;
    }

    [SupportedOSPlatform("windows")]
    private async void OnRefresh(object? sender, RoutedEventArgs e) => await RefreshOnce();

    [SupportedOSPlatform("windows")]
    private async System.Threading.Tasks.Task RefreshOnce()
    {
        // Returns at once without waiting, so a skipped refresh leaves the current rows and status
        // unchanged.
        if (_fetching) return;
        _fetching = true;
        // Re-enabled in the finally block, so the button comes back even if FetchAsync throws.
        RefreshButton.IsEnabled = false;
        try
        {
            // The count in the status line comes from the rows actually returned, not from this
            // argument.
            var result = await _client.FetchAsync(50);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Failed to fetch captures.";
                StatusText.Foreground = Danger;
                // Clears the list on failure so old rows are not shown next to the error message.
                _rows.Clear();
                return;
            }

            _rows.Clear();
            foreach (var c in result.Captures)
                _rows.Add(CaptureRow.From(c));

            if (_rows.Count == 0)
            {
                // An empty result gets the Memory Integrity explanation only on Windows when the
                // detector reports L0 blocked; otherwise it gets the setup hint.
                if (OperatingSystem.IsWindows() && HvciDetector.Detect().L0Blocked)
                {
                    StatusText.Text =
                        "Captures unavailable on this device — Windows Memory Integrity is on, which blocks "
                        + "the kernel driver L0 capture needs. Metadata flows, app discovery, hook gating, "
                        + "and the Guard policy still work normally. To enable L0 capture: "
                        + "Settings → Privacy & security → Windows Security → Device security → Core isolation "
                        + "→ Memory integrity → Off → reboot.";
                    StatusText.Foreground = Warning;
                }
                else
                {
                    StatusText.Text =
                        "No captures yet. Enable AI interception on the Network Monitor tab, then talk to "
                        + "Cursor / Claude / ChatGPT.";
                    StatusText.Foreground = Muted;
                }
            }
            else
            {
                StatusText.Text = $"Showing the latest {_rows.Count} captures (refreshes every 10s).";
                StatusText.Foreground = Accent;
            }
        }
        finally
        {
            _fetching = false;
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>Display-ready row for the captures list.</summary>
    public sealed class CaptureRow
    {
        public string TimeShort { get; init; } = "";
        public string Method { get; init; } = "";
        public string ProviderUpper { get; init; } = "";
        public string HostPath { get; init; } = "";
        public string CaptureTier { get; init; } = "";
        public IBrush TierBackground { get; init; } = Muted;
        public IBrush TierForeground { get; init; } = Muted;
        public string FindingsSummary { get; init; } = "";
        public string TokensSummary { get; init; } = "";
        public string SubtitleLine { get; init; } = "";

        public static CaptureRow From(CapturesClient.Capture c)
        {
            // A missing or unparseable timestamp falls back to the current local time, so such a
            // row shows when it was refreshed.
            var local = DateTime.TryParse(c.OccurredAt, out var when) ? when.ToLocalTime() : DateTime.Now;
            // A null findings list counts as zero; counts of 2 and 3 across two findings give "5
            // hits", and exactly 1 gives "1 hit".
            var findingCount = c.DlpFindings?.Sum(f => f.Count) ?? 0;

            (SolidColorBrush Bg, IBrush Fg) tier = (c.CaptureTier ?? "") switch
            {
                "redacted" => (new SolidColorBrush(Color.FromRgb(62, 42, 26)), new SolidColorBrush(Color.FromRgb(255, 153, 51))),
                "full"     => (new SolidColorBrush(Color.FromRgb(26, 62, 42)), new SolidColorBrush(Color.FromRgb(82, 254, 202))),
                _          => (new SolidColorBrush(Color.FromRgb(38, 39, 58)), new SolidColorBrush(Color.FromRgb(115, 115, 122))),
            };

            string tokens = "";
            // Both counts give "120→45 tok"; only a prompt count gives "120 tok"; a completion
            // count alone gives an empty summary.
            if (c.PromptTokens is { } pt && c.CompletionTokens is { } ct) tokens = $"{pt}→{ct} tok";
            else if (c.PromptTokens is { } pt2) tokens = $"{pt2} tok";

            // Present parts are joined in the order model, host, process, for example "model  ·
            // host"; absent parts leave no extra separator.
            var subtitle = new List<string>();
            if (!string.IsNullOrEmpty(c.Model)) subtitle.Add(c.Model!);
            if (!string.IsNullOrEmpty(c.Hostname)) subtitle.Add(c.Hostname!);
            if (!string.IsNullOrEmpty(c.ProcessName)) subtitle.Add(c.ProcessName!);

            // Method defaults to POST when empty, and host and path are concatenated with no
            // separator added.
            return new CaptureRow
            {
                TimeShort = local.ToString("HH:mm:ss"),
                Method = string.IsNullOrEmpty(c.Method) ? "POST" : c.Method!,
                ProviderUpper = string.IsNullOrEmpty(c.Provider) ? "—" : c.Provider!.ToUpperInvariant(),
                HostPath = (c.Host ?? "") + (c.Path ?? ""),
                CaptureTier = (c.CaptureTier ?? "").ToUpperInvariant(),
                TierBackground = tier.Bg,
                TierForeground = tier.Fg,
                FindingsSummary = findingCount > 0 ? $"{findingCount} hit{(findingCount == 1 ? "" : "s")}" : "",
                TokensSummary = tokens,
                SubtitleLine = string.Join("  ·  ", subtitle),
            };
        }
    }
}
