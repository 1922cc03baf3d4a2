/*
 * Runs diagnostics for one profile and returns one CheckResult per check, in the order the list is
 * built. The profile and auth checks each reread the same key=value config file through
 * ReadProfile. Only the auth check goes over the network, and it is awaited before the later
 * checks run. Failures are reported through the result rather than thrown wherever a check catches
 * its own errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrabeRio.Services;

/// <summary>
/// Diagnostics for an installed profile: bundled hook, config file, profile section,
/// API authentication, hook wiring, state directory and services.
/// </summary>
public static class HealthCheck
{
    /// <summary>
    /// Hint defaults to an empty string. Nothing in this class sets Fixed, so it stays false here.
    /// </summary>
    public sealed record CheckResult(string Name, bool Ok, string Detail, string Hint = "", bool Fixed = false);

    public static async Task<List<CheckResult>> RunChecks(string profile)
    {
        var results = new List<CheckResult>
        {
            CheckBundledHook(),
            CheckConfigFile(),
            CheckProfileSection(profile),
        };
        // Awaited in sequence, so a slow or unreachable API holds back the remaining checks for up
        // to the 10-second client timeout.
        results.Add(await CheckAuth(profile));
        results.Add(CheckSettingsHooks(profile));
        results.Add(CheckStateDirWritable());
        // The services check is added only on Windows, giving six results elsewhere and seven on
        // Windows.
        if (OperatingSystem.IsWindows())
            results.Add(CheckServices());
        return results;
    }

    private static string ConfigPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrolio", "config");

    private static CheckResult CheckBundledHook()
    {
        string hookPath = HookInstaller.BundledHookPath();
        // A null path from BundledHookPath gets the same failed result as a path with no file
        // behind it.
        if (hookPath != null && File.Exists(hookPath))
            return new CheckResult("bundled_wax_hook", true, hookPath);
        return new CheckResult("bundled_wax_hook", false, "wax-hook.exe not found in install dir",
            "Reinstall the MSI from a fresh download.");
    }

    private static CheckResult CheckConfigFile()
    {
        string path = ConfigPath();
        if (File.Exists(path))
            return new CheckResult("config_file_exists", true, path);
        return new CheckResult("config_file_exists", false, "Missing " + path,
            "Sign in via the Setup tab to create it.");
    }

    private static CheckResult CheckProfileSection(string profile)
    {
        Dictionary<string, string> values = ReadProfile(profile);
        // Both keys must have non-empty values. A line such as api_key= with nothing after it
        // still fails.
        if (!string.IsNullOrEmpty(values.GetValueOrDefault("api_url", ""))
            && !string.IsNullOrEmpty(values.GetValueOrDefault("api_key", "")))
            return new CheckResult("profile:" + profile, true, "[" + profile + "] api_url + api_key present");
        return new CheckResult("profile:" + profile, false, "Section [" + profile + "] missing or incomplete",
            "Click Install to mint a fresh hook key.");
    }

    private static async Task<CheckResult> CheckAuth(string profile)
    {
        Dictionary<string, string> values = ReadProfile(profile);
        string apiUrl = values.GetValueOrDefault("api_url", "");
        string apiKey = values.GetValueOrDefault("api_key", "");
        string agentSlug = values.GetValueOrDefault("agent_slug", "");
        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(apiKey))
            return new CheckResult("auth:" + profile, false, "No api_url/api_key in [" + profile + "]",
                "Sign in or click Install.");

        Uri meUri;
        try
        {
            meUri = new Uri(apiUrl.TrimEnd('/') + "/api/v1/connect/agents/me/");
        }
        catch
        {
            return new CheckResult("auth:" + profile, false, "Bad api_url: " + apiUrl);
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var req = new HttpRequestMessage(HttpMethod.Get, meUri);
            req.Headers.Add("X-Wax-Key", apiKey);
            using HttpResponseMessage resp = await http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            int status = (int)resp.StatusCode;

            // Any 2xx status counts as authenticated. The body only adds detail.
            if (status >= 200 && status < 300)
            {
                string name = "";
                string slug = "";
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("name", out JsonElement nameEl)
                        && nameEl.ValueKind == JsonValueKind.String)
                        name = nameEl.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("slug", out JsonElement slugEl)
                        && slugEl.ValueKind == JsonValueKind.String)
                        slug = slugEl.GetString() ?? "";
                }
                catch { /* body is optional detail */ }

                // The server's name and slug are used only when both are non-empty. Otherwise the
                // configured agent_slug is shown, and failing that only the profile name, e.g. "→
                // default (my-agent)" or "→ default".
                string detail = !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(slug)
                    ? $"→ {name} ({slug})"
                    : !string.IsNullOrEmpty(agentSlug)
                        ? $"→ {profile} ({agentSlug})"
                        : "→ " + profile;
                return new CheckResult("auth:" + profile, true, detail);
            }

            // 401 and 403 are split out from other errors because a rejected key needs a fresh
            // sign-in, not a network check.
            if (status == 401 || status == 403)
                return new CheckResult("auth:" + profile, false, $"API key rejected (HTTP {status})",
                    "Sign in again to mint a fresh key.");

            // Long error bodies are cut to their first 120 characters to keep the detail short.
            string snippet = body.Length > 120 ? body.Substring(0, 120) : body;
            return new CheckResult("auth:" + profile, false, $"HTTP {status}: {snippet}");
        }
        catch (Exception ex)
        {
            // Timeouts, DNS failures and refused connections all land here as exceptions.
            return new CheckResult("auth:" + profile, false, "Could not reach " + apiUrl + ": " + ex.Message,
                "Check your network.");
        }
    }

    private static CheckResult CheckSettingsHooks(string profile)
    {
        if (InstallStatusReader.Detect().ConfiguredProfiles.Contains(profile))
            return new CheckResult("claude_settings_hooks:" + profile, true, "Hooks point at bundled wax-hook.exe");
        return new CheckResult("claude_settings_hooks:" + profile, false,
            "No --profile " + profile + " hook in ~/.claude/settings.json", "Click Install to wire hooks.");
    }

    private static CheckResult CheckStateDirWritable()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrolio", "cc");
        try
        {
            Directory.CreateDirectory(dir);
            // Creating a folder that already exists writes nothing, so a probe file is written too.
            var probe = Path.Combine(dir, ".write-probe");
            File.WriteAllText(probe, "");
            // Failing to delete the probe also counts as not writable, because it lands in the
            // same catch.
            File.Delete(probe);
        }
        catch
        {
            return new CheckResult("state_dir_writable", false, dir + " not writable",
                "Check disk space or permissions.");
        }
        return new CheckResult("state_dir_writable", true, dir);
    }

    [SupportedOSPlatform("windows")]
    private static CheckResult CheckServices()
    {
        var parts = new List<string>();
        bool allRunning = true;
        string hint = "";
        foreach (string service in new[] { "AlrolioNetworkMonitor", "AlrolioCoworkWatcher" })
        {
            try
            {
                using var sc = new ServiceController(service);
                parts.Add($"{service}: {sc.Status}");
                if (sc.Status != ServiceControllerStatus.Running)
                    allRunning = false;
            }
            catch (InvalidOperationException)
            {
                parts.Add(service + ": not installed");
                allRunning = false;
                hint = "Reinstall the MSI to register the service(s).";
            }
            catch (Exception ex)
            {
                parts.Add(service + ": " + ex.Message);
                allRunning = false;
            }
        }
        // Ok is true only when both services report Running. Any stopped, pending, missing or
        // erroring service fails the check.
        return new CheckResult("services", allRunning, string.Join("  ·  ", parts), hint);
    }

    /// <summary>
    /// Minimal INI-style reader. Keys are matched case-insensitively, but the section name must
    /// equal the profile exactly, case included. A missing file gives an empty map. Repeated
    /// sections with the same name merge, and a later duplicate key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> ReadProfile(string profile)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string path = ConfigPath();
        if (!File.Exists(path))
            return values;

        string section = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Strips the brackets and the spaces inside them, so "[ default ]" selects the
                // section "default".
                section = line[1..^1].Trim();
            }
            else if (section == profile)
            {
                int eq = line.IndexOf('=');
                // Lines without '=' are ignored. Splitting at the first '=' keeps any later '=' in
                // the value, and surrounding double quotes are removed, so api_key = "a=b" stores
                // a=b.
                if (eq >= 0)
                    values[line.Substring(0, eq).Trim()] = line[(eq + 1)..].Trim().Trim('"');
            }
        }
        return values;
    }
}
