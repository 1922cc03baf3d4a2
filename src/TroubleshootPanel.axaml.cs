/*
 * Gathers diagnostics asynchronously and then renders them together: health checks, service status
 * text, configured profiles and the raw config file. RefreshAll is the one refresh path; OnVisible
 * starts it without awaiting, and each action button awaits it after its CLI or installer work so
 * the panel shows the new state. The latest health-check results are kept in _cachedDoctor, so the
 * copy action can write them to the report without running the checks again. Config text is passed
 * through the same key-masking pattern for both the on-screen preview and the saved report. Status
 * cards are built in code, with an Accent dot for ok rows and a Warning dot otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BrabeRio.Services;

namespace BrabeRio;

public partial class TroubleshootPanel : UserControl
{
    /// <summary>
    /// Palette: Accent marks ok rows and a running service, Warning marks failures or a service
    /// that is installed but not running, and Muted marks a service that is not installed and
    /// secondary text.
    /// </summary>
    private static readonly Avalonia.Media.Color Accent  = Color.FromRgb(82, 254, 202);
    private static readonly Avalonia.Media.Color Warning = Color.FromRgb(255, 153, 51);
    private static readonly Avalonia.Media.Color Muted   = Color.FromRgb(115, 115, 122);
    private static readonly Avalonia.Media.Color Text    = Color.FromRgb(230, 230, 236);
    private static readonly Avalonia.Media.Color CardBg  = Color.FromRgb(24, 25, 36);

    /// <summary>
    /// Null until the first refresh finishes its checks; OnCopyDiagnostics writes a placeholder in
    /// that case.
    /// </summary>
    private List<DoctorResult>? _cachedDoctor;

    public TroubleshootPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Refreshes all diagnostics when this panel becomes visible.
    /// </summary>
    public void OnVisible()
    {
        // The task is discarded, so the caller returns at once and any exception from RefreshAll
        // is not surfaced here.
        _ = RefreshAll();
    }

    private async Task RefreshAll()
    {
        // Run HealthCheck on first profile
        var status = InstallStatusReader.Detect();
        // With no configured profile, the checks run against "claude-code".
        var firstProfile = status.ConfiguredProfiles.FirstOrDefault() ?? "claude-code";
        var checks = await HealthCheck.RunChecks(firstProfile);

        // Copies the five fields of each check into a DoctorResult and caches the list before the
        // slower service and config reads.
        _cachedDoctor = checks.Select(c => new DoctorResult(
            Name: c.Name,
            Ok: c.Ok,
            Detail: c.Detail,
            Hint: c.Hint,
            Fixed: c.Fixed
        )).ToList();

        // The lambda captures this local, so rendering uses this run's list even if a later
        // refresh replaces the field first.
        var results = _cachedDoctor;

        // Service status
        var (_, svcOut, _) = await WaxCli.ServiceStatus();

        // Profiles + config
        var profiles = ConfigWriter.ReadAll();
        var config   = ConfigWriter.ReadRaw();

        // All four sections are rendered in one posted callback, so they update together on the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            RenderHealthCheck(results);
            RenderServiceStatus(svcOut);
            RenderProfiles(profiles);
            RenderConfig(config);
        });
    }

    // ── Health Check ──

    private void RenderHealthCheck(List<DoctorResult>? results)
    {
        HealthCheckStack.Children.Clear();
        // A null list shows a single placeholder card instead of results.
        if (results is null)
        {
            HealthCheckStack.Children.Add(StatusCard(false, "Running diagnostics…"));
            return;
        }

        foreach (var r in results)
        {
            var body = r.Name + "\n" + r.Detail;
            // The hint is added only for failed checks that have one, on its own line after an
            // arrow.
            if (!r.Ok && !string.IsNullOrEmpty(r.Hint))
                body += "\n→ " + r.Hint;
            HealthCheckStack.Children.Add(StatusCard(r.Ok, body));
        }
    }

    // ── Service ──

    private void RenderServiceStatus(string output)
    {
        var text = output.Trim();
        var lower  = text.ToLowerInvariant();

        // Status is read from free text: any output lacking "not installed" counts as installed,
        // and a mention of "running", but not "not running", turns the text accent-coloured.
        var isInstalled = !lower.Contains("not installed");
        // Example: "service is not running" has no "not installed", so it counts as installed, and
        // the "not running" match clears isRunning, so the text is Warning-coloured.
        var isRunning   = lower.Contains("running") && !lower.Contains("not running");

        ServiceStatusText.Text = string.IsNullOrEmpty(text) ? "(no output)" : text;
        ServiceStatusText.Foreground = new SolidColorBrush(isRunning ? Accent : isInstalled ? Warning : Muted);

        // Install is offered only when the service is not installed; Restart and Uninstall only
        // when it is.
        InstallServiceBtn.IsVisible   = !isInstalled;
        RestartServiceBtn.IsVisible   = isInstalled;
        UninstallServiceBtn.IsVisible = isInstalled;
    }

    // ── Profiles ──

    private void RenderProfiles(List<ProfileInfo> profiles)
    {
        ProfilesStack.Children.Clear();
        if (profiles.Count == 0)
        {
            ProfilesStack.Children.Add(StatusCard(false, "No profiles yet."));
            return;
        }

        foreach (var p in profiles)
        {
            // The key is never shown raw: ConfigWriter.MaskKey formats it, and an empty key reads
            // "(missing)".
            var text = $"[{p.Name}]\n" +
                       $"api_key    = {(string.IsNullOrEmpty(p.ApiKey) ? "(missing)" : ConfigWriter.MaskKey(p.ApiKey))}\n" +
                       $"api_url    = {(string.IsNullOrEmpty(p.ApiUrl) ? "(missing)" : p.ApiUrl)}\n" +
                       $"agent_slug = {(string.IsNullOrEmpty(p.AgentSlug) ? "(none)" : p.AgentSlug)}";
            // A profile counts as ok only with both key and URL; the agent slug is optional.
            var ok   = !string.IsNullOrEmpty(p.ApiKey) && !string.IsNullOrEmpty(p.ApiUrl);
            ProfilesStack.Children.Add(StatusCard(ok, text));
        }
    }

    // ── Config ──

    private void RenderConfig(string rawConfig)
    {
        // Mask secret keys for display (keep prefix, hide rest)
        var masked = System.Text.RegularExpressions.Regex.Replace(
            rawConfig,
            @"(wax_[sp]k_)([A-Za-z0-9_-]{4,})",
            "$1\u2022\u2022\u2022\u2022");
        // Whitespace-only config, after masking, shows a placeholder instead of blank text.
        ConfigPreview.Text = string.IsNullOrWhiteSpace(masked) ? "(no config)" : masked;
    }

    // ── Helpers ──

    private Border StatusCard(bool ok, string text)
    {
        // The border reuses the dot colour at alpha 64 of 255, a faint outline of the same hue.
        var color = ok ? Accent : Warning;
        return new Border
        {
            Classes = { "card" },
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, color.R, color.G, color.B)),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    new Ellipse
                    {
                        // The dot is top-aligned with a 4px top margin, so it sits beside the
                        // first line of multi-line text.
                        Width = 8, Height = 8,
                        Fill = new SolidColorBrush(color),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                        Margin = new Thickness(0, 4, 10, 0),
                    },
                    new TextBlock
                    {
                        Text = text,
                        FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Text),
                        TextWrapping = TextWrapping.Wrap,
                        [Grid.ColumnProperty] = 1,
                    },
                },
            },
        };
    }

    // ── Actions ──

    private async void OnReRunDoctor(object? sender, RoutedEventArgs e)
    {
        await RefreshAll();
    }

    private async void OnCopyDiagnostics(object? sender, RoutedEventArgs e)
    {
        var version = await WaxCli.GetVersion();
        // Uses the list from the last refresh, written as indented JSON; no checks run here.
        var doctor  = _cachedDoctor is not null
            ? System.Text.Json.JsonSerializer.Serialize(_cachedDoctor, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })
            : "(no doctor output yet)";

        // Same pattern as RenderConfig: "wax_sk_abcd1234" becomes "wax_sk_" plus four dots, while
        // a key with fewer than four allowed characters after the prefix is left as is.
        var masked = System.Text.RegularExpressions.Regex.Replace(
            ConfigWriter.ReadRaw(),
            @"(wax_[sp]k_)([A-Za-z0-9_-]{4,})",
            "$1\u2022\u2022\u2022\u2022");

        // Raw string literal: the indentation of the closing quotes is stripped from every line.
        var full = $"""
            === ALROLIO DIAGNOSTICS ===
            Date: {DateTime.Now:O}
            CLI version: {version?.Installed ?? "not detected"}
            CLI path: {version?.Path ?? "(not on PATH)"}

            --- Doctor results ---
            {doctor}

            --- Config (secrets masked) ---
            {masked}
            """;

        // Falls back to the user profile folder when no Desktop path is returned.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (string.IsNullOrEmpty(desktop))
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // A second-resolution timestamp keeps the reports apart, for example
        // alrolio-diagnostics-20240101-093005.txt; two saves within the same second write to one
        // file.
        var ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var path = System.IO.Path.Combine(desktop, $"alrolio-diagnostics-{ts}.txt");
        await File.WriteAllTextAsync(path, full);
        // UseShellExecute opens the saved report in the system's default app for .txt files.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        });
    }

    private async void OnInstallService(object? sender, RoutedEventArgs e)
    {
        await WaxCli.InstallService();
        await RefreshAll();
    }

    private async void OnRestartService(object? sender, RoutedEventArgs e)
    {
        // Restart is an uninstall followed by an install, run one after the other.
        await WaxCli.UninstallService();
        await WaxCli.InstallService();
        await RefreshAll();
    }

    private async void OnUninstallService(object? sender, RoutedEventArgs e)
    {
        await WaxCli.UninstallService();
        await RefreshAll();
    }

    private async void OnNuclearReset(object? sender, RoutedEventArgs e)
    {
        // Without a Window owner, ShowConfirm returns false and nothing is removed.
        var parent = TopLevel.GetTopLevel(this) as Window;
        var confirm = await ShowConfirm(parent,
            "Remove all Alrolio integration?",
            "This strips hooks, MCP servers, and background services. API keys in ~/.alrolio/config are kept so you can reinstall later.");
        if (!confirm) return;

        // Both hook profiles are removed whether or not each was configured.
        HookInstaller.Uninstall("claude-code");
        HookInstaller.Uninstall("claude-cowork");
        // The watcher service is stopped and deleted through the service manager on Windows and
        // through the wax CLI elsewhere.
        if (OperatingSystem.IsWindows())
            await ServiceManager.StopAndDelete("AlrolioCoworkWatcher");
        else
            await WaxCli.UninstallService();

        await RefreshAll();
    }

    private async Task<bool> ShowConfirm(Window? parent, string title, string message)
    {
        if (parent is null) return false;
        // Resolved by whichever happens first, a button or the window closing; TrySetResult
        // ignores later calls, so Remove followed by the Closed event stays true.
        var tcs = new TaskCompletionSource<bool>();
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 180,
            Background = new SolidColorBrush(Color.FromRgb(17, 18, 28)),
            CanResize = false,
        };

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Text),
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 12,
            Foreground = new SolidColorBrush(Muted),
            TextWrapping = TextWrapping.Wrap,
        });
        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        var cancel = new Button { Classes = { "pill", "ghost" }, Content = "Cancel" };
        var remove = new Button { Classes = { "pill", "danger" }, Content = "Remove" };
        cancel.Click += (_, _) => { tcs.TrySetResult(false); dialog.Close(); };
        remove.Click += (_, _) => { tcs.TrySetResult(true); dialog.Close(); };
        buttons.Children.Add(cancel);
        buttons.Children.Add(remove);
        panel.Children.Add(buttons);

        dialog.Content = panel;
        // Closing through the title bar resolves false; after a button click the earlier result
        // stands.
        dialog.Closed += (_, _) => tcs.TrySetResult(false);
        // ShowDialog completes when the window closes, and by then the result has already been
        // set.
        await dialog.ShowDialog(parent);
        return await tcs.Task;
    }
}
