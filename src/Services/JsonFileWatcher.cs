using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace BrabeRio.Services;

/// <summary>
/// Reusable watcher for a small JSON file (the pattern state file, quota
/// status, and version file all need this). Wraps a
/// <see cref="FileSystemWatcher"/> with a polling fallback so a missed
/// fs event doesn't leave the UI stale.
///
/// Reads the file each time the watcher tick fires, deserialises into
/// `<typeparamref name="T"/>` with the default options, and hands the
/// result to <see cref="Changed"/>. The callback is invoked on whatever
/// thread filesystem events arrive on (typically the FS worker) — callers
/// marshal to the UI thread themselves if they need to update Avalonia
/// controls.
///
/// Not disposing the watcher leaks the underlying FSW + timer, so the
/// caller must call <see cref="Dispose"/>. Treat it as a long-lived service.
/// </summary>
public sealed class JsonFileWatcher<T> : IDisposable where T : class
{
    private readonly string _path;
    private readonly TimeSpan _pollInterval;
    private readonly string _label;

    private FileSystemWatcher? _fsw;
    private Timer? _pollTimer;
    private DateTime _lastMTime = DateTime.MinValue;
    private readonly object _lock = new();
    private bool _disposed;

    /// <summary>
    /// Last successfully-parsed value, or null when the file is missing
    /// or fails to parse.
    /// </summary>
    public T? Value { get; private set; }

    public DateTime? LastLoaded { get; private set; }

    /// <summary>
    /// Latest read/parse error message — cleared on the next successful
    /// load. Always exposed so the UI can show why the file might be
    /// stale or unreadable instead of silently holding the last value.
    /// </summary>
    public string? LastError { get; private set; }

    public event Action? Changed;

    public JsonFileWatcher(string path, TimeSpan? pollInterval = null, string label = "")
    {
        _path = path;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        _label = string.IsNullOrEmpty(label) ? Path.GetFileName(path) : label;
    }

    public void Start()
    {
        // A running watcher is left as it is; one stopped by Dispose starts again.
        if (_pollTimer is not null && !_disposed) return;
        _disposed = false;
        // The forced load runs before the watcher exists, so Value is populated even when FSW
        // setup fails. Force bypasses the mtime check.
        Tick(force: true);  // initial load

        var dir = Path.GetDirectoryName(_path);
        var name = Path.GetFileName(_path);
        if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(name))
        {
            // FSW throws if the directory doesn't exist at Enable time. Create
            // it eagerly so the polling fallback isn't the only mechanism — and
            // so seeded fixtures can land in a non-existent path without us
            // having to retry.
            try
            {
                Directory.CreateDirectory(dir);
                _fsw = new FileSystemWatcher(dir, name)
                {
                    NotifyFilter = NotifyFilters.LastWrite
                                 | NotifyFilters.FileName
                                 | NotifyFilters.Size
                                 | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                };
                _fsw.Changed += OnFsEvent;
                _fsw.Created += OnFsEvent;
                _fsw.Renamed += OnFsEvent;
                _fsw.Deleted += OnFsEvent;
            }
            catch
            {
                // FSW unavailable — polling timer keeps us alive.
            }
        }

        // The timer is created whether or not FSW setup succeeded. Its first poll comes one
        // interval after Start (2 s by default).
        _pollTimer = new Timer(_ => Tick(), null, _pollInterval, _pollInterval);
    }

    /// <summary>Force an immediate tick — useful for tests and user-pulled refresh.</summary>
    public void ReloadNow() => Tick(force: true);

    /// <summary>
    /// FS events are unforced, so a burst of events for one write re-reads the file only once mtime
    /// has advanced.
    /// </summary>
    private void OnFsEvent(object sender, FileSystemEventArgs e) => Tick();

    /// <summary>
    /// Loads + parses the file if its mtime has advanced since the last
    /// successful load (or unconditionally when <paramref name="force"/>).
    /// On parse failure, keeps the prior parsed value, leaves the cached
    /// mtime unchanged so the next tick re-parses recovered valid JSON, and
    /// records the error. The cache is mtime-only, so mtime churn alone
    /// re-fires consumers — harmless as long as consumers recompute and
    /// repaint idempotently.
    /// </summary>
    private void Tick(bool force = false)
    {
        // Timer callbacks and FSW events can arrive on different threads at once; the lock
        // serialises reads and state updates.
        lock (_lock)
        {
            if (_disposed) return;

            DateTime mtime;
            try
            {
                // For a missing file this returns the 1601 placeholder instead of throwing, and
                // the sentinel guard below then keeps the last Value.
                mtime = File.GetLastWriteTimeUtc(_path);
            }
            catch
            {
                // Unreadable timestamp — leave Value as-is so consumers keep
                // showing the last known state.
                return;
            }

            // Guard against an unset/sentinel timestamp before comparing.
            if (mtime <= DateTime.MinValue.AddYears(1)) return;

            // An equal mtime counts as unchanged, so two writes inside the timestamp resolution
            // may surface only on the next change.
            if (!force && mtime <= _lastMTime) return;

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(_path);
            }
            catch
            {
                // A read failure, for example a file locked mid-write, keeps Value and LastError.
                // The next tick retries because _lastMTime was not advanced.
                return;
            }

            try
            {
                // A file containing the literal null deserialises to null and clears Value.
                var parsed = JsonSerializer.Deserialize<T>(bytes);
                Value = parsed;
                LastLoaded = DateTime.UtcNow;
                LastError = null;
                _lastMTime = mtime;
            }
            catch (Exception ex)
            {
                LastError = $"{_label} parse failed: {ex.Message}";
            }
        }

        // The event is raised outside the lock, so handlers can read Value without contending. It
        // also fires after a parse failure, but not after the early returns above.
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Later ticks check _disposed under the lock and return before touching the file.
        _disposed = true;
        try { _fsw?.Dispose(); } catch { }
        try { _pollTimer?.Dispose(); } catch { }
    }
}
