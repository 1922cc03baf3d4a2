using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// The app-driven auto-install loop.
///
/// Every two minutes, for as long as the app is running, it refreshes the
/// proxy and environment activators. It then resolves the device identity
/// for each supported app and wires that app's hook when an agent is
/// assigned. It unwires the hook when the assignment is gone and the
/// machine is managed.
///
/// It never guesses an identity. An app whose profile resolves to no
/// upload key is left exactly as it is.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutoInstaller
{
    // Two minutes, chosen for responsiveness without load.
    static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(2);

    // Guards the one-time start so only a single loop ever runs.
    static readonly object _lock = new();
    /// <summary>
    /// Set once under _lock and never cleared, so the loop cannot be restarted within the same
    /// process.
    /// </summary>
    static bool _started;

    /// <summary>
    /// Start the loop. Idempotent: the app may start it through more than
    /// one path in a single run, and a second concurrent loop would double
    /// the work.
    /// </summary>
    public static void Start()
    {
        lock (_lock)
        {
            if (_started) return;
            _started = true;
        }

        // The loop runs on a thread-pool task that is never awaited; Start returns at once and any
        // fault inside LoopAsync stays inside the loop.
        _ = Task.Run(LoopAsync);
    }

    static async Task LoopAsync()
    {
        while (true)
        {
            try
            {
                // Proxy and environment refresh run before the wiring pass, and each has its own
                // try, so a failure in one never skips the others or the wiring.
                var refreshNote = ProxyActivator.Sync();
                if (refreshNote != null)
                    Console.Error.WriteLine("ProxyActivator: " + refreshNote);
            }
            catch (Exception ex)
            {
                // Logging is wrapped too, since a throw from writing to stderr would otherwise
                // escape the catch and end the loop.
                try { Console.Error.WriteLine($"ProxyActivator: {ex.GetType().Name}: {ex.Message}"); } catch { }
            }

            try
            {
                var shellNote = EnvActivator.Sync();
                if (shellNote != null)
                    Console.Error.WriteLine("EnvActivator: " + shellNote);
            }
            catch (Exception ex)
            {
                try { Console.Error.WriteLine($"EnvActivator: {ex.GetType().Name}: {ex.Message}"); } catch { }
            }

            try { RunOnce(); }
            catch (Exception ex)
            {
                // Guards the identity resolve and wiring pass; the next
                // cycle simply tries again.
                try { Console.Error.WriteLine($"AutoInstaller: {ex.GetType().Name}: {ex.Message}"); } catch { }
            }

            // The delay follows the work, so the first pass runs as soon as Start is called and
            // later passes are two minutes after the previous one finished.
            try { await Task.Delay(PollInterval); }
            catch
            {
                // Nothing here ever cancels — stop cleanly rather than spin.
                break;
            }
        }
    }

    /// <summary>
    /// ONE reconciliation pass.
    ///
    /// For each app, resolve the device of its hook profile. When that device
    /// carries an upload key, the app's hook is wired if an agent is assigned
    /// and it is not wired yet. The hook is removed if no agent is assigned,
    /// it is still wired, and the machine is managed. A standalone or dev run
    /// (no admin config) never unwires anything.
    ///
    /// Afterwards, leftover Codex user hooks are pruned.
    /// </summary>
    public static void RunOnce()
    {
        // Read once per pass, so every app in this pass sees the same managed state.
        var managed = IsManaged();

        foreach (var (hookProfile, appId) in Apps)
        {
            var resolved = DeviceIdentity.Resolve(hookProfile);

            var hasKey = resolved is not null
                      && !string.IsNullOrEmpty(resolved.UploadKey);
            // With no upload key the identity is unknown, so the app is neither wired nor unwired
            // this pass.
            if (!hasKey) continue;

            // The null-forgiving operator is sound here: hasKey being true already proves resolved
            // is not null.
            var hasSlug = !string.IsNullOrEmpty(resolved!.AgentSlug);
            var wired = IsWired(appId);

            // Wiring needs only an assigned agent; unwiring also needs a managed machine. An app
            // with an agent that is already wired, or one without an agent on an unmanaged
            // machine, is left alone.
            if (hasSlug && !wired)
            {
                // A false result is only logged; the next pass sees the app still unwired and
                // tries again.
                var ok = Install(appId);
                try
                {
                    Console.Error.WriteLine(
                        $"AutoInstaller: wired {appId} → agent {resolved.AgentSlug} ok={ok}");
                }
                catch { }
            }
            else if (!hasSlug && wired && managed)
            {
                var removed = Uninstall(appId);
                try
                {
                    Console.Error.WriteLine(
                        $"AutoInstaller: removed {appId} (unassigned in controlplane) ok={removed}");
                }
                catch { }
            }
        }

        try
        {
            // Runs after the per-app loop and inside its own try, so a failure here never undoes
            // or blocks any wiring done above.
            CodexLeftoverHooks.Prune(
                CodexLeftoverHooks.UserHooksPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
                CodexManagedConfig.IsEnforcing(),
                msg =>
                {
                    try { Console.Error.WriteLine("AutoInstaller: " + msg); } catch { }
                });
        }
        catch (Exception ex)
        {
            try { Console.Error.WriteLine($"AutoInstaller: codex leftover check skipped ({ex.GetType().Name})"); } catch { }
        }
    }

    // Each app id is paired with the hook profile its device identity is
    // resolved from, so Install/Uninstall and the IsWired check line up.
    static readonly (string HookProfile, string AppId)[] Apps = {
        ("claude", "claude-code"), ("cursor", "cursor"), ("copilot", "copilot"),
        ("Windsurf", "windsurf"), ("codex", "codex"), ("gemini", "gemini"),
        ("cline-cli", "cline"), ("opencode", "opencode"), ("antigravity", "antigravity"),
    };

    /// <summary>
    /// Wire one app. Claude Code goes through the hook installer; every
    /// other app goes through the bundled hook binary's per-app install flag.
    /// </summary>
    static bool Install(string profile) => profile switch {
        "claude-code" => HookInstaller.Install(profile, governance: true),
        "cursor" => RunBundledHook("--install-cursor"),
        "copilot" => RunBundledHook("--install-copilot"),
        "windsurf" => RunBundledHook("--install-windsurf"),
        "codex" => RunBundledHook("--install-codex"),
        "gemini" => RunBundledHook("--install-gemini"),
        "cline" => RunBundledHook("--install-cline"),
        "opencode" => RunBundledHook("--install-opencode"),
        "antigravity" => RunBundledHook("--install-antigravity"),
        _ => false
    };

    /// <summary>
    /// Must list the same app ids as Install; an id missing here falls to false and is never
    /// removed.
    /// </summary>
    static bool Uninstall(string profile) => profile switch {
        "claude-code" => HookInstaller.Uninstall(profile),
        "cursor" => RunBundledHook("--uninstall-cursor"),
        "copilot" => RunBundledHook("--uninstall-copilot"),
        "windsurf" => RunBundledHook("--uninstall-windsurf"),
        "codex" => RunBundledHook("--uninstall-codex"),
        "gemini" => RunBundledHook("--uninstall-gemini"),
        "cline" => RunBundledHook("--uninstall-cline"),
        "opencode" => RunBundledHook("--uninstall-opencode"),
        "antigravity" => RunBundledHook("--uninstall-antigravity"),
        _ => false
    };

    /// <summary>
    /// Is the app wired, meaning a live managed hook is present in its own
    /// config file? Codex counts as wired when its managed config is
    /// enforcing. Claude Code counts as wired when its hook registration
    /// is enforcing.
    /// </summary>
    static bool IsWired(string profile)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Any id not listed, including "claude-code", falls to the default branch and is judged by
        // Claude Code's registration.
        return profile switch
        {
            "cursor" => Live(Path.Combine(home, ".cursor", "hooks.json")),
            "copilot" => Live(Path.Combine(home, ".copilot", "hooks", "alrolio.json")),
            "windsurf" => Live(Path.Combine(home, ".codeium", "windsurf", "hooks.json")),
            "codex" => CodexManagedConfig.IsEnforcing(),
            "gemini" => GeminiWired(Path.Combine(home, ".gemini", "settings.json")),
            "cline" => Live(Path.Combine(home, ".cline", "hooks", "PreToolUse.ps1"))
                       || Live(Path.Combine(home, "Documents", "Cline", "Hooks", "PreToolUse.ps1")),
            "opencode" => Contains(Path.Combine(home, ".config", "opencode", "plugin", "alrolio.ts"), "alrolio-opencode-plugin")
                       && Live(Path.Combine(home, ".config", "opencode", "plugin", "alrolio.ts")),
            "antigravity" => AntigravityWired(Path.Combine(home, ".gemini", "config", "hooks.json")),
            _ => ClaudeCodeEnforcing(home),
        };
    }

    /// Antigravity is wired if ~/.gemini/config/hooks.json carries an
    /// enabled alrolio PreToolUse entry whose command runs a live wax-hook
    /// binary.
    static bool AntigravityWired(string hooksPath)
    {
        try
        {
            if (!File.Exists(hooksPath)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(hooksPath));
            var root = doc.RootElement;
            if (!root.TryGetProperty("alrolio", out var block) || block.ValueKind != JsonValueKind.Object)
                return false;
            // 'enabled' false is the admin-disable tombstone — treat as
            // not-wired so the loop stops trusting it as 'present'.
            if (block.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False)
                return false;
            // Only an array counts; a PreToolUse of any other kind reads as not wired.
            if (!block.TryGetProperty("PreToolUse", out var pre) || pre.ValueKind != JsonValueKind.Array)
                return false;
            foreach (var entry in pre.EnumerateArray())
            {
                if (!entry.TryGetProperty("hooks", out var hs) || hs.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var h in hs.EnumerateArray())
                {
                    if (!h.TryGetProperty("command", out var c) || c.ValueKind != JsonValueKind.String)
                        continue;
                    var cmd = c.GetString() ?? "";
                    // Both tests must hold: the command names wax-hook and points at a live
                    // binary. A stale path to a removed binary reads as not wired, so the loop
                    // wires it again.
                    if (cmd.Contains("wax-hook", StringComparison.OrdinalIgnoreCase)
                        && HookCommand.AnyLiveIn(cmd, HookInstaller.BundledHookPath()))
                        return true;
                }
            }
            return false;
        }
        catch { return false; }
    }

    /// Gemini is only 'wired' when the alrolio BeforeTool entry is still a LIVE
    /// hook (its command resolves to a live executable), mirroring
    /// Cursor/Copilot/Windsurf.
    static bool GeminiWired(string settingsPath)
    {
        try
        {
            if (!File.Exists(settingsPath)) return false;
            var content = File.ReadAllText(settingsPath);
            // Gemini settings may carry comments and trailing commas, which the default parser
            // rejects; without these options a valid file would read as not wired.
            var docOpts = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var root = JsonNode.Parse(content, null, docOpts) as JsonObject;
            var hooks = root?["hooks"] as JsonObject;
            var beforeTool = hooks?["BeforeTool"] as JsonArray;
            if (beforeTool == null) return false;
            foreach (var entry in beforeTool)
            {
                var hs = entry?["hooks"] as JsonArray;
                if (hs == null) continue;
                foreach (var hook in hs)
                {
                    // GetValue<string> throws when command is not a string; the outer catch then
                    // reports the whole file as not wired rather than skipping that entry.
                    var cmd = hook?["command"]?.GetValue<string>() ?? "";
                    if (cmd.Contains("wax-hook", StringComparison.OrdinalIgnoreCase)
                        && HookCommand.IsLive(HookCommand.ExecutableOf(cmd), HookInstaller.BundledHookPath()))
                        return true;
                }
            }
            return false;
        }
        catch { return false; }
    }

    /// Claude Code counts as wired when its hook registration for the current
    /// user is enforcing.
    static bool ClaudeCodeEnforcing(string home)
    {
        try
        {
            return HookRegistration.Inspect(Environment.UserName, home, "claude-code").Enforcing;
        }
        catch { return false; }
    }

    /// A live hook in an app's config file, checked against the bundled hook
    /// binary.
    static bool Live(string path) => HookCommand.AnyLiveInFile(path, HookInstaller.BundledHookPath());

    /// A marker substring present anywhere in a file (UTF-8, whole-file read).
    static bool Contains(string path, string needle)
    {
        try { return File.Exists(path) && File.ReadAllText(path).Contains(needle, StringComparison.Ordinal); }
        catch { return false; }
    }

    /// <summary>
    /// Returns false when there is no bundled binary, when it cannot start, when it runs past 8000
    /// ms, or when it exits non-zero.
    /// </summary>
    static bool RunBundledHook(string flag)
    {
        var mainBinary = HookInstaller.BundledHookPath();
        if (mainBinary is null) return false;
        try
        {
            var startInfo = new ProcessStartInfo(mainBinary, flag)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(startInfo);
            if (proc is null) return false;
            // Both pipes are drained, so a chatty hook never blocks on a full pipe.
            _ = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            // The 8000 ms bound keeps a hung install from stalling the whole pass; a process still
            // running then is killed and counts as failure.
            if (!proc.WaitForExit(8000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
            }
            return proc.HasExited && proc.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// True when this looks like a managed device: the machine carries an
    /// admin configuration under SOFTWARE\Alrolio (ApiKey, ApiUrl or
    /// CaptureEnabled). A standalone install has none, so it never unwires.
    /// </summary>
    public static bool IsManaged()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Alrolio", false);
            if (k == null) return false;
            // ApiKey and ApiUrl count only as strings, while CaptureEnabled counts at any value
            // type.
            return k.GetValue("ApiKey") is string
                || k.GetValue("ApiUrl") is string
                || k.GetValue("CaptureEnabled") != null;
        }
        catch { return false; }
    }
}
