/*
 * Locates, installs and runs the command-line binary, and wraps its subcommands and a set of HTTP
 * agent endpoints in typed calls. ResolveWaxPath picks the executable by looking first next to the
 * app, then at TargetInstallPath, then on PATH. Run starts that executable and returns its exit
 * code and output, and every command wrapper goes through it. InstallBundledBinary fills
 * TargetInstallPath from the bundled copy or, on Windows only, from a download. The HTTP methods
 * share one static client and report failure with empty values instead of throwing.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrabeRio.Services;

/// <summary>
/// Wrapper around the bundled `wax` binary. Provides typed methods the UI calls
/// without parsing terminal output.
/// </summary>
public static class WaxCli
{
    public const string ApiUrl = "https://api.platform.example";
    public const string InstalledBinaryWindows = @"C:\Program Files\Alrolio\wax.exe";
    public const string WaxDownloadUrl =
        "https://install.platform.example/latest/wax-windows-x86_64.exe";

    /// <summary>
    /// Returns null when no candidate exists, and Run turns that null into a "wax not found"
    /// result.
    /// </summary>
    public static string? ResolveWaxPath()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "wax.exe" : "wax");
        if (File.Exists(bundled)) return bundled;

        // TargetInstallPath creates its folder on Windows, so even a lookup can create that
        // directory; any exception from it is ignored and the search moves on to PATH.
        try { var target = TargetInstallPath(); if (File.Exists(target)) return target; } catch { }

        var sep = OperatingSystem.IsWindows() ? ';' : ':';
        // On Windows the second entry re-reads the machine and user PATH from the environment
        // store, so a directory added by AddToUserPath after this process started is still found.
        // On other systems that entry is empty and yields no directories.
        var paths = new[]
        {
            Environment.GetEnvironmentVariable("PATH") ?? "",
            OperatingSystem.IsWindows()
                ? Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) + sep + Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User)
                : "",
        };
        foreach (var pathVar in paths)
        {
            // Empty segments are dropped, so ";;" or a missing machine or user PATH adds no
            // candidate that would resolve to the working directory.
            foreach (var dir in pathVar.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(dir,
                    OperatingSystem.IsWindows() ? "wax.exe" : "wax");
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Creating the directory here lets callers write to the returned path at once. The non-Windows
    /// path is returned without any check that it is writable.
    /// </summary>
    public static string TargetInstallPath()
    {
        if (OperatingSystem.IsWindows())
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Alrolio");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "wax.exe");
        }
        return "/usr/local/bin/wax";
    }

    /// <summary>
    /// Handles three cases. If a bundled binary exists it always overwrites the target. If there is
    /// no bundled binary and no target, it downloads the file on Windows and fails on other
    /// systems. If only the target exists, it is kept. The result is whether the target exists at
    /// the end, and any exception yields false.
    /// </summary>
    public static async Task<bool> InstallBundledBinary()
    {
        var target = TargetInstallPath();
        try
        {
            var bundled = Path.Combine(AppContext.BaseDirectory,
                OperatingSystem.IsWindows() ? "wax.exe" : "wax");
            if (File.Exists(bundled))
            {
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(bundled, target, overwrite: true);
                    if (!OperatingSystem.IsWindows())
                    {
                        // Sets mode 0755 (rwxr-xr-x) so the copied file can be executed; File.Copy
                        // gives no such guarantee for that bit.
                        File.SetUnixFileMode(target,
                            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                    }
                });
            }
            else if (!File.Exists(target))
            {
                if (OperatingSystem.IsWindows())
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Uses its own client with a two-minute timeout for the large download, not
                    // the shared client with its default timeout.
                    using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                    using var resp = await http.GetAsync(WaxDownloadUrl);
                    // Returns before File.Create, so a failed response leaves no empty file at the
                    // target.
                    if (!resp.IsSuccessStatusCode) return false;
                    await using var fs = File.Create(target);
                    await resp.Content.CopyToAsync(fs);
                }
                else
                {
                    return false;
                }
            }

            if (OperatingSystem.IsWindows())
                await AddToUserPath(Path.GetDirectoryName(target)!);

            return File.Exists(target);
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares entries exactly but ignoring case. With user PATH "C:\a;C:\b", the dir "C:\A" is
    /// already present and nothing changes, while "C:\a\" would be appended as a new entry.
    /// </summary>
    private static async Task AddToUserPath(string dir)
    {
        await Task.Run(() =>
        {
            var current = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
            var entries = current.Split(';').ToList();
            if (!entries.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                var updated = string.IsNullOrEmpty(current) ? dir : $"{current};{dir}";
                Environment.SetEnvironmentVariable("PATH", updated, EnvironmentVariableTarget.User);
            }
        });
    }

    /// <summary>
    /// Each element of args is passed as a separate argument through ArgumentList, so spaces need
    /// no quoting. An exit code of -1 with an explanatory stderr covers three cases: binary not
    /// found, start failure and timeout.
    /// </summary>
    public static async Task<(int exitCode, string stdout, string stderr)> Run(string[] args, int timeoutMs = 60000)
    {
        var wax = ResolveWaxPath();
        if (wax is null) return (-1, "", "wax not found");

        var psi = new ProcessStartInfo
        {
            FileName = wax,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi);
        if (proc is null) return (-1, "", "failed to start");

        // Both streams are drained before waiting. If the child filled an unread pipe buffer it
        // would block, and WaitForExitAsync would then wait until the timeout.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(timeoutMs);
        try { await proc.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree so child processes do not outlive the timeout. Any
            // partial output is thrown away.
            try { proc.Kill(entireProcessTree: true); } catch { }
            return (-1, "", $"timeout after {timeoutMs}ms");
        }
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        return (proc.ExitCode, stdout, stderr);
    }

    /// <summary>
    /// Uses a shorter 10-second timeout because this is only a liveness check.
    /// </summary>
    public static async Task<bool> BinaryRuns()
    {
        var (code, _, _) = await Run(new[] { "--version" }, timeoutMs: 10000);
        return code == 0;
    }

    public static async Task<WaxVersion?> GetVersion()
    {
        var (code, stdout, _) = await Run(new[] { "--version" });
        if (code != 0) return null;
        var raw = stdout.Trim();
        // Takes the last space-separated token. Output "wax 1.2.3\n" becomes "1.2.3", and output
        // with no space is used whole.
        var version = raw.Split(' ').Last();
        return new WaxVersion(version, ResolveWaxPath()!);
    }

    /// <summary>
    /// The exit code is ignored, so a non-zero exit with valid JSON on stdout still produces
    /// results. A blank stdout (which includes a timeout) or any JSON that lacks "results", "name"
    /// or "ok" returns null.
    /// </summary>
    public static async Task<List<DoctorResult>?> RunDoctor(bool fix = false)
    {
        var baseArgs = fix ? new[] { "doctor", "--fix", "--json" } : new[] { "doctor", "--json" };
        var (_, stdout, _) = await Run(baseArgs, timeoutMs: 120000);
        if (string.IsNullOrWhiteSpace(stdout)) return null;
        try
        {
            var doc = JsonDocument.Parse(stdout).RootElement;
            var results = doc.GetProperty("results");
            var list = new List<DoctorResult>();
            foreach (var item in results.EnumerateArray())
            {
                list.Add(new DoctorResult(
                    Name: item.GetProperty("name").GetString() ?? "?",
                    Ok: item.GetProperty("ok").GetBoolean(),
                    Detail: item.TryGetProperty("detail", out var d) ? d.GetString() ?? "" : "",
                    Hint: item.TryGetProperty("hint", out var h) ? h.GetString() ?? "" : "",
                    Fixed: item.TryGetProperty("fixed", out var f) && f.GetBoolean()));
            }
            return list;
        }
        catch { return null; }
    }

    /// <summary>
    /// Makes up to three attempts one second apart. A 4xx status returns an empty list at once with
    /// no retry. Other non-success statuses and any exception, including the 15-second cancellation
    /// or bad JSON, lead to another attempt. An empty list therefore means either no agents or
    /// failure.
    /// </summary>
    public static async Task<List<RemoteAgent>> ListAgents(string apiUrl, string apiKey)
    {
        var url = apiUrl.TrimEnd('/') + "/api/v1/connect/agents/";
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("X-Wax-Key", apiKey);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var resp = await _http.SendAsync(req, cts.Token);
                if (!resp.IsSuccessStatusCode)
                {
                    if ((int)resp.StatusCode >= 400 && (int)resp.StatusCode < 500)
                        return new List<RemoteAgent>();
                    if (attempt < 3) { await Task.Delay(1000); continue; }
                    return new List<RemoteAgent>();
                }
                var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
                // Accepts a bare array or an object holding "agents" or "results". If the root is
                // neither an array nor an object, TryGetProperty throws and the attempt is
                // retried.
                var arr = doc.ValueKind == JsonValueKind.Array
                    ? doc
                    : doc.TryGetProperty("agents", out var a)
                        ? a
                        : doc.TryGetProperty("results", out var r)
                            ? r
                            : default;
                var result = new List<RemoteAgent>();
                if (arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        // Items without a slug are skipped. The name falls back to the slug and
                        // the type falls back to "mcp".
                        var slug = item.TryGetProperty("slug", out var s) ? s.GetString() ?? "" : "";
                        var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? slug : slug;
                        var type = item.TryGetProperty("agent_type", out var t) ? t.GetString() ?? "mcp" : "mcp";
                        if (!string.IsNullOrEmpty(slug))
                            result.Add(new RemoteAgent(slug, name, type));
                    }
                }
                return result;
            }
            catch
            {
                if (attempt < 3) await Task.Delay(1000);
            }
        }
        return new List<RemoteAgent>();
    }

    /// <summary>
    /// Returns the new agent's slug, or "" on any error or non-success status.
    /// </summary>
    public static async Task<string> CreateAgent(string apiUrl, string apiKey, string name, string agentType)
    {
        try
        {
            var url = apiUrl.TrimEnd('/') + "/api/v1/connect/agents/";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("X-Wax-Key", apiKey);
            req.Content = JsonContent.Create(new { name, agent_type = agentType });
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return "";
            var doc = await resp.Content.ReadFromJsonAsync<JsonElement>();
            return doc.TryGetProperty("slug", out var s) ? s.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the minted key from "api_key", or "" on failure. Callers must treat "" as failure.
    /// </summary>
    public static async Task<string> MintHookKey(string apiUrl, string apiKey, string agentSlug, string label, string toolProfile)
    {
        try
        {
            var url = apiUrl.TrimEnd('/') + $"/api/v1/connect/agents/{agentSlug}/create-hook-key/";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("X-Wax-Key", apiKey);
            req.Content = JsonContent.Create(new { label, tool_profile = toolProfile });
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return "";
            var doc = await resp.Content.ReadFromJsonAsync<JsonElement>();
            return doc.TryGetProperty("api_key", out var k) ? k.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Always uses the ApiUrl constant, not a caller-supplied base URL. The first call sends the
    /// key in the body to find the agent, and the second mints a hook key labelled with this
    /// machine's name. If only the second call fails, the slug and name are returned with an empty
    /// hook key.
    /// </summary>
    public static async Task<InstallerResolution> ResolveKey(string apiKey, string agentType)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync($"{ApiUrl}/api/v1/connect/agents/resolve-key/",
                new { api_key = apiKey, agent_type = agentType });
            if (!resp.IsSuccessStatusCode) return new InstallerResolution("", "", "");
            var doc = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var slug = doc.TryGetProperty("agent_slug", out var s) ? s.GetString() ?? "" : "";
            var name = doc.TryGetProperty("agent_name", out var n) ? n.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(slug)) return new InstallerResolution("", "", "");

            var machine = Environment.MachineName;
            using var hookReq = new HttpRequestMessage(HttpMethod.Post, $"{ApiUrl}/api/v1/connect/agents/{slug}/create-hook-key/");
            hookReq.Headers.Add("X-Wax-Key", apiKey);
            hookReq.Content = JsonContent.Create(new { label = machine, tool_profile = agentType });
            var hookResp = await _http.SendAsync(hookReq);
            if (!hookResp.IsSuccessStatusCode) return new InstallerResolution(slug, "", name);
            var hookDoc = await hookResp.Content.ReadFromJsonAsync<JsonElement>();
            var hookKey = hookDoc.TryGetProperty("api_key", out var k) ? k.GetString() ?? "" : "";
            return new InstallerResolution(slug, hookKey, name);
        }
        catch { return new InstallerResolution("", "", ""); }
    }

    /// <summary>
    /// The service wrappers and the hook wrappers below use Run's default 60-second timeout and
    /// return its raw tuple.
    /// </summary>
    public static Task<(int, string, string)> InstallService() =>
        Run(new[] { "cowork", "service", "install" });

    public static Task<(int, string, string)> UninstallService() =>
        Run(new[] { "cowork", "service", "uninstall" });

    public static Task<(int, string, string)> ServiceStatus() =>
        Run(new[] { "cowork", "service", "status" });

    public static Task<(int, string, string)> SetupHooks(string profile) =>
        Run(new[] { "claude-code", "setup", "--global", "--governance", "--mcp", "--profile", profile });

    public static Task<(int, string, string)> RemoveHooks(string profile) =>
        Run(new[] { "claude-code", "remove", "--global", "--profile", profile });

    /// <summary>
    /// One client is shared by all the HTTP methods. The key is set on each request, not in the
    /// default headers, so calls made with different keys do not affect one another.
    /// </summary>
    private static readonly HttpClient _http = new();
}
