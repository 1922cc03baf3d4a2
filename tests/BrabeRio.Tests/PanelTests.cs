/*
 * Tests each tab's panel against the files it reads. User files are written under the test home
 * with env.Write, and machine-wide files with TestEnv.WriteMachine. Each test hosts a panel
 * headlessly and checks named controls and their text. Panels that load when shown are driven
 * through OnVisible, and OnHidden where the test stops them. The Guard and Catalog tests detach
 * and reattach the panel, rewrite its file, and wait for the change to show. The last test runs
 * the auto-install pass, including child installs that flood stdout or hang.
 */
using System.Text.Json.Nodes;
using Alrolio.NetworkMonitor.Shared;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BrabeRio.Services;

namespace BrabeRio.Tests;

/// <summary>One test for each tab's job and for the auto-install pass, driven through the panels.</summary>
public class PanelTests
{
    /// <summary>
    /// Reads the settings file under the test home. File.ReadAllText throws if it is missing, so
    /// callers use this only after something has written it.
    /// </summary>
    static string Settings(TestEnv env) => File.ReadAllText(env.PathIn(".claude", "settings.json"));

    [AvaloniaFact]
    public void MainWindow_EachTabShowsOnlyItsPanel()
    {
        using var env = new TestEnv();
        var window = new MainWindow();
        window.Show();
        var tabs = new[]
        {
            ("SetupTabBtn", "SetupPanelView"), ("NetworkMonitorTabBtn", "NetworkMonitorPanelView"),
            ("GuardTabBtn", "GuardPanelView"), ("CatalogTabBtn", "CatalogPanelView"),
            ("CapturesTabBtn", "CapturesPanelView"), ("ActivityTabBtn", "ActivityPanelView"),
            ("HooksTabBtn", "HooksPanelView"), ("TroubleshootTabBtn", "TroubleshootPanelView"),
        };
        // There are eight tabs, so every click is followed by 64 checks: only the clicked tab's
        // panel may be visible, and only its button may carry the selected class.
        foreach (var (tab, panel) in tabs)
        {
            Ui.Click(Ui.Find<Button>(window, tab));
            // Runs the queued UI work so the visibility and class changes from the click are
            // applied before they are read.
            Dispatcher.UIThread.RunJobs();
            foreach (var (otherTab, otherPanel) in tabs)
            {
                Assert.Equal(otherPanel == panel, Ui.Find<Control>(window, otherPanel).IsVisible);
                Assert.Equal(otherTab == tab, Ui.Find<Button>(window, otherTab).Classes.Contains("selected"));
            }
        }
        window.Close();
    }

    [AvaloniaFact]
    public void HooksTab_ListsInstalledClaudeHooks_AndRejectsAFileThatIsNotJson()
    {
        using var env = new TestEnv();
        env.PlaceBundledHook();
        Assert.True(HookInstaller.Install("claude-code"));
        var panel = new HooksPanel();
        var window = Ui.Host(panel);

        // OnVisible reads settings.json and lists each hooked event with its command. The
        // installed command quotes the hook path and names the profile.
        panel.OnVisible();
        var texts = Ui.Texts(panel);
        Assert.Contains("PreToolUse", texts);
        Assert.Contains("SessionEnd", texts);
        Assert.Contains("TeammateIdle", texts);
        Assert.Contains(texts, t => t.Contains("wax-hook.exe\" --profile claude-code"));
        Assert.DoesNotContain(texts, t => t.Contains("invalid"));

        // A truncated object stands in for a settings file that does not parse. Showing the tab
        // again must report it as rejected.
        env.Write("{ \"hooks\": ", ".claude", "settings.json");
        panel.OnVisible();
        Assert.Contains("file rejected", Ui.Texts(panel));
        panel.OnHidden();
        window.Close();
    }

    [AvaloniaFact]
    public async Task GuardTab_ShowsPolicyAndEffectiveOrigins()
    {
        using var env = new TestEnv();
        // The machine policy supplies the agent slug, version and etag shown in the meta fields.
        // It also supplies the two block domains and the max_turns key of config.
        TestEnv.WriteMachine("policy.json", """
            {"agent_slug":"ops-bot","policy_version":7,"etag":"e-42",
             "block_domains":["evil.example","worse.example"],"block_processes":["nc"],
             "allow_processes":["code"],"config":{"max_turns":5}}
            """);
        // Each key maps to the layer its value came from. The keys with a non-default origin are
        // b, c and d; key a has the default origin.
        env.Write("""{"origins":{"a":"default","b":"agent","c":"tenant","d":"agent"}}""",
            ".alrolio", "guard-effective.json");
        var panel = new GuardPanel();
        var window = Ui.Host(panel);

        Assert.Equal("ops-bot", Ui.Find<TextBlock>(panel, "MetaAgentSlug").Text);
        Assert.Equal("7", Ui.Find<TextBlock>(panel, "MetaPolicyVersion").Text);
        Assert.Equal("e-42", Ui.Find<TextBlock>(panel, "MetaEtag").Text);
        // Pills for agent, tenant and default; the override list names the three non-default keys.
        Assert.Equal(3, Ui.Find<StackPanel>(panel, "OriginPillsRow").Children.Count);
        // Keeping only one-character texts drops everything in the list except the key names.
        Assert.Equal(new[] { "b", "c", "d" }, Ui.Texts(Ui.Find<StackPanel>(panel, "OverriddenList"))
            .Where(t => t.Length == 1).ToArray());
        var domains = Ui.Texts(Ui.Find<StackPanel>(panel, "BlockDomainsRow"));
        // The row reads as a label, then the count of domains, then each domain in file order.
        Assert.Equal(new[] { "Blocked domains", "2", "evil.example", "worse.example" }, domains);
        Assert.Contains("max_turns", Ui.Texts(Ui.Find<StackPanel>(panel, "HooksConfigList")));

        // Taken out of the window and put back, the panel still follows the file.
        window.Content = null;
        window.Content = panel;
        // The rewrite carries only agent_slug. The wait succeeds only if the reattached panel
        // reloads on the file change by itself.
        TestEnv.WriteMachine("policy.json", """{"agent_slug":"new-bot"}""");
        await Ui.Until(() => Ui.Find<TextBlock>(panel, "MetaAgentSlug").Text == "new-bot");
        window.Close();
    }

    [AvaloniaFact]
    public async Task CatalogTab_ListsEntries_FiltersBySource_AndSearches()
    {
        using var env = new TestEnv();
        // There is one entry per source: system, tenant_only and tenant_override.
        TestEnv.WriteMachine("catalog.json", """
            {"entries":[
              {"tag":"llm","source":"system","service_name":"OpenAI","domain":"api.openai.com"},
              {"tag":"llm","source":"tenant_only","service_name":"Acme GPT","domain":"gpt.acme.example"},
              {"tag":"code","source":"tenant_override","service_name":"Anthropic","domain":"api.anthropic.com"}]}
            """);
        var panel = new CatalogPanel();
        var window = Ui.Host(panel);
        var rows = Ui.Find<StackPanel>(panel, "EntriesStack");
        Assert.Equal(3, rows.Children.Count);
        Assert.Equal("3", Ui.Find<TextBlock>(panel, "MetaEntries").Text);

        void Pick(string name)
        {
            var radio = Ui.Find<RadioButton>(panel, name);
            radio.IsChecked = true;
            Ui.Click(radio);
        }
        Pick("FilterSystem");
        // Rows hold other texts besides the names, so the filter keeps the three service names
        // only.
        Assert.Equal(new[] { "OpenAI" }, Ui.Texts(rows).Where(t => t is "OpenAI" or "Acme GPT" or "Anthropic"));
        Pick("FilterTenant");
        // Both tenant_only and tenant_override entries count under the tenant filter, giving two
        // rows.
        Assert.Equal(2, rows.Children.Count);
        Pick("FilterAll");
        var search = Ui.Find<TextBox>(panel, "SearchBox");
        // "ACME" matches "Acme GPT", so the search ignores case. The KeyUp raised next is the
        // input the search is driven by here.
        search.Text = "ACME";
        search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.E });
        Assert.Equal(new[] { "Acme GPT" }, Ui.Texts(rows).Where(t => t is "OpenAI" or "Acme GPT" or "Anthropic"));

        // Taken out of the window and put back, the panel still follows the file.
        window.Content = null;
        window.Content = panel;
        TestEnv.WriteMachine("catalog.json", """{"entries":[]}""");
        await Ui.Until(() => Ui.Find<TextBlock>(panel, "MetaEntries").Text == "0");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ActivityTab_ShowsLogLinesNewestFirst()
    {
        using var env = new TestEnv();
        // The log lines are out of time order: 10:00:00, then 10:00:09, then 10:00:05. The list
        // must sort them by ts, not by line position.
        env.Write("""
            {"daemon":"hook","ts":"2026-01-01T10:00:00Z","method":"POST","url":"https://x.example/first","status":200,"ms":12}
            {"daemon":"network-monitor","ts":"2026-01-01T10:00:09Z","method":"GET","url":"https://x.example/last","status":503}
            {"daemon":"hook","ts":"2026-01-01T10:00:05Z","method":"GET","url":"https://x.example/middle","error":"timeout"}
            """, ".local", "share", "Alrolio", "logs", "hook.activity.jsonl");
        var panel = new ActivityPanel();
        var window = Ui.Host(panel);

        // Shown again before the first scan's rows reach the list: the lines are listed once.
        panel.OnVisible();
        // The pause lets the first scan get under way, so the second OnVisible lands while it is
        // still running.
        Thread.Sleep(300);
        panel.OnVisible();
        var list = Ui.Find<ItemsControl>(panel, "EventsList");
        await Ui.Until(() => list.ItemCount == 3);
        // Waiting a further 500 ms and draining the queue gives any second batch time to arrive.
        // The count must still be 3.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(3, list.ItemCount);
        var rows = list.Items.Cast<ActivityPanel.EventRow>().ToList();
        // The method is padded to four characters, giving "GET  /last" but "POST /first". Only the
        // URL path is kept, and an error is appended after a dash.
        Assert.Equal(new[] { "GET  /last", "GET  /middle — timeout", "POST /first" }, rows.Select(r => r.LineText));
        // A status with ms reads "200 12ms". An error with no status reads ERR.
        Assert.Equal(new[] { "503", "ERR", "200 12ms" }, rows.Select(r => r.StatusText));
        panel.OnHidden();
        window.Close();
    }

    [AvaloniaFact]
    public async Task NetworkTab_MirrorsUserPolicy_AndKeepsTheCopyWhenTheSourceBreaks()
    {
        using var env = new TestEnv();
        env.Write("""{"v":1}""", ".alrolio", "policy.json");
        var panel = new NetworkMonitorPanel();
        var window = Ui.Host(panel);

        panel.OnVisible();
        // Showing the tab copies the user policy to the machine path at once, byte for byte.
        Assert.Equal("""{"v":1}""", File.ReadAllText(PolicyPaths.MachinePolicyPath));
        var status = Ui.Find<TextBlock>(panel, "BridgeStatusText");
        Assert.Equal("Mirroring to ProgramData", status.Text);

        // When the source no longer parses, the status turns to an error and the machine copy
        // keeps the last good content.
        env.Write("not json", ".alrolio", "policy.json");
        await Ui.Until(() => status.Text?.StartsWith("Error: mirror:") == true);
        Assert.Equal("""{"v":1}""", File.ReadAllText(PolicyPaths.MachinePolicyPath));

        env.Write("""{"v":2}""", ".alrolio", "policy.json");
        // Once the source is valid again the mirror resumes on its own, with no further OnVisible
        // call.
        await Ui.Until(() => File.ReadAllText(PolicyPaths.MachinePolicyPath) == """{"v":2}""");
        window.Close();
    }

    [AvaloniaFact]
    public async Task TroubleshootTab_ShowsChecksAndMaskedProfiles_AndNuclearResetRemovesOnlyClaudeHooks()
    {
        using var env = new TestEnv();
        env.PlaceBundledHook();
        // Port 1 on loopback is used as the API URL, so the auth check below ends in "Could not
        // reach".
        env.Write("[claude-code]\napi_key = wax_sk_abcdef123456\napi_url = http://127.0.0.1:1\nagent_slug = bot\n",
            ".alrolio", "config");
        Assert.True(HookInstaller.Install("claude-code"));
        Assert.True(HookInstaller.Install("claude-cowork"));
        // A hook of the user's own, beside ours.
        var settings = JsonNode.Parse(Settings(env))!.AsObject();
        settings["hooks"]!["PreToolUse"]!.AsArray().Add(JsonNode.Parse(
            """{"matcher":"Bash","hooks":[{"type":"command","command":"/usr/local/bin/my-linter"}]}"""));
        // Adds a hook that does not run wax-hook, which the reset must keep.
        File.WriteAllText(env.PathIn(".claude", "settings.json"), settings.ToJsonString());

        var panel = new TroubleshootPanel();
        var window = Ui.Host(panel);
        panel.OnVisible();
        var profiles = Ui.Find<StackPanel>(panel, "ProfilesStack");
        await Ui.Until(() => profiles.Children.Count > 0);
        var checks = Ui.Texts(Ui.Find<StackPanel>(panel, "HealthCheckStack"));
        // Each check's text is its name, a newline, and then its detail.
        Assert.Contains(checks, t => t.StartsWith("bundled_wax_hook\n"));
        Assert.Contains(checks, t => t.StartsWith("auth:claude-code\nCould not reach"));
        var profileText = Ui.Texts(profiles).Single();
        // The key is masked after its prefix, and no part of the secret may appear, either in the
        // profile list or in the config preview.
        Assert.Contains("wax_sk_••••", profileText);
        Assert.DoesNotContain("abcdef", profileText);
        Assert.DoesNotContain("abcdef", Ui.Find<TextBlock>(panel, "ConfigPreview").Text);

        Ui.Click(Ui.ButtonIn(panel, "Remove all Alrolio integration"));
        await Ui.Until(() => window.OwnedWindows.Count == 1);
        Ui.Click(Ui.ButtonIn(window.OwnedWindows[0], "Remove"));
        // The reset runs only after the owned confirmation window's Remove is clicked. It then
        // strips every wax-hook command from settings, for both installed profiles.
        await Ui.Until(() => !Settings(env).Contains("wax-hook"));
        Assert.Contains("/usr/local/bin/my-linter", Settings(env));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Setup_OpensSignedInFromConnectConfig_AndSignOutBlanksTheKey()
    {
        using var env = new TestEnv();
        env.Write("[connect]\napi_key = wax_sk_connect1\napi_url = http://127.0.0.1:1\n", ".alrolio", "config");
        var panel = new SetupPanel();
        var window = Ui.Host(panel);

        // The [connect] table alone is enough for the panel to open signed in, without any sign-in
        // step.
        Assert.True(Ui.Find<Control>(panel, "SignedInContent").IsVisible);
        Assert.False(Ui.Find<Control>(panel, "SignInCard").IsVisible);
        // The tool cards are built once the (failing) agent listing returns.
        await Ui.Until(() => Ui.Find<StackPanel>(panel, "ToolCardsStack").Children.Count == 5);

        Ui.Click(Ui.Find<Button>(panel, "SignOutButton"));
        Assert.True(Ui.Find<Control>(panel, "SignInCard").IsVisible);
        // Signing out leaves the connect table without an API key, while its api_url line stays in
        // the file.
        Assert.DoesNotContain("connect", InstallStatusReader.ProfilesWithApiKeyFromConfig());
        Assert.Contains("api_url = http://127.0.0.1:1", File.ReadAllText(env.PathIn(".alrolio", "config")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AutoInstall_WiresClaudeCodeOnlyWhenTheClaudeTableHasAnUploadKey()
    {
        using var env = new TestEnv();
        env.PlaceBundledHook();
        // The claude table has agent_slug but an empty api_key. The pass must write no settings at
        // all.
        env.Write("[claude]\napi_key =\nagent_slug = bot\n", ".alrolio", "config");
        AutoInstaller.RunOnce();
        Assert.False(File.Exists(env.PathIn(".claude", "settings.json")));

        env.Write("[claude]\napi_key = wax_pk_upload\nagent_slug = bot\n", ".alrolio", "config");
        AutoInstaller.RunOnce();
        // With an upload key, the claude table wires the claude-code profile and no other.
        Assert.Equal(new HashSet<string> { "claude-code" },
            InstallStatusReader.ConfiguredProfilesFromSettings(HookInstaller.BundledHookPath()));
        Assert.Contains("PreToolUse", Settings(env));

        // Cursor's install writes more than a pipe holds; Copilot's hangs and is killed at 8 s.
        var pidFile = env.PathIn("copilot.pid");
        // $$ in the script is the shell's own pid. Because exec keeps that pid for sleep, the pid
        // file names the process that must be killed.
        TestEnv.WriteScript(TestEnv.BundledHook, $$"""
            case "$1" in
              --install-cursor) head -c 300000 /dev/zero; exit 0 ;;
              --install-copilot) echo $$ > "{{pidFile}}"; exec sleep 60 ;;
            esac
            """);
        env.Write("[cursor]\napi_key = wax_pk_c\nagent_slug = bot\n[copilot]\napi_key = wax_pk_p\nagent_slug = bot\n",
            ".alrolio", "config");
        var log = new StringWriter();
        var stderr = Console.Error;
        // RunOnce reports each wiring on standard error, so the stream is captured. The finally
        // block restores it even when RunOnce throws.
        Console.SetError(log);
        try { AutoInstaller.RunOnce(); }
        finally { Console.SetError(stderr); }
        Assert.Contains("wired cursor → agent bot ok=True", log.ToString());
        Assert.Contains("wired copilot → agent bot ok=False", log.ToString());
        var pid = File.ReadAllText(pidFile).Trim();
        // Waits until the process is gone from /proc, showing the hung install was really killed
        // and not just abandoned.
        await Ui.Until(() => !Directory.Exists("/proc/" + pid));
    }
}
