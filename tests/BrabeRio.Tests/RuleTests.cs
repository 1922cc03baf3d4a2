/*
 * Tests the rules the panel jobs rest on. These cover INI table merging and profile storage,
 * finding and checking hook executables, resolving device identity and enrollment, and comparing
 * control-plane URLs. They also cover pruning leftover Codex hooks, the capture policy round trip,
 * repeated hook installs and the enrolled-machine guard. Tests that touch files run inside a
 * TestEnv; the INI merge and URL comparison tests work on strings only.
 */
using System.Text.Json.Nodes;
using Alrolio.NetworkMonitor.Shared;
using BrabeRio.Services;

namespace BrabeRio.Tests;

/// <summary>The rules the jobs rest on: config merging, hook command liveness, identity and
/// control-plane matching, the Codex leftover prune and the capture policy round trip.</summary>
public class RuleTests
{
    /// <summary>
    /// Normalises CRLF, drops trailing newlines, and splits on LF, so comparisons hold for either
    /// line ending. Example: "a\r\nb\n\n" gives ["a", "b"].
    /// </summary>
    static string[] Lines(string text) => text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');

    [Fact]
    public void IniMerge_ReplacesAndAppendsInItsTable_AndLeavesTheRestAlone()
    {
        var existing = "# mine\n[claude-code]\napi_key = old\ncustom = keep\n\n[cursor]\napi_key = c1\n";
        // The merge must replace api_key, keep the unknown custom key, and add api_url and
        // agent_slug, all inside the claude-code table.
        var merged = IniMerge.MergeTool(existing, "claude-code", "new", "https://u.example", "bot");
        var lines = Lines(merged);
        var cursorAt = Array.IndexOf(lines, "[cursor]");
        // The lines before [cursor] are the comment and the claude-code table, so every added key
        // must land above that header.
        var claude = lines[..cursorAt];
        Assert.Equal("# mine", lines[0]);
        Assert.Contains("api_key = new", claude);
        Assert.Contains("custom = keep", claude);
        Assert.Contains("api_url = https://u.example", claude);
        Assert.Contains("agent_slug = bot", claude);
        Assert.DoesNotContain("api_key = old", lines);
        // The cursor table stays last and unchanged.
        Assert.Equal(new[] { "[cursor]", "api_key = c1" }, lines[cursorAt..]);

        // A table that is not there yet is appended whole, after everything else.
        var added = Lines(IniMerge.MergeTool(existing, "copilot", "k", "https://u.example", ""));
        Assert.Equal(Lines(existing), added[..Lines(existing).Length]);
        Assert.Contains("[copilot]", added[Lines(existing).Length..]);
    }

    [Fact]
    public void ConfigWriter_MergesReadsAndRemovesProfilesInFileOrder()
    {
        using var env = new TestEnv();
        Assert.Equal("", ConfigWriter.ReadRaw());
        Assert.Empty(ConfigWriter.ReadAll());

        ConfigWriter.Merge("cursor", "wax_pk_c", "https://a.example", "c-bot");
        ConfigWriter.Merge("claude-code", "wax_pk_1", "https://a.example", "bot");
        // Re-merging cursor replaces its key in place. Cursor stays first because order follows
        // first insertion, not last update.
        ConfigWriter.Merge("cursor", "wax_pk_c2", "https://a.example", "c-bot");
        Assert.Equal(new[]
        {
            new ProfileInfo("cursor", "wax_pk_c2", "https://a.example", "c-bot"),
            new ProfileInfo("claude-code", "wax_pk_1", "https://a.example", "bot"),
        }, ConfigWriter.ReadAll());

        ConfigWriter.Remove("cursor");
        Assert.Equal(new[] { "claude-code" }, ConfigWriter.ReadAll().Select(p => p.Name));
        // Remove deletes the whole table, key text included, from the raw file.
        Assert.DoesNotContain("wax_pk_c2", ConfigWriter.ReadRaw());
        // The panels read the same file with their own parser and must agree.
        Assert.Equal(new HashSet<string> { "claude-code" }, InstallStatusReader.ProfilesWithApiKeyFromConfig());
    }

    [Fact]
    public void HookCommand_FindsQuotedAndBareExecutables_AndOnlyCountsLiveWaxHooks()
    {
        using var env = new TestEnv();
        // The folder name has a space, so a bare split would cut the path. ExecutableOf must
        // honour the quotes.
        var live = TestEnv.WriteScript(env.PathIn("my tools", "wax-hook.exe"), "exit 0\n");
        var dead = env.PathIn("gone", "wax-hook.exe");

        Assert.Equal(live, HookCommand.ExecutableOf($"\"{live}\" --profile claude-code"));
        // An unquoted command is read up to its first space.
        Assert.Equal("/usr/bin/wax-hook", HookCommand.ExecutableOf("/usr/bin/wax-hook --cursor"));
        Assert.True(HookCommand.IsLive(live, null));
        Assert.False(HookCommand.IsLive(dead, null));
        Assert.True(HookCommand.AnyLiveIn($"\"{live}\" --profile x", null));
        Assert.False(HookCommand.AnyLiveIn($"\"{dead}\" --profile x", null));

        var json = env.Write(new JsonObject
        {
            ["hooks"] = new JsonObject
            {
                ["stop"] = new JsonArray(new JsonObject { ["command"] = $"\"{dead}\" --hook" }),
            },
        }.ToJsonString(), ".cursor", "hooks.json");
        // A hooks JSON file whose only command points at a missing executable holds no live hook.
        Assert.False(HookCommand.AnyLiveInFile(json, null));
        var script = env.Write($"# plugin\nrun \"{live}\" --hook\n", "plugin.ps1");
        // A plain-text script is searched too, and a quoted live path counts.
        Assert.True(HookCommand.AnyLiveInFile(script, null));
        Assert.False(HookCommand.AnyLiveInFile(env.PathIn("missing.json"), null));
    }

    [Fact]
    public void DeviceIdentity_ResolvesTheExactTable_MachineConfigFirst_AndReadsEnrollment()
    {
        using var env = new TestEnv();
        Assert.Null(DeviceIdentity.Resolve("claude"));
        // Only the exact-case [claude] table is used; [Claude] is ignored.
        env.Write("[Claude]\napi_key = wrong\n[claude]\napi_key = user-key\nagent_slug = user-bot\n", ".alrolio", "config");
        var user = DeviceIdentity.Resolve("claude");
        Assert.Equal(("user-key", "user-bot"), (user!.UploadKey, user.AgentSlug));

        // Once a machine config names the same table, it wins over the user file.
        TestEnv.WriteMachine("config", "[claude]\napi_key = machine-key\nagent_slug = machine-bot\n");
        var machine = DeviceIdentity.Resolve("claude");
        Assert.Equal(("machine-key", "machine-bot"), (machine!.UploadKey, machine.AgentSlug));

        Assert.Null(DeviceIdentity.ReadEnrolled());
        TestEnv.WriteMachine("enrollment.json", """{"device_id":"d1","api_url":"https://t.example","tenant":"acme"}""");
        Assert.Equal(("d1", "https://t.example", "acme"), DeviceIdentity.ReadEnrolled());
        // An enrollment with an empty api_url counts as not enrolled.
        TestEnv.WriteMachine("enrollment.json", """{"device_id":"d1","api_url":"","tenant":"acme"}""");
        Assert.Null(DeviceIdentity.ReadEnrolled());
    }

    [Fact]
    public void SameControlplane_ComparesSchemeHostAndPortOnly()
    {
        // The host is compared without case and the path is ignored.
        Assert.True(AlrolioConfig.SameControlplane("https://API.t.example/", "https://api.t.example/api/v1"));
        // An explicit :443 equals the https default port.
        Assert.True(AlrolioConfig.SameControlplane("https://t.example", "https://t.example:443"));
        Assert.False(AlrolioConfig.SameControlplane("https://t.example", "http://t.example"));
        Assert.False(AlrolioConfig.SameControlplane("https://t.example", "https://t.example:8443"));
        Assert.False(AlrolioConfig.SameControlplane("https://t.example", "https://evil.example"));
        // Unparseable input never matches, even against the identical string.
        Assert.False(AlrolioConfig.SameControlplane("not a url", "not a url"));
    }

    [Fact]
    public void CodexLeftoverHooks_PrunesWaxHookEntriesOnlyWhileTheManagedConfigEnforces()
    {
        using var env = new TestEnv();
        var path = CodexLeftoverHooks.UserHooksPath(env.Home);
        Assert.Equal(env.PathIn(".codex", "hooks.json"), path);
        var original = """
            {"hooks":{
              "PreToolUse":[{"matcher":"*","hooks":[
                {"type":"command","command":"\"C:\\Alrolio\\wax-hook.exe\" --codex"},
                {"type":"command","command":"my-check"}]}],
              "Stop":[{"hooks":[{"type":"command","command":"wax-hook.exe --codex"}]}]},
             "other":1}
            """;
        env.Write(original, ".codex", "hooks.json");
        var log = new List<string>();

        // With enforcing false the file is left byte for byte as it was, and nothing is logged.
        CodexLeftoverHooks.Prune(path, enforcing: false, log.Add);
        Assert.Equal(original, File.ReadAllText(path));
        Assert.Empty(log);

        CodexLeftoverHooks.Prune(path, enforcing: true, log.Add);
        var pruned = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.DoesNotContain("wax-hook", pruned.ToJsonString());
        // Both the quoted and the bare wax-hook commands go. The user's my-check stays as the
        // first hook of its group.
        Assert.Equal("my-check", (string?)pruned["hooks"]!["PreToolUse"]![0]!["hooks"]![0]!["command"]);
        // Stop held only a wax-hook entry, so the event is removed entirely. Unrelated top-level
        // keys are kept.
        Assert.Null(pruned["hooks"]!["Stop"]);
        Assert.Equal(1, (int?)pruned["other"]);
        // One log line is written for the whole prune, not one per removed entry.
        Assert.Single(log);
    }

    [Fact]
    public void CapturePolicy_WrittenBlockIsReadBackThroughTheResolver_OtherTablesKept()
    {
        using var env = new TestEnv();
        TestEnv.WriteMachine("config", "[claude]\napi_key = k\n");
        // With no capture block in the machine config, capture reads as disabled.
        Assert.False(CapturePolicyWriter.Read().Enabled);

        Assert.True(CapturePolicyWriter.TrySet(true, new[] { "api.a.example", "api.b.example" }, new[] { "code" }));
        // The written block is read back through AlrolioConfig's resolver, not the writer, so both
        // sides must agree on the format.
        var on = AlrolioConfig.ResolveCapturePolicy();
        Assert.True(on.Enabled);
        Assert.Equal(new[] { "api.a.example", "api.b.example" }, on.InterceptHosts);
        Assert.Equal(new[] { "code" }, on.InterceptProcesses);

        Assert.True(CapturePolicyWriter.TrySet(false));
        var off = CapturePolicyWriter.Read();
        Assert.False(off.Enabled);
        // Turning capture off restores the default hosts and clears the processes. The existing
        // claude table survives the rewrite.
        Assert.Equal(CapturePolicyWriter.DefaultHosts, off.Hosts);
        Assert.Empty(off.Processes);
        Assert.Equal("k", DeviceIdentity.Resolve("claude")!.UploadKey);
    }

    [Fact]
    public void HookInstaller_ReinstallReplacesItsOwnEntries_AndUninstallTakesOnlyThatProfile()
    {
        using var env = new TestEnv();
        env.PlaceBundledHook();
        Assert.True(HookInstaller.Install("claude-code"));
        var once = File.ReadAllText(env.PathIn(".claude", "settings.json"));
        Assert.True(HookInstaller.Install("claude-cowork"));
        Assert.True(HookInstaller.Install("claude-code"));
        // Split yields one more piece than there are occurrences. Equal lengths mean reinstalling
        // replaced the claude-code entries instead of adding copies.
        Assert.Equal(once.Split("--profile claude-code").Length,
            File.ReadAllText(env.PathIn(".claude", "settings.json")).Split("--profile claude-code").Length);

        Assert.True(HookInstaller.Uninstall("claude-code"));
        Assert.Equal(new HashSet<string> { "claude-cowork" },
            InstallStatusReader.ConfiguredProfilesFromSettings(HookInstaller.BundledHookPath()));

        // A user hook whose command is not a string is kept and read past.
        var settings = JsonNode.Parse(File.ReadAllText(env.PathIn(".claude", "settings.json")))!.AsObject();
        // A command that is a number and not a string stands in for a user entry the installer
        // cannot read as a command.
        settings["hooks"]!["Stop"] = JsonNode.Parse("""[{"hooks":[{"type":"command","command":7}]}]""");
        File.WriteAllText(env.PathIn(".claude", "settings.json"), settings.ToJsonString());
        Assert.True(HookInstaller.Install("claude-code"));
        Assert.Equal(new HashSet<string> { "claude-code", "claude-cowork" }, InstallStatusReader.Detect().ConfiguredProfiles);
        // The number survives the rewrite. The space after the colon reflects the indented output
        // the installer writes.
        Assert.Contains("\"command\": 7", File.ReadAllText(env.PathIn(".claude", "settings.json")));

        // A settings file that does not parse is left alone.
        var broken = env.Write("{ \"model\": \"x\", ", ".claude", "settings.json");
        // Install reports failure and leaves the unparseable file exactly as it was.
        Assert.False(HookInstaller.Install("claude-code"));
        Assert.Equal("{ \"model\": \"x\", ", File.ReadAllText(broken));
    }

    [Fact]
    public void MachineConfigWriter_RefusesAnotherControlplaneOnAnEnrolledMachine()
    {
        using var env = new TestEnv();
        TestEnv.WriteMachine("enrollment.json", """{"device_id":"d1","api_url":"https://t.example","tenant":"acme"}""");
        // The machine is enrolled with t.example, so a merge for another host is refused before
        // the machine config is created.
        Assert.False(MachineConfigWriter.TryMerge("cursor", "wax_pk_x", "https://elsewhere.example", "bot"));
        Assert.False(File.Exists(AlrolioConfig.MachineConfigPath));

        // Host case and path are ignored, as with SameControlplane, so this URL matches the
        // enrolled one and the merge goes through.
        Assert.True(MachineConfigWriter.TryMerge("cursor", "wax_pk_x", "https://T.example/api", "bot"));
        Assert.Equal(("wax_pk_x", "bot"), (DeviceIdentity.Resolve("cursor")!.UploadKey, DeviceIdentity.Resolve("cursor")!.AgentSlug));
    }
}
