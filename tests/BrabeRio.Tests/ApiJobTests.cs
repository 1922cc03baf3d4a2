/*
 * Drives the jobs that call the tenant API or the wax CLI end to end, through the Setup, Captures,
 * Catalog and Troubleshoot panels and the health check. Each test builds a TestEnv and a FakeApi
 * that answers from a handler the test supplies. It writes a config pointing at that server, hosts
 * a panel headlessly, and polls with Ui.Until for the text, control or file the job should leave
 * behind. It then reads api.Requests to check the path, key and body each call carried. The Setup
 * tests share the Api router; the others pass their own handler or wrap it.
 */
using System.Net;
using Alrolio.NetworkMonitor.Shared;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BrabeRio.Services;

namespace BrabeRio.Tests;

/// <summary>The jobs that talk to the tenant API or the wax CLI, each against replies served by the
/// test itself on 127.0.0.1 or a wax script of its own on PATH.</summary>
public class ApiJobTests
{
    /// <summary>
    /// A list with exactly one agent, slug ops-bot. The Setup card preselects its name, and Api's
    /// mint route is keyed to that slug.
    /// </summary>
    const string AgentsJson = """{"agents":[{"slug":"ops-bot","name":"Ops Bot","agent_type":"claude_code"}]}""";

    /// <summary>
    /// Writes the [connect] table with the account key and the fake server's URL, which is the
    /// signed-in state the jobs read. Without it the capture refresh stops before sending any
    /// request, as the Captures test shows.
    /// </summary>
    static void Connect(TestEnv env, string url) =>
        env.Write($"[connect]\napi_key = wax_sk_account\napi_url = {url}\n", ".alrolio", "config");

    /// <summary>The Claude Code card of the Setup panel, once the agent list has come back.</summary>
    static async Task<Control> ClaudeCard(SetupPanel panel)
    {
        var stack = Ui.Find<StackPanel>(panel, "ToolCardsStack");
        // The cards only appear after the agent listing returns, five in all. Waiting for the full
        // count keeps Children[0] from being read off an empty or half-built stack.
        await Ui.Until(() => stack.Children.Count == 5);
        return stack.Children[0];
    }

    /// <summary>
    /// Routes on the request path only. The agent list always answers 200. The mint route answers
    /// 201 with mintReply, or 500 when mintReply is empty. The "me" route answers 200 only when
    /// X-Wax-Key holds the minted key; any other key gets 401. Every other path gets 404.
    /// </summary>
    static (int, string) Api(HttpListenerRequest r, string mintReply = """{"api_key":"wax_pk_minted"}""")
    {
        // AbsolutePath drops the query string, so a query never changes the route taken.
        var path = r.Url!.AbsolutePath;
        if (path == "/api/v1/connect/agents/") return (200, AgentsJson);
        if (path == "/api/v1/connect/agents/ops-bot/create-hook-key/")
            return mintReply == "" ? (500, """{"detail":"boom"}""") : (201, mintReply);
        if (path == "/api/v1/connect/agents/me/")
            return r.Headers["X-Wax-Key"] == "wax_pk_minted" ? (200, """{"name":"Ops Bot","slug":"ops-bot"}""") : (401, "{}");
        return (404, "{}");
    }

    [AvaloniaFact]
    public async Task SetupInstall_PicksTheAgent_MintsAKey_WritesProfileAndHooks()
    {
        using var env = new TestEnv();
        // The bundled hook is placed before install. ConfiguredProfilesFromSettings below finds
        // profiles by the hook commands that run that path.
        env.PlaceBundledHook();
        using var api = new FakeApi(r => Api(r));
        Connect(env, api.Url);
        var panel = new SetupPanel();
        var window = Ui.Host(panel);

        var card = await ClaudeCard(panel);
        // The label counts the agents from AgentsJson, and the combo box arrives with the only
        // agent already selected, so Install needs no pick first.
        Assert.Equal("Signed in — 1 agent(s) available", Ui.Find<TextBlock>(panel, "SignedInLabel").Text);
        Assert.Equal("Ops Bot", ((card.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem as ComboBoxItem)!.Content));
        Ui.Click(Ui.ButtonIn(card, "Install"));
        await Ui.Until(() => Ui.Texts(panel).Any(t => t.StartsWith("✓ Connected.")));

        // The mint call must carry the account key, not a minted one. Its body names the tool
        // profile and a device label built from the machine name.
        var mint = api.Requests.Single(q => q.Path.EndsWith("/create-hook-key/"));
        Assert.Equal("wax_sk_account", mint.Key);
        Assert.Contains("\"tool_profile\":\"claude-code\"", mint.Body);
        Assert.Contains($"{Environment.MachineName} (Claude Code)", mint.Body);
        // The minted key is then stored under the claude-code profile, together with the server
        // URL and the picked agent's slug.
        Assert.Contains(new ProfileInfo("claude-code", "wax_pk_minted", api.Url, "ops-bot"), ConfigWriter.ReadAll());
        Assert.Contains("claude-code", InstallStatusReader.ConfiguredProfilesFromSettings(HookInstaller.BundledHookPath()));
        // The rebuilt card reads Connected and offers Remove.
        card = Ui.Find<StackPanel>(panel, "ToolCardsStack").Children[0];
        Assert.Contains("✓ Connected", Ui.Texts(card));
        // The returned button is not used. The call only checks that the rebuilt card has a Remove
        // button.
        Ui.ButtonIn(card, "Remove");
        window.Close();
    }

    [AvaloniaFact]
    public async Task SetupRemove_ConfirmedInTheOwnedDialog_TakesHooksAndProfile_AndClearsTheMessage()
    {
        using var env = new TestEnv();
        env.PlaceBundledHook();
        using var api = new FakeApi(r => Api(r));
        Connect(env, api.Url);
        // Seeds the state an earlier install would have left behind: the claude-code profile
        // holding the minted key, and its hooks in settings.
        ConfigWriter.Merge("claude-code", "wax_pk_minted", api.Url, "ops-bot");
        Assert.True(HookInstaller.Install("claude-code"));
        var panel = new SetupPanel();
        var window = Ui.Host(panel);

        Ui.Click(Ui.ButtonIn(await ClaudeCard(panel), "Remove"));
        // Remove on the card first opens a confirmation window owned by the main window. Nothing
        // is removed until that window's own Remove is clicked.
        await Ui.Until(() => window.OwnedWindows.Count == 1);
        Ui.Click(Ui.ButtonIn(window.OwnedWindows[0], "Remove"));
        await Ui.Until(() => ConfigWriter.ReadAll().All(p => p.Name != "claude-code"));
        // Runs the UI work still queued after the profile disappears, so the card has been rebuilt
        // before it is read below.
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(InstallStatusReader.ConfiguredProfilesFromSettings(HookInstaller.BundledHookPath()));
        var card = Ui.Find<StackPanel>(panel, "ToolCardsStack").Children[0];
        Assert.Contains("Install", card.GetLogicalDescendants().OfType<Button>().Select(b => b.Content as string));
        // The transient "Removing…" text must not survive the rebuild.
        Assert.DoesNotContain("Removing…", Ui.Texts(card));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SetupInstall_StopsWithAMessage_WhenNoAgentIsPickedOrTheMintFails()
    {
        using var env = new TestEnv();
        env.PlaceBundledHook();
        var agents = """{"agents":[]}""";
        // The lambda reads the local agents on every request, so reassigning it later changes the
        // next listing without a new server. Every other path goes through Api with an empty mint
        // reply, so the mint route answers 500.
        using var api = new FakeApi(r => r.Url!.AbsolutePath == "/api/v1/connect/agents/" ? (200, agents) : Api(r, mintReply: ""));
        Connect(env, api.Url);

        var panel = new SetupPanel();
        var window = Ui.Host(panel);
        var card = await ClaudeCard(panel);
        Ui.Click(Ui.ButtonIn(card, "Install"));
        // With an empty agent list nothing can be selected, so Install stops at the prompt.
        await Ui.Until(() => Ui.Texts(card).Contains("Pick an agent."));
        window.Close();

        agents = AgentsJson;
        // A fresh panel lists the agents again and now gets the one agent. Install then reaches
        // the mint call, which fails.
        panel = new SetupPanel();
        window = Ui.Host(panel);
        card = await ClaudeCard(panel);
        Ui.Click(Ui.ButtonIn(card, "Install"));
        await Ui.Until(() => Ui.Texts(card).Contains("Failed to mint hook key. Check Troubleshoot."));
        // A failed mint leaves nothing behind: no claude-code profile and no settings.json.
        Assert.DoesNotContain(ConfigWriter.ReadAll(), p => p.Name == "claude-code");
        Assert.False(File.Exists(env.PathIn(".claude", "settings.json")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task HealthCheck_ReportsARejectedKey_WhenAgentsMeAnswers401()
    {
        using var env = new TestEnv();
        using var api = new FakeApi(r => Api(r));
        // Only a claude-code table is written, with no [connect] table. Its key is not the minted
        // one, so the "me" route answers 401.
        env.Write($"[claude-code]\napi_key = wax_pk_revoked\napi_url = {api.Url}\n", ".alrolio", "config");
        var auth = (await HealthCheck.RunChecks("claude-code")).Single(c => c.Name == "auth:claude-code");
        Assert.False(auth.Ok);
        Assert.Equal("API key rejected (HTTP 401)", auth.Detail);
        // Exactly one request reached the server, and it carried the profile's own key.
        Assert.Equal("wax_pk_revoked", api.Requests.Single().Key);
    }

    [AvaloniaFact]
    public async Task CapturesRefresh_ListsThisDevicesCaptures_OrSaysWhenNoKeyIsConfigured()
    {
        using var env = new TestEnv();
        // The same reply is served for any path. The path the job used is checked afterwards
        // through api.Requests.
        using var api = new FakeApi(_ => (200, """
            {"count":1,"captures":[{"id":7,"occurred_at":"2026-03-01T12:00:00Z","device_id":"d","hostname":"box",
              "process_name":"code","provider":"openai","host":"api.openai.com","path":"/v1/chat","method":"POST",
              "model":"gpt-x","capture_tier":"redacted","dlp_findings":[{"type":"email","count":2},{"type":"key","count":1}],
              "prompt_tokens":1200,"completion_tokens":350},
              {"id":8,"occurred_at":"2026-03-01T11:00:00Z","device_id":"d","capture_tier":null}]}
            """));
        var panel = new CapturesPanel();
        var window = Ui.Host(panel);
        var status = Ui.Find<TextBlock>(panel, "StatusText");

        Ui.Click(Ui.Find<Button>(panel, "RefreshButton"));
        // Before Connect there is no URL or key, so the refresh reports this and sends nothing.
        await Ui.Until(() => status.Text == "No api_url/api_key configured. Sign in on the Setup tab.");
        Assert.Empty(api.Requests);

        Connect(env, api.Url);
        Ui.Click(Ui.Find<Button>(panel, "RefreshButton"));
        var list = Ui.Find<ItemsControl>(panel, "CapturesList");
        await Ui.Until(() => list.ItemCount == 2);
        var row = (CapturesPanel.CaptureRow)list.Items[0]!;
        // The row fields are derived from the first capture. Provider and tier are upper-cased.
        // Host and path are joined. The finding counts are summed, 2 + 1 giving "3 hits". Prompt
        // and completion tokens become "1200→350 tok". Model, hostname and process are joined with
        // " · ".
        Assert.Equal(("OPENAI", "api.openai.com/v1/chat", "REDACTED", "3 hits", "1200→350 tok", "gpt-x  ·  box  ·  code"),
            (row.ProviderUpper, row.HostPath, row.CaptureTier, row.FindingsSummary, row.TokensSummary, row.SubtitleLine));
        // A capture with no tier is listed with an empty tier.
        Assert.Equal("", ((CapturesPanel.CaptureRow)list.Items[1]!).CaptureTier);
        Assert.StartsWith("Showing the latest 2 captures", status.Text);
        var request = api.Requests.Single();
        // The query carries this machine's escaped hardware id and a limit of 50, and the request
        // is made with the account key.
        Assert.Equal($"/api/alrolio/v1/endpoint/captures/?hardware_uuid={Uri.EscapeDataString(HardwareIdentity.ReadOrUnknown())}&limit=50", request.Path);
        Assert.Equal("wax_sk_account", request.Key);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CatalogFetch_WritesCatalogJsonForThePanel_AndKeepsItWhenTheReplyIsNotACatalog()
    {
        using var env = new TestEnv();
        var reply = """{"entries":[{"tag":"llm","source":"tenant_only","service_name":"Acme GPT","domain":"gpt.acme.example"}]}""";
        using var api = new FakeApi(_ => (200, reply));
        Connect(env, api.Url);
        var panel = new CatalogPanel();
        var window = Ui.Host(panel);

        Ui.Click(Ui.ButtonIn(panel, "Fetch from cloud"));
        await Ui.Until(() => Ui.Find<StackPanel>(panel, "EntriesStack").Children.Count == 1);
        // The fetched reply is written to the machine catalog verbatim, and the panel lists its
        // one entry from that file.
        Assert.Equal(reply, File.ReadAllText(PolicyPaths.MachineCatalogPath));
        Assert.Equal("wax_sk_account", api.Requests.Single().Key);

        var results = new List<(bool, int, string?)>();
        Action<bool, int, string?> record = (ok, n, why) => results.Add((ok, n, why));
        // The handler is attached only around this one sync and detached afterwards, so results
        // holds that sync's outcome alone.
        App.CatalogSyncer.SyncCompleted += record;
        // A reply with no entries list is not a catalog. The sync must report failure and leave
        // the earlier file in place.
        reply = """{"detail":"maintenance"}""";
        await App.CatalogSyncer.SyncOnceAsync();
        App.CatalogSyncer.SyncCompleted -= record;
        Assert.False(results.Single().Item1);
        Assert.Contains("Acme GPT", File.ReadAllText(PolicyPaths.MachineCatalogPath));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TroubleshootServiceCard_FollowsTheWaxCliStatusThroughInstallAndUninstall()
    {
        using var env = new TestEnv();
        var state = env.PathIn("cowork-installed");
        var bin = env.PathIn("bin");
        // A shell script stands in for the wax CLI. Install creates a state file, uninstall
        // deletes it, and status reports by whether that file exists. --version sleeps a second
        // before printing, and any other argument exits with code 2.
        TestEnv.WriteScript(Path.Combine(bin, "wax"), $$"""
            case "$*" in
              "cowork service install") touch "{{state}}" ;;
              "cowork service uninstall") rm -f "{{state}}" ;;
              "cowork service status") if [ -e "{{state}}" ]; then echo "watcher: running"; else echo "watcher: not installed"; fi ;;
              "--version") sleep 1; echo "wax 9.1" ;;
              *) exit 2 ;;
            esac
            """);
        // Prepended so this wax is found before any other on PATH. The colon is the POSIX PATH
        // separator.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        var panel = new TroubleshootPanel();
        var window = Ui.Host(panel);
        var status = Ui.Find<TextBlock>(panel, "ServiceStatusText");
        var install = Ui.Find<Button>(panel, "InstallServiceBtn");

        // Calling OnVisible starts the first status read, which shows the not-installed state and
        // the Install button.
        panel.OnVisible();
        await Ui.Until(() => status.Text == "watcher: not installed");
        Assert.True(install.IsVisible);
        Ui.Click(install);
        await Ui.Until(() => status.Text == "watcher: running");
        Assert.True(Ui.Find<Button>(panel, "RestartServiceBtn").IsVisible);
        Assert.False(install.IsVisible);
        Ui.Click(Ui.Find<Button>(panel, "UninstallServiceBtn"));
        await Ui.Until(() => status.Text == "watcher: not installed");

        // A slow wax run does not hold the calling thread.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // GetVersion hands back a task while the script is still sleeping its full second. The 500
        // ms bound shows the caller was not blocked, and the awaited result is parsed to 9.1.
        var version = WaxCli.GetVersion();
        Assert.True(clock.ElapsedMilliseconds < 500);
        Assert.Equal("9.1", (await version)!.Installed);
        window.Close();
    }
}
