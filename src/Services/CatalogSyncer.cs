using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// Keeps the machine's catalog.json in step with the tenant's catalog: fetches it from the tenant
/// API, checks it is a catalog, and replaces the file whole. The Catalog tab watches that file,
/// so a successful sync shows up there without this class touching the UI.
/// </summary>
public sealed class CatalogSyncer
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Twenty seconds bounds the whole request including the body, so a stalled API reads as a
    /// failed sync instead of one that never ends.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly object _lock = new();
    private readonly object _writeLock = new();
    private Timer? _timer;
    // 1 while a sync runs: a timer tick that lands during a slow fetch is skipped rather than
    // starting a second write of the same file.
    private int _timerBusy;

    /// <summary>Raised after every sync, on a background thread: whether it succeeded, the number
    /// of entries written, and why it failed (null on success).</summary>
    public event Action<bool, int, string?>? SyncCompleted;

    /// <summary>
    /// Starts syncing now and then every minute for the life of the process. Calling it again does
    /// nothing.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_timer != null) return;
            _timer = new Timer(_ => OnTick(), null, TimeSpan.Zero, Interval);
        }
    }

    private async void OnTick()
    {
        if (Interlocked.Exchange(ref _timerBusy, 1) == 1) return;
        try { await SyncOnceAsync(); }
        catch { }
        finally { Volatile.Write(ref _timerBusy, 0); }
    }

    /// <summary>
    /// One fetch-check-write round. Never throws: the outcome is returned and also raised through
    /// <see cref="SyncCompleted"/>.
    /// </summary>
    public async Task<bool> SyncOnceAsync()
    {
        bool ok;
        int count;
        string? reason;
        try
        {
            (ok, count, reason) = await FetchAndWriteAsync();
        }
        catch (Exception ex)
        {
            (ok, count, reason) = (false, 0, ex.GetType().Name + ": " + ex.Message);
        }
        // A throwing subscriber must not turn a finished sync into a thrown one.
        try { SyncCompleted?.Invoke(ok, count, reason); } catch { }
        return ok;
    }

    private async Task<(bool, int, string?)> FetchAndWriteAsync()
    {
        var (apiKey, apiUrl) = AlrolioConfig.ResolveConnectCredentials();
        // Both are needed for the URL and the auth header, so a missing one stops before any
        // network call.
        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(apiUrl))
            return (false, 0, "No api_url/api_key configured. Sign in on the Setup tab.");

        var url = apiUrl.TrimEnd('/') + "/api/alrolio/v1/endpoint/catalog/";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("X-Wax-Key", apiKey);
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
            return (false, 0, $"HTTP {(int)resp.StatusCode}");

        var bytes = await resp.Content.ReadAsByteArrayAsync();
        LocalCatalogFile? catalog = null;
        try { catalog = JsonSerializer.Deserialize<LocalCatalogFile>(bytes); }
        catch (JsonException) { }
        // An error page or some other JSON must not replace a good catalog on disk.
        if (catalog?.Entries == null)
            return (false, 0, "response is not a catalog");

        // The server's bytes are written as received rather than re-serialised, so fields this
        // version does not model are kept.
        Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
        var path = PolicyPaths.MachineCatalogPath;
        var tmp = path + ".tmp";
        // A Fetch click during a timer sync shares the one temp name, so the writes take turns.
        lock (_writeLock)
        {
            File.WriteAllBytes(tmp, bytes);
            // Temp beside the target, then a rename, so the watcher never reads half a file.
            File.Move(tmp, path, overwrite: true);
        }
        return (true, catalog.Entries.Count, null);
    }
}
