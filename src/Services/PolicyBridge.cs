using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// Mirrors the user-side policy file ({user-home}\.alrolio\policy.json) onto
/// the machine-side path so the daemon — which runs as a service account and
/// never sees the user's profile — can see the operator's policy.
///
/// # Design
///
/// Setup IS the user-side source of truth. The daemon's service account can't
/// see the user's home directory. The fix is for Setup (running as the user)
/// to write a copy to the machine-local location that the daemon's policy
/// resolution reads.
///
/// File-watches the user file and re-mirrors within ~150 ms of any change.
/// On every change it parses-then-writes (so a corrupt user file can't
/// blow away a previously-good machine-side copy).
///
/// Surfaces status via <see cref="IsActive"/> + <see cref="LastError"/> for
/// the UI; failures are non-fatal — the daemon falls back to its own
/// resolution if the mirror is missing.
/// </summary>
public sealed class PolicyBridge : IDisposable
{
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;
    private bool _disposed;

    public string? LastError { get; private set; }
    public bool IsActive { get; private set; }

    public void Start()
    {
        // The first mirror runs before the watcher is set up, so a failed watcher still leaves one
        // sync done at launch.
        SyncOnce();  // initial mirror on launch

        var dir = Path.GetDirectoryName(PolicyPaths.UserHomePolicyPath);
        if (string.IsNullOrEmpty(dir)) return;

        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { LastError = "create source dir: " + ex.Message; return; }

        try
        {
            // The filter is the literal name "policy.json", so the source path is expected to end
            // in that file name.
            _watcher = new FileSystemWatcher(dir, "policy.json")
            {
                NotifyFilter = NotifyFilters.LastWrite
                             | NotifyFilters.FileName
                             | NotifyFilters.Size
                             | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            _watcher.Changed += OnChanged;
            _watcher.Created += OnChanged;
            _watcher.Renamed += OnChanged;
            _watcher.Deleted += OnChanged;
        }
        catch (Exception ex)
        {
            LastError = "watcher: " + ex.Message;
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        _debounce?.Dispose();
        // Each event replaces the pending timer, so a burst of events produces one sync, 150 ms
        // after the last event.
        _debounce = new Timer(_ => SyncOnce(), null, TimeSpan.FromMilliseconds(150), Timeout.InfiniteTimeSpan);
    }

    private void SyncOnce()
    {
        var src = PolicyPaths.UserHomePolicyPath;
        var dst = PolicyPaths.MachinePolicyPath;

        // A missing source leaves both the machine copy and the status unchanged; deleting the
        // user file never removes the mirror.
        if (!File.Exists(src)) return;

        try
        {
            var bytes = File.ReadAllBytes(src);
            // Invalid JSON throws here before anything is written, so the prior machine copy
            // survives. The original bytes are copied, not re-serialised.
            using (var doc = JsonDocument.Parse(bytes))
            { /* validate parseable */ }

            try { Directory.CreateDirectory(PolicyPaths.MachinePolicyDir); }
            catch (UnauthorizedAccessException uae)
            {
                LastError = "need admin to write " + PolicyPaths.MachinePolicyDir + ": " + uae.Message;
                IsActive = false;
                return;
            }

            var tmp = dst + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // Temp plus rename means the daemon never reads a partially written policy.
            File.Move(tmp, dst, overwrite: true);

            LastError = null;
            IsActive = true;
        }
        catch (Exception ex)
        {
            // A generic failure keeps IsActive at its previous value; only the access-denied path
            // clears it.
            LastError = "mirror: " + ex.Message;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _watcher?.Dispose(); } catch { }
        try { _debounce?.Dispose(); } catch { }
    }
}
