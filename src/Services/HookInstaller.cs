using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace BrabeRio.Services;

/// Writes the unified wax-hook into Claude Code's ~/.claude/settings.json.
/// Command-based hooks route through wax-hook.exe; it reads the event JSON
/// on stdin.
public static class HookInstaller
{
    public const string DefaultGovernanceMatcher = "Bash|Edit|Write|Read|Grep|Task|mcp__.*";

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".claude", "settings.json");

    /// The unified hook binary shipped next to the app by the Windows
    /// installer. Returns null when it isn't present (older install).
    public static string? BundledHookPath()
    {
        var sibling = Path.Combine(AppContext.BaseDirectory, "wax-hook.exe");
        if (File.Exists(sibling)) return sibling;
        var machineWide = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Alrolio", "Setup", "wax-hook.exe");
        if (File.Exists(machineWide)) return machineWide;

        // Dev builds: the hook's own build output sits five directories above
        // AppContext.BaseDirectory, under windows/WaxHook/bin/Release/net10.0-windows/.
        const string config = "Release";
        // Five levels up from BaseDirectory, then down into the hook project's Release output.
        // This is only tried after the two installed locations.
        var devPath = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..",
            "windows", "WaxHook", "bin", config, "net10.0-windows", "wax-hook.exe"));
        return File.Exists(devPath) ? devPath : null;
    }

    /// The MSI product code of the installed Alrolio app, found in the
    /// uninstall registry by its display name and publisher. Lets us ask
    /// Windows Installer to rebuild whatever is missing from the cached
    /// package.
    public static string? InstalledProductCode()
    {
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var root in new[]
                 {
                     @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                     @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                 })
        {
            try
            {
                using var uninstall = Registry.LocalMachine.OpenSubKey(root);
                if (uninstall is null) continue;
                foreach (var keyName in uninstall.GetSubKeyNames())
                {
                    // MSI product codes are GUIDs written in braces, so other uninstall entries
                    // are skipped before opening them.
                    if (!keyName.StartsWith('{')) continue;
                    try
                    {
                        using var sub = uninstall.OpenSubKey(keyName);
                        var name = sub?.GetValue("DisplayName") as string;
                        var publisher = sub?.GetValue("Publisher") as string;
                        if (name?.Contains("Alrolio", StringComparison.OrdinalIgnoreCase) != true) continue;
                        // A missing Publisher is accepted. Only a publisher that is present and
                        // doesn't mention Alrolio rules the entry out.
                        if (publisher is not null &&
                            !publisher.Contains("Alrolio", StringComparison.OrdinalIgnoreCase)) continue;
                        // The subkey name itself is the product code. The first match across both
                        // registry views is returned.
                        return keyName;
                    }
                    catch { /* unreadable subkey */ }
                }
            }
            catch { /* uninstall root missing/unreadable */ }
        }
        return null;
    }

    /// Ask Windows Installer to repair the product from its cached
    /// package. Returns true when the bundled hook is present afterwards.
    /// Runs elevated (runas) and waits up to three minutes.
    public static bool TryRepairMissingFiles()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // If the hook is already found, msiexec isn't run, which avoids a UAC prompt.
        if (BundledHookPath() is not null) return true; // nothing to repair
        var product = InstalledProductCode();
        if (product is null) return false;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("msiexec")
            {
                Arguments = "/f pcmsu " + product + " /qn /norestart",
                UseShellExecute = true,
                Verb = "runas",
            };
            using var p = System.Diagnostics.Process.Start(psi);
            // The wait is 180,000 ms, three minutes. If it times out, the process is left running
            // and the check below decides the result.
            p?.WaitForExit(180_000);
        }
        catch { /* UAC declined or installer busy */ }
        // Success is judged only by whether the hook file now exists, not by msiexec's exit code.
        return BundledHookPath() is not null;
    }

    /// Installs SessionStart -> wax-hook --profile <tool>. PreToolUse is
    /// included only when governance is on (it is the per-tool governance
    /// gate). Returns true on success.
    public static bool Install(string profile, bool governance = true)
    {
        var hook = BundledHookPath();
        if (hook is null) return false;
        var hookCmd = $"\"{hook}\" --profile {profile}";

        var root = ReadSettings();
        // A settings file that exists but is not a JSON object is left as it is, not replaced.
        if (root is null && File.Exists(SettingsPath)) return false;
        root ??= new JsonObject();
        var hooks = root["hooks"] as JsonObject ?? new JsonObject();

        // When a readable profile for "claude_code" exists, it fully decides which events are
        // wired. Otherwise the fixed static set is used.
        var profileForTool = LoadHooksProfile("claude_code");
        var specs = profileForTool is not null
            ? HookSpecsFromProfile(hookCmd, governance, profileForTool)
            : HookSpecs(hookCmd, governance);

        // Remove existing wax-hook entries in hooks → <event> → [] → hooks
        // that belong to this profile.
        foreach (var eventName in hooks.Select(p => p.Key).ToList())
        {
            if (hooks[eventName] is not JsonArray array) continue;
            var kept = new JsonArray();
            foreach (var group in array)
            {
                if (group is not JsonObject g)
                {
                    // Anything that isn't an object, or has no "hooks" array, is copied as-is.
                    // Only entries this installer can recognise are ever removed.
                    kept.Add(group?.DeepClone()); continue;
                }
                if (g["hooks"] is not JsonArray innerHooks)
                {
                    kept.Add(g.DeepClone()); continue;
                }
                var filtered = new JsonArray();
                foreach (var h in innerHooks)
                {
                    if (h is not JsonObject entry ||
                        !IsAlrolioHookEntryForProfile(entry, profile, hook))
                        filtered.Add(h?.DeepClone());
                }
                // A matcher group left with no hooks is dropped entirely rather than kept with an
                // empty array. Groups that still hold user hooks keep their other properties, such
                // as "matcher", through the deep clone.
                if (filtered.Count == 0) continue;
                var copy = (JsonObject)g.DeepClone()!;
                copy["hooks"] = filtered;
                kept.Add(copy);
            }
            // If an event ends up with no groups, its key is removed, so repeated installs and
            // uninstalls don't leave empty event arrays behind.
            if (kept.Count == 0) hooks.Remove(eventName);
            else hooks[eventName] = kept;
        }

        // New groups are appended after the user's surviving groups for each event. Removal has
        // already run, so reinstalling the same profile replaces its entries instead of
        // duplicating them.
        foreach (var (eventName, matcherGroups) in specs)
        {
            if (hooks[eventName] is not JsonArray array)
            {
                array = new JsonArray();
                hooks[eventName] = array;
            }
            // Each spec is built fresh for every call, so these nodes have no parent yet and can
            // be added to the settings tree directly.
            foreach (var group in matcherGroups) array.Add(group);
        }

        root["hooks"] = hooks;
        return WriteSettings(root);
    }

    /// Removes every Alrolio (wax-hook) entry, leaving user hooks intact.
    /// When `profile` is non-null, only entries whose --profile argument
    /// matches are removed, so installing a different tool doesn't wipe
    /// the hooks another tool already has. Returns true on success or
    /// when there was nothing to remove.
    public static bool Uninstall(string? profile = null)
    {
        var root = ReadSettings();
        // Missing or unreadable settings, or a missing "hooks" object, count as nothing to remove
        // and report success without writing.
        if (root is null) return true;
        if (root["hooks"] is not JsonObject hooks) return true;
        // When no bundled hook is found, the usual install path is still used as the target, so
        // entries pointing there are removed. The "wax-hook" substring match covers other
        // locations.
        var hook = BundledHookPath() ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Alrolio", "Setup", "wax-hook.exe");

        foreach (var eventName in hooks.Select(p => p.Key).ToList())
        {
            if (hooks[eventName] is not JsonArray array) continue;
            var kept = new JsonArray();
            foreach (var group in array)
            {
                if (group is not JsonObject g)
                {
                    kept.Add(group?.DeepClone()); continue;
                }
                if (g["hooks"] is not JsonArray innerHooks)
                {
                    kept.Add(g.DeepClone()); continue;
                }
                var keptInner = new JsonArray();
                foreach (var h in innerHooks)
                {
                    if (h is not JsonObject entry)
                    {
                        keptInner.Add(h?.DeepClone()); continue;
                    }
                    // With no profile, every Alrolio entry is removed. With a profile, only
                    // entries for that profile are removed, and other tools' hooks stay.
                    bool shouldRemove = profile is null
                        ? IsAlrolioHookEntry(entry, hook)
                        : IsAlrolioHookEntryForProfile(entry, profile, hook);
                    if (!shouldRemove) keptInner.Add(entry.DeepClone());
                }
                if (keptInner.Count == 0) continue;
                var copy = (JsonObject)g.DeepClone()!;
                copy["hooks"] = keptInner;
                kept.Add(copy);
            }
            if (kept.Count == 0) hooks.Remove(eventName);
            else hooks[eventName] = kept;
        }
        return WriteSettings(root);
    }

    /// All Alrolio hook config as (eventName, [matcherGroup]) pairs. Pure
    /// and side-effect free so it can be asserted against without touching
    /// the filesystem or the registry. Claude Code runs every entry under
    /// a matching event; the single binary branches on the runtime
    /// `hook_event_name` the harness sends on stdin.
    public static List<(string EventName, List<JsonObject> MatcherGroups)> HookSpecs(
        string hookCmd, bool governance)
    {
        var specs = new List<(string, List<JsonObject>)>
        {
            ("SessionStart",
                new List<JsonObject>
                {
                    MatcherGroup("startup", [CommandHook(hookCmd, 10)]),
                    MatcherGroup("resume", [CommandHook(hookCmd, 10)]),
                }),
        };

        if (governance)
        {
            specs.Add(
                ("PreToolUse",
                    new List<JsonObject>
                    {
                        MatcherGroup(DefaultGovernanceMatcher, [CommandHook(hookCmd, 5)]),
                    })
            );
        }

        foreach (var evt in new[] { "PostToolUse", "PostToolUseFailure" })
            specs.Add(
                (evt,
                    new List<JsonObject>
                    {
                        MatcherGroup(".*", [CommandHook(hookCmd, 10, asyncFlag: true)]),
                    })
            );
        specs.Add(
            ("SubagentStart",
                new List<JsonObject>
                {
                    MatcherGroup(".*", [CommandHook(hookCmd, 10, asyncFlag: true)]),
                })
        );
        specs.Add(
            ("SubagentStop",
                new List<JsonObject>
                {
                    MatcherGroup(".*", [CommandHook(hookCmd, 10)]),
                })
        );
        specs.Add(
            ("TeammateIdle",
                new List<JsonObject> { Group([CommandHook(hookCmd, 10, asyncFlag: true)]) })
        );
        specs.Add(
            ("Stop", new List<JsonObject> { Group([CommandHook(hookCmd, 30)]) })
        );
        specs.Add(
            ("StopFailure",
                new List<JsonObject> { Group([CommandHook(hookCmd, 10, asyncFlag: true)]) })
        );
        specs.Add(
            ("SessionEnd",
                new List<JsonObject> { Group([CommandHook(hookCmd, 30)]) })
        );

        foreach (var evt in new[]
                 {
                     "UserPromptSubmit", "Notification", "TaskCreated", "TaskCompleted",
                     "PermissionRequest", "PermissionDenied", "InstructionsLoaded", "CwdChanged",
                     "ConfigChange", "PreCompact", "PostCompact", "FileChanged",
                     "WorktreeCreate", "WorktreeRemove", "Elicitation", "ElicitationResult",
                 })
            specs.Add((evt, new List<JsonObject> { Group([CommandHook(hookCmd, 5, asyncFlag: true)]) }));

        return specs;
    }

    /// Hook specs filtered and tuned by a HooksToolProfile read from
    /// ~/.alrolio/guard-effective.json. Only events the profile wants
    /// produce specs; a disabled profile produces none. The profile's
    /// matcher replaces DefaultGovernanceMatcher for PreToolUse, and
    /// per-event timeouts override the defaults. Events outside this
    /// function's fixed candidate set are omitted.
    public static List<(string EventName, List<JsonObject> MatcherGroups)> HookSpecsFromProfile(
        string hookCmd, bool governance, HooksToolProfile profile)
    {
        // An event missing from the profile's events map is passed true as the fallback, so only
        // events marked false are left out.
        bool Want(string e) => profile.Wants(e, true);
        var specs = new List<(string, List<JsonObject>)>();
        // A disabled profile yields an empty list. Install then only removes this profile's
        // existing entries and adds none.
        if (!profile.Enabled) return specs;
        // The profile's matcher replaces DefaultGovernanceMatcher, which is used when the profile
        // supplies none.
        var matcher = profile.Matcher(DefaultGovernanceMatcher);

        if (Want("SessionStart"))
        {
            var t = profile.TimeoutFor("SessionStart", 10);
            specs.Add(
                ("SessionStart",
                    new List<JsonObject>
                    {
                        MatcherGroup("startup", [CommandHook(hookCmd, t)]),
                        MatcherGroup("resume", [CommandHook(hookCmd, t)]),
                    })
            );
        }

        // PreToolUse needs both the caller's governance flag and the profile's consent. Either one
        // alone leaves it out.
        if (governance && Want("PreToolUse"))
        {
            specs.Add(
                ("PreToolUse",
                    new List<JsonObject>
                    {
                        MatcherGroup(matcher,
                            [CommandHook(hookCmd, profile.TimeoutFor("PreToolUse", 5))]),
                    })
            );
        }

        if (Want("PostToolUse"))
        {
            specs.Add(
                ("PostToolUse",
                    new List<JsonObject>
                    {
                        MatcherGroup(".*",
                            [CommandHook(hookCmd, profile.TimeoutFor("PostToolUse", 10))]),
                    })
            );
        }

        if (Want("SubagentStop"))
        {
            specs.Add(
                ("SubagentStop",
                    new List<JsonObject>
                    {
                        MatcherGroup(".*",
                            [CommandHook(hookCmd, profile.TimeoutFor("SubagentStop", 10))]),
                    })
            );
        }

        if (Want("Stop"))
        {
            specs.Add(
                ("Stop",
                    new List<JsonObject>
                    {
                        Group([CommandHook(hookCmd, profile.TimeoutFor("Stop", 30))]),
                    })
            );
        }

        if (Want("SessionEnd"))
        {
            specs.Add(
                ("SessionEnd",
                    new List<JsonObject>
                    {
                        Group([CommandHook(hookCmd, profile.TimeoutFor("SessionEnd", 30))]),
                    })
            );
        }

        // UserPromptSubmit, Notification, PreCompact — only if the profile
        // explicitly enables them (the static installer already wires these
        // as catch-all group hooks; the profile gives per-event control).
        foreach (var evt in new[] { "UserPromptSubmit", "Notification", "PreCompact" })
        {
            if (Want(evt))
                specs.Add(
                    (evt,
                        new List<JsonObject>
                        {
                            Group([CommandHook(hookCmd, profile.TimeoutFor(evt, 5))]),
                        })
                );
        }

        return specs;
    }

    /// The effective hooks profile for `tool`, or null when missing /
    /// unreadable / malformed (caller uses the static installer instead).
    /// Reads ~/.alrolio/guard-effective.json.
    public static HooksToolProfile? LoadHooksProfile(string tool)
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".alrolio", "guard-effective.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            JsonElement hooksRoot;
            // Two layouts are accepted: a top-level "hooks" object, or "effective" → "hooks". The
            // top-level form wins when both are present.
            if (root.TryGetProperty("hooks", out var hr) && hr.ValueKind == JsonValueKind.Object)
                hooksRoot = hr;
            else if (root.TryGetProperty("effective", out var ef)
                     && ef.ValueKind == JsonValueKind.Object
                     && ef.TryGetProperty("hooks", out var eh)
                     && eh.ValueKind == JsonValueKind.Object)
                hooksRoot = eh;
            else return null;
            if (!hooksRoot.TryGetProperty(tool, out var el)
                || el.ValueKind != JsonValueKind.Object) return null;

            var enabled = true;
            if (el.TryGetProperty("enabled", out var en))
                enabled = en.ValueKind != JsonValueKind.False;

            Dictionary<string, bool>? events = null;
            if (el.TryGetProperty("events", out var ev)
                && ev.ValueKind == JsonValueKind.Object)
            {
                events = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (var p in ev.EnumerateObject())
                {
                    // Non-boolean event values are skipped, so those events fall back to the
                    // default in Wants.
                    if (p.Value.ValueKind == JsonValueKind.True) events[p.Name] = true;
                    else if (p.Value.ValueKind == JsonValueKind.False) events[p.Name] = false;
                }
            }

            List<string>? matchers = null;
            if (el.TryGetProperty("matchers", out var mt)
                && mt.ValueKind == JsonValueKind.Array)
            {
                matchers = new List<string>();
                foreach (var m in mt.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.String) matchers.Add(m.GetString() ?? "");
            }

            Dictionary<string, int>? timeouts = null;
            if (el.TryGetProperty("timeouts", out var tm)
                && tm.ValueKind == JsonValueKind.Object)
            {
                timeouts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var p in tm.EnumerateObject())
                {
                    // Timeouts may be numbers or numeric strings, for example 7 or "7". Values
                    // that don't fit in an Int32, or strings that don't parse, are dropped.
                    if (p.Value.ValueKind == JsonValueKind.Number
                        && p.Value.TryGetInt32(out var n)) timeouts[p.Name] = n;
                    else if (p.Value.ValueKind == JsonValueKind.String
                             && int.TryParse(p.Value.GetString(), out var n2)) timeouts[p.Name] = n2;
                }
                // An object with no usable timeouts is stored as null, the same as when "timeouts"
                // is absent.
                if (timeouts.Count == 0) timeouts = null;
            }

            return new HooksToolProfile
            {
                Enabled = enabled,
                Events = events,
                Matchers = matchers,
                Timeouts = timeouts,
            };
        }
        catch
        {
            return null;
        }
    }

    private static JsonObject MatcherGroup(string matcher, IEnumerable<JsonObject> hooks)
    {
        var array = new JsonArray();
        foreach (var h in hooks) array.Add(h);
        return new JsonObject { ["matcher"] = matcher, ["hooks"] = array };
    }

    private static JsonObject Group(IEnumerable<JsonObject> hooks)
    {
        var array = new JsonArray();
        foreach (var h in hooks) array.Add(h);
        return new JsonObject { ["hooks"] = array };
    }

    private static JsonObject CommandHook(string command, int timeout, bool asyncFlag = false)
    {
        var hook = new JsonObject
        {
            ["type"] = "command",
            ["command"] = command,
            ["timeout"] = timeout,
        };
        if (asyncFlag) hook["async"] = true;
        return hook;
    }

    /// True for any Alrolio hook command: one naming the target path, the
    /// legacy "claude-code hook" command, or the unified wax-hook.exe.
    public static bool IsAlrolioHookEntry(JsonObject entry, string target)
    {
        var cmd = CommandOf(entry);
        // Matches on any of three markers. An entry counts as Alrolio-owned if it names the
        // target path, contains "claude-code hook" (case-sensitive), or contains "wax-hook" in any
        // case.
        return cmd.Contains(target, StringComparison.OrdinalIgnoreCase)
            || cmd.Contains("claude-code hook", StringComparison.Ordinal)
            || cmd.Contains("wax-hook", StringComparison.OrdinalIgnoreCase);
    }

    /// True only when the hook entry belongs to a specific tool profile.
    /// Profile is parsed from the hook command "--profile <name>".
    /// Used when uninstalling or reinstalling a single tool so another
    /// tool's hooks are not disturbed.
    public static bool IsAlrolioHookEntryForProfile(JsonObject entry, string profile, string target)
    {
        if (!IsAlrolioHookEntry(entry, target)) return false;
        // An entry whose command has no --profile argument is treated as belonging to the
        // "claude-code" profile, so entries without the argument are still matched and removed
        // when that profile is reinstalled or uninstalled.
        return (ProfileFromCommand(CommandOf(entry)) ?? "claude-code")
            == profile;
    }

    /// The entry's command string; a missing or non-string command reads as "".
    public static string CommandOf(JsonObject entry) =>
        entry["command"] is JsonValue v && v.TryGetValue<string>(out var cmd) ? cmd : "";

    /// Extract the --profile value from a hook command string.
    public static string? ProfileFromCommand(string cmd)
    {
        // Splitting on single spaces means a quoted hook path that contains spaces is split into
        // several parts. Only the token right after "--profile" matters, and a trailing
        // "--profile" with nothing after it yields null.
        var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
            if (parts[i] == "--profile" && i + 1 < parts.Length)
                return parts[i + 1];
        return null;
    }

    private static JsonObject? ReadSettings()
    {
        if (!File.Exists(SettingsPath)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllBytes(SettingsPath)) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    /// Back up, then write atomically (temp file + move).
    private static bool WriteSettings(JsonObject root)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var backup = SettingsPath + ".bak";
            // The backup is made only once. Later writes never overwrite it, so it keeps the
            // settings as they were before the first write.
            if (File.Exists(SettingsPath) && !File.Exists(backup))
            {
                try
                { File.Copy(SettingsPath, backup); }
                catch { /* best effort */ }
            }
            var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            var temp = SettingsPath + ".tmp";
            // Writing to a sibling temp file and then moving it over the target means readers see
            // either the old file or the whole new one.
            File.WriteAllText(temp, json);
            File.Move(temp, SettingsPath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
