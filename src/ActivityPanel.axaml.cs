using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.ServiceProcess;

namespace BrabeRio;

/// <summary>
/// Live tail of every Alrolio HTTP call across the daemons. Reads the
/// activity logs (*.activity.jsonl) in the user and system Alrolio\logs dirs
/// on a 2-second timer and renders rows newest-first.
/// </summary>
public partial class ActivityPanel : UserControl
{
    private const int MaxRows = 250;

    private readonly ObservableCollection<EventRow> _rows = new();
    private readonly Dictionary<string, long> _offsets = new();
    // Bumped by OnVisible under the _offsets lock; a scan started before the bump drops its rows.
    private int _generation;
    private DispatcherTimer? _timer;

    public ActivityPanel()
    {
        InitializeComponent();
        EventsList.ItemsSource = _rows;
        LogPathLabel.Text = LogDir();
    }

    public void OnVisible()
    {
        // Stopping the old timer first keeps repeated shows from stacking several timers that all
        // refresh.
        _timer?.Stop();
        // Clearing the offsets makes the next read rebuild the feed from each file's tail and not
        // just from new lines. A scan still running reads and writes the offsets under the same lock.
        lock (_offsets)
        {
            _offsets.Clear();
            _generation++;
        }
        _rows.Clear();
        // The first refresh starts right away, so the panel does not stay empty for the first
        // two-second interval.
        _ = RefreshOnce();
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _timer.Tick += async (_, _) => await RefreshOnce();
        _timer.Start();
    }

    public void OnHidden()
    {
        _timer?.Stop();
        _timer = null;
    }

    // Candidate log dirs — user-scope first, system-scope fallback.
    private static IEnumerable<string> LogDirs()
    {
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrolio", "logs");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrolio", "logs");
    }

    // Primary dir for the status line + the open-folder button: the user dir when
    // it exists, else the system dir. If neither exists yet, default to the user dir.
    private static string LogDir()
    {
        foreach (var dir in LogDirs())
        {
            if (Directory.Exists(dir)) return dir;
        }
        // When neither directory exists yet, the user-scope path is shown and opened.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrolio", "logs");
    }

    private async System.Threading.Tasks.Task RefreshOnce()
    {
        // The directory list is built on the calling thread and passed into the background task.
        var dirs = LogDirs().ToList();
        var generation = _generation;
        var (incoming, liveness) = await System.Threading.Tasks.Task.Run(() =>
        {
            var rows = new List<EventRow>();
            foreach (var dir in dirs)
            {
                // Directories that do not exist are skipped, so a missing system directory does
                // not stop the scan. Scans that overlap take turns, so no line is read twice.
                if (Directory.Exists(dir))
                {
                    lock (_offsets)
                    {
                        if (generation == _generation) rows.AddRange(CollectNewLines(dir));
                    }
                }
            }
            return (rows, ComputeLiveness(dirs));
        });
        // Liveness is applied before the early return, so the status header updates even when no
        // new rows arrived.
        ApplyLiveness(liveness);

        if (incoming.Count == 0 || generation != _generation) return;

        // Sort incoming by sort key (ts) ascending: each row is inserted at the top, so the
        // newest one ends up first when many arrive inside one 2s window.
        incoming.Sort((a, b) => a.SortKey.CompareTo(b.SortKey));

        foreach (var row in incoming)
        {
            // Materialize brushes on the UI thread.
            row.DotBrush = new SolidColorBrush(row.DotColor);
            row.StatusBrush = new SolidColorBrush(row.StatusColor);
            _rows.Insert(0, row);
        }

        // Once there are more than 250 rows, the extra rows are removed from the bottom of the
        // list.
        while (_rows.Count > MaxRows)
        {
            _rows.RemoveAt(_rows.Count - 1);
        }
    }

    private List<EventRow> CollectNewLines(string dir)
    {
        var result = new List<EventRow>();

        // Files are tracked by full path, so the same name in the user and system directories
        // keeps separate offsets.
        foreach (var file in Directory.EnumerateFiles(dir, "*.activity.jsonl"))
        {
            try
            {
                var info = new FileInfo(file);
                // Files not seen before start at offset 0, so small new logs are read in full.
                if (!_offsets.TryGetValue(file, out var offset)) offset = 0;

                // A file shorter than the stored offset has been truncated or replaced, so it is
                // read again from the start.
                if (info.Length < offset) offset = 0; // rotation
                // An unchanged length means nothing new, so the file is not opened.
                if (info.Length == offset) continue;

                // Cap backlog: if file is huge and we've never seen it, start near the tail.
                var startedMidLine = false;
                // A file not seen before that is larger than 64 KiB is read only from its last
                // 65536 bytes. For example, a 1,000,000-byte file starts at offset 934,464.
                if (offset == 0 && info.Length > 65536)
                {
                    offset = info.Length - 65536;
                    startedMidLine = true;
                }

                // ReadWrite and Delete sharing lets the daemons keep appending to, rotating or
                // deleting the file while this reader holds it open.
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                fs.Seek(offset, SeekOrigin.Begin);
                using var reader = new StreamReader(fs);
                // Seeking into the middle of the file usually lands inside a line, and that
                // fragment would not parse as JSON.
                if (startedMidLine) reader.ReadLine(); // discard partial first line

                string? line, unparsed = null;
                while ((line = reader.ReadLine()) != null)
                {
                    unparsed = null;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (TryParse(line, out var row) && row is not null) result.Add(row);
                    else unparsed = line;
                }
                // The next tick resumes from where this read stopped, so each line is parsed only
                // once per file path; a last line that did not parse may be mid-write, so it is
                // read again.
                _offsets[file] = fs.Position - (unparsed is null ? 0 : Encoding.UTF8.GetByteCount(unparsed));
            }
            catch
            {
                // skip file
            }
        }

        return result;
    }

    private static bool TryParse(string line, out EventRow? row)
    {
        row = null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            var daemon = GetStr(root, "daemon") ?? "other";
            var ts = GetStr(root, "ts") ?? "";
            var method = GetStr(root, "method") ?? "";
            var url = GetStr(root, "url") ?? "";
            var status = GetInt(root, "status");
            var ms = GetInt(root, "ms");
            var summary = GetStr(root, "summary");
            var error = GetStr(root, "error");

            // Path-only URL (strip scheme://host:port) for compact display.
            var display = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                display = string.IsNullOrEmpty(uri.PathAndQuery) ? "/" : uri.PathAndQuery;
            }

            // The method is left-aligned in four characters, so "GET " and "POST" take the same
            // width.
            var line2 = $"{method,-4} {display}";
            if (!string.IsNullOrEmpty(summary))
            {
                line2 += $" — {summary}";
            }
            else if (!string.IsNullOrEmpty(error))
            {
                line2 += $" — {error}";
            }

            // A status of 0 means the field was missing or was not an int. Such a row shows "ERR"
            // when an error text is present, else "—".
            var statusText = status > 0
                ? status.ToString()
                : (string.IsNullOrEmpty(error) ? "—" : "ERR");

            row = new EventRow
            {
                SortKey = ts,
                TimeText = TryShortTime(ts),
                DaemonText = ShortDaemon(daemon),
                LineText = line2,
                StatusText = statusText + (ms > 0 ? $" {ms}ms" : ""),
                DotColor = DotFor(daemon),
                StatusColor = status >= 200 && status < 300 ? Ok
                            : status >= 300 && status < 400 ? Muted
                            : status >= 400 && status < 500 ? Warn
                            : status >= 500 ? Err
                            : string.IsNullOrEmpty(error) ? Muted : Err,
                DaemonRaw = daemon
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? GetStr(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int GetInt(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    private static Color DotFor(string daemon) => daemon switch
    {
        "hook"            => DotHook,
        "cowork-watcher"  => DotCowork,
        "network-monitor" => DotNetMon,
        "policy-daemon"   => DotPolicy,
        "flow-uploader"   => DotFlow,
        _                 => DotOther,
    };

    private static string ShortDaemon(string d) => d switch
    {
        "hook"            => "hook",
        "cowork-watcher"  => "cowork",
        "network-monitor" => "netmon",
        "policy-daemon"   => "policy",
        "flow-uploader"   => "flow",
        _ => d.Length > 8 ? d[..8] : d,
    };

    private static string TryShortTime(string iso)
    {
        // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts the time to local
        // time. An unparseable ts shows "--:--:--".
        if (DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            return dt.ToLocalTime().ToString("HH:mm:ss");
        return "--:--:--";
    }

    // ---- process liveness -------------------------------------------------
    //
    // Each daemon's "is it running?" check lives in the card header so a
    // running daemon that makes no HTTP calls still visibly shows alive.
    // Hook has no persistent process, so its dot reads the file mtime of
    // hook.activity.jsonl.

    private readonly record struct DaemonStat(string Text, Color Dot);

    /// <summary>
    /// Each tuple entry feeds one header card. flow-uploader has no card here, so it is not
    /// checked.
    /// </summary>
    private (DaemonStat Hook, DaemonStat Cowork, DaemonStat NetMon, DaemonStat Policy) ComputeLiveness(
        List<string> dirs)
    {
        return (
            Hook:   HookLiveness(dirs),
            Cowork: ProcessLiveness("AlrolioCoworkWatcher"),
            NetMon: ServiceLiveness("AlrolioNetworkMonitor"),
            Policy: ServiceLiveness("AlrolioPolicyDaemon"));
    }

    private static DaemonStat ServiceLiveness(string name)
    {
        // The service controller is queried only on Windows. On other platforms these cards show
        // "—".
        if (!OperatingSystem.IsWindows())
        {
            return new DaemonStat { Text = "—", Dot = DotOther };
        }
        try
        {
            using var sc = new ServiceController(name);
            return sc.Status switch
            {
                ServiceControllerStatus.Running        => new DaemonStat { Text = "running",   Dot = Ok },
                ServiceControllerStatus.StartPending   => new DaemonStat { Text = "starting",  Dot = Warn },
                ServiceControllerStatus.StopPending    => new DaemonStat { Text = "stopping",  Dot = Warn },
                _                                      => new DaemonStat { Text = "stopped",   Dot = Err  },
            };
        }
        catch (InvalidOperationException)
        {
            return new DaemonStat { Text = "not installed", Dot = Err };
        }
        catch
        {
            return new DaemonStat { Text = "unknown", Dot = DotOther };
        }
    }

    private static DaemonStat ProcessLiveness(string processName)
    {
        try
        {
            // Any process with this name counts as running, however many instances there are.
            var procs = Process.GetProcessesByName(processName);
            return procs.Length > 0
                ? new DaemonStat { Text = "running",     Dot = Ok  }
                : new DaemonStat { Text = "not running", Dot = Err };
        }
        catch
        {
            return new DaemonStat { Text = "unknown", Dot = DotOther };
        }
    }

    private static DaemonStat HookLiveness(List<string> dirs)
    {
        foreach (var dir in dirs)
        {
            var hookFile = Path.Combine(dir, "hook.activity.jsonl");
            // The user directory is checked first, and the first hook file found decides the
            // status.
            if (!File.Exists(hookFile)) continue;
            try
            {
                var since = DateTime.UtcNow - File.GetLastWriteTimeUtc(hookFile);
                // A hook write within the last 60 seconds counts as active. Otherwise the hook
                // shows as idle and not as failed.
                if (since < TimeSpan.FromSeconds(60))
                {
                    return new DaemonStat
                    {
                        Text = $"active {Math.Max(0, (int)since.TotalSeconds)}s ago",
                        Dot  = Ok,
                    };
                }
                return new DaemonStat { Text = "idle (per-call)", Dot = DotOther };
            }
            catch { /* race or locked file — fall through to default */ }
        }
        return new DaemonStat { Text = "idle (per-call)", Dot = DotOther };
    }

    private void ApplyLiveness((DaemonStat hook, DaemonStat cowork, DaemonStat netmon, DaemonStat policy) liveness)
    {
        HookCount.Text   = liveness.hook.Text;
        HookDot.Fill     = new SolidColorBrush(liveness.hook.Dot);
        CoworkCount.Text = liveness.cowork.Text;
        CoworkDot.Fill   = new SolidColorBrush(liveness.cowork.Dot);
        NetMonCount.Text = liveness.netmon.Text;
        NetMonDot.Fill   = new SolidColorBrush(liveness.netmon.Dot);
        // The policy-daemon status goes into the fourth card, whose controls are named Other.
        OtherCount.Text  = liveness.policy.Text;
        OtherDot.Fill    = new SolidColorBrush(liveness.policy.Dot);
    }

    private void OnOpenLogFolder(object? sender, RoutedEventArgs e)
    {
        var dir = LogDir();
        // The folder is created first so the shell has something to open on a fresh install.
        try { Directory.CreateDirectory(dir); } catch { /* best-effort */ }
        try
        {
            // UseShellExecute is needed to open a directory path in the system file browser.
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch
        {
            // silent — a missing shell isn't a fatal setup-wizard issue
        }
    }

    // Theme constants.
    private static readonly Color DotHook    = Color.FromRgb(0x52, 0xfe, 0xca);
    private static readonly Color DotCowork  = Color.FromRgb(0x9b, 0x6b, 0xff);
    private static readonly Color DotNetMon  = Color.FromRgb(0xff, 0x99, 0x33);
    private static readonly Color DotPolicy  = Color.FromRgb(0x8c, 0xc7, 0xff);
    private static readonly Color DotFlow    = Color.FromRgb(0x6b, 0xe0, 0xc4);
    private static readonly Color DotOther   = Color.FromRgb(0x73, 0x73, 0x7a);
    private static readonly Color Ok         = Color.FromRgb(0x52, 0xfe, 0xca);
    private static readonly Color Warn       = Color.FromRgb(0xff, 0x99, 0x33);
    private static readonly Color Err        = Color.FromRgb(0xcc, 0x55, 0x55);
    private static readonly Color Muted      = Color.FromRgb(0x73, 0x73, 0x7a);

    public sealed class EventRow
    {
        public string  SortKey     { get; set; } = "";
        public string  TimeText    { get; set; } = "";
        public string  DaemonText  { get; set; } = "";
        public string  LineText    { get; set; } = "";
        public string  StatusText  { get; set; } = "";
        public Color   DotColor    { get; set; }
        public Color   StatusColor { get; set; }
        public string  DaemonRaw   { get; set; } = "";

        // Brushes are set on the UI thread after the background collect,
        // so no brush is created off the UI thread.
        public IBrush DotBrush    { get; set; } = Brushes.Gray;
        public IBrush StatusBrush { get; set; } = Brushes.Gray;
    }
}
