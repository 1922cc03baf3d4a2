/*
 * Builds and drives the Connect panel. It loads a sign-in credential from the machine-wide managed
 * source, then the stored per-user credential, then resolved config, and shows either the sign-in
 * card or one card per tool. Sign-in goes through a shared browser flow whose success and failure
 * events are posted to the UI thread; the signed-in view fetches the remote agents and rebuilds
 * the tool cards from saved profiles. Install and Remove run hook setup or removal off the UI
 * thread, write or delete the tool's profile, then rebuild all cards and refresh the health pill.
 * Per-tool controls sit in dictionaries keyed by profile that every rebuild refills, so later
 * status messages reach the current card.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Alrolio.NetworkMonitor.Shared;
using BrabeRio.Services;

namespace BrabeRio;

/// Top-level Connect panel — pill-status header + tool cards stacked.
/// Each tool card has its own agent dropdown, inline install, and per-tool status,
/// so multiple tools on one machine can each attribute to a different agent.
public partial class SetupPanel : UserControl
{
    /// <summary>
    /// Shared palette; each use wraps one of these in a new SolidColorBrush rather than sharing a
    /// brush.
    /// </summary>
    private static readonly Color Accent = Color.FromRgb(0x52, 0xfe, 0xca);
    private static readonly Color Warning = Color.FromRgb(0xff, 0x99, 0x33);
    private static readonly Color Muted = Color.FromRgb(0x73, 0x73, 0x7a);
    private static readonly Color Text = Color.FromRgb(0xe6, 0xe6, 0xec);
    private static readonly Color Danger = Color.FromRgb(0xff, 0x66, 0x66);

    /// <summary>
    /// Per-tool controls keyed by profile string, all cleared and refilled by BuildToolCards.
    /// Managed cards add entries only to _statusDots and _statusLabels, and _uninstallButtons gets
    /// an entry only for tools already installed.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _agentPickers = new();
    private readonly Dictionary<string, Ellipse> _statusDots = new();
    private readonly Dictionary<string, TextBlock> _statusLabels = new();
    private readonly Dictionary<string, Button> _installButtons = new();
    private readonly Dictionary<string, Button> _uninstallButtons = new();
    private readonly Dictionary<string, TextBlock> _messageLabels = new();
    /// <summary>
    /// Null until a health check has finished; UpdateHealthPill reads it, and both
    /// RunDoctorInBackground and a completed install replace it.
    /// </summary>
    private List<DoctorResult>? _cachedDoctor;
    /// <summary>
    /// Agents fetched from the API. An empty list makes GoToSignedInView fetch again, and
    /// BuildToolCards filters it per tool for the pickers.
    /// </summary>
    private List<RemoteAgent> _cachedAgents = new();
    /// <summary>
    /// An empty key means signed out; IsSignedIn looks at nothing else.
    /// </summary>
    private string _connectApiKey = "";
    /// <summary>
    /// Default base URL, overwritten only when a credential source supplies a non-empty one.
    /// </summary>
    private string _connectApiUrl = "https://api.platform.example";
    private string _connectTenantSlug = "";
    private string _connectUserEmail = "";
    /// <summary>
    /// Set when the key comes from the managed credential; it switches the panel to a read-only
    /// view with no sign-out and no install controls.
    /// </summary>
    private bool _isManaged;

    // Tools available for install. Each renders as its own card.
    private static readonly ToolDef[] Tools = new[]
    {
        new ToolDef("claude-code", "Claude Code", "Observability + governance for Claude Code CLI", false),
        new ToolDef("claude-cowork", "Claude Cowork", "Multi-agent governance for Cowork sessions", false),
        new ToolDef("cursor", "Cursor", "Observability + governance for Cursor (1.7+ hooks)", false),
        new ToolDef("copilot", "GitHub Copilot", "Observability + governance for GitHub Copilot", false),
        new ToolDef("windsurf", "Windsurf", "Observability + governance for Windsurf", ComingSoon: true),
    };

    public SetupPanel()
    {
        // The named controls used below are created here, so this must run before anything touches
        // them.
        InitializeComponent();

        LoadConnectState();
        // Credential state is loaded first so IsSignedIn reflects it. GoToSignedInView is not
        // awaited: it runs up to its first await, the agent fetch, and the rest finishes later.
        if (IsSignedIn)
            GoToSignedInView();

        // Health check runs in background — populates counts after Doctor finishes
        _ = RunDoctorInBackground();

        // Subscribe to OS-delivered sign-in completions (Windows URI scheme)
        if (OperatingSystem.IsWindows())
        {
            // Both events are marshalled onto the UI thread with Post because the handlers change
            // controls.
            SignInFlow.Shared.SignedIn += (tool, cred) =>
                Dispatcher.UIThread.Post(() => HandleSignedIn(tool, cred));
            SignInFlow.Shared.SignInFailed += msg =>
                Dispatcher.UIThread.Post(() => ShowSignInError(msg));

            // If we were launched cold via the braberio:// URI, process it now
            // that handlers are wired
            if (!string.IsNullOrEmpty(Program.PendingColdLaunchUrl))
            {
                // Handled only after both handlers are attached, so a sign-in completed by this
                // URL reaches HandleSignedIn; posting defers it until construction is over.
                var url = Program.PendingColdLaunchUrl!;
                Dispatcher.UIThread.Post(() =>
                {
                    // A malformed URL throws from the Uri constructor; that and any other failure
                    // is swallowed, leaving the panel as loaded.
                    try { SignInFlow.Shared.Handle(new Uri(url)); } catch { }
                });
            }
        }
    }

    private bool IsSignedIn => !string.IsNullOrEmpty(_connectApiKey);

    /// <summary>
    /// Tries three credential sources in order and stops at the first with a non-empty key. If none
    /// yields a key, every field keeps its default and the panel stays signed out.
    /// </summary>
    private void LoadConnectState()
    {
        // A machine-wide managed credential outranks even a per-user one — it's
        // the only thing every user on the box is guaranteed to inherit.
        if (OperatingSystem.IsWindows() && AlrolioConfig.IsManagedCredential)
        {
            // An empty managed key does not return; control falls through to the per-user sources
            // below.
            var (mk, mu) = AlrolioConfig.ReadManagedCredential();
            if (!string.IsNullOrEmpty(mk))
            {
                _connectApiKey = mk;
                if (!string.IsNullOrEmpty(mu)) _connectApiUrl = mu;
                _isManaged = true;
                // The tenant slug comes from the device's enrollment record, if one exists, since
                // the managed read yields only a key and a URL.
                var enrolled = DeviceIdentity.ReadEnrolled();
                if (enrolled is { } mid)
                    _connectTenantSlug = mid.Tenant;
                return;
            }
        }

        if (OperatingSystem.IsWindows())
        {
            // Only this source supplies the user's email, so only it gives the signed-in label an
            // identity; _isManaged stays false on this path.
            var connect = CredentialStore.Load("connect");
            if (connect != null && !string.IsNullOrEmpty(connect.Token))
            {
                _connectApiKey = connect.Token;
                if (!string.IsNullOrEmpty(connect.ApiUrl)) _connectApiUrl = connect.ApiUrl;
                _connectTenantSlug = connect.TenantSlug;
                _connectUserEmail = connect.UserEmail;
                return;
            }
        }

        // Last resort, on any OS. _isManaged is taken from the config flag rather than set
        // outright, so a managed credential found here still gives the read-only view.
        var (k, u) = AlrolioConfig.ResolveConnectCredentials();
        if (!string.IsNullOrEmpty(k))
        {
            _connectApiKey = k;
            if (!string.IsNullOrEmpty(u)) _connectApiUrl = u;
            _isManaged = AlrolioConfig.IsManagedCredential;
            var enrolled = DeviceIdentity.ReadEnrolled();
            if (enrolled is { } id)
                _connectTenantSlug = id.Tenant;
        }
    }

    /// <summary>
    /// Starts the browser sign-in. Completion arrives later through the SignedIn or SignInFailed
    /// handlers wired in the constructor, which restore the button and hide Cancel.
    /// </summary>
    private void OnSignIn(object? sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows())
        {
            ShowSignInError("Sign-in only supported on Windows.");
            return;
        }

        // Tell the user what to expect while the browser opens.
        SignInMessage.Text = "Opening your browser… complete sign-in there, then return here.";
        SignInMessage.Foreground = new SolidColorBrush(Muted);
        // Sign-in stays disabled and Cancel visible until success, failure or cancel restores
        // them.
        SignInButton.IsEnabled = false;
        SignInCancelButton.IsVisible = true;

        // An empty team box is passed as an empty string, never null.
        var host = (TeamUrlBox.Text ?? "").Trim();
        SignInFlow.Shared.Begin("connect", _connectApiUrl, host);
    }

    /// <summary>
    /// Resets the sign-in card to idle; the shared flow is cancelled only on Windows, the only OS
    /// where OnSignIn starts it.
    /// </summary>
    private void OnSignInCancel(object? sender, RoutedEventArgs e)
    {
        if (OperatingSystem.IsWindows()) SignInFlow.Shared.Cancel();
        SignInMessage.Text = "Sign-in cancelled.";
        SignInMessage.Foreground = new SolidColorBrush(Muted);
        SignInButton.IsEnabled = true;
        SignInCancelButton.IsVisible = false;
    }

    /// <summary>
    /// Common failure path for the SignInFailed event and the non-Windows guard in OnSignIn; it
    /// re-enables sign-in so the user can retry.
    /// </summary>
    private void ShowSignInError(string message)
    {
        SignInMessage.Text = message;
        SignInMessage.Foreground = new SolidColorBrush(Danger);
        SignInButton.IsEnabled = true;
        SignInCancelButton.IsVisible = false;
    }

    /// <summary>
    /// Accepts only the "connect" credential; completions for other tool names are ignored. Agents
    /// are fetched before switching views, so GoToSignedInView finds a filled cache and skips its
    /// own fetch, unless the account has no agents, in which case it fetches again.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async void HandleSignedIn(string tool, ToolCredential cred)
    {
        if (tool != "connect") return;
        _connectApiKey = cred.Token;
        _connectApiUrl = cred.ApiUrl;
        _connectTenantSlug = cred.TenantSlug;
        _connectUserEmail = cred.UserEmail;
        _cachedAgents = await WaxCli.ListAgents(_connectApiUrl, _connectApiKey);
        SignInButton.IsEnabled = true;
        SignInCancelButton.IsVisible = false;
        SignInMessage.Text = "";
        await GoToSignedInView();
    }

    /// <summary>
    /// Swaps to the signed-in content, makes sure agents are cached, writes the identity label and
    /// rebuilds the tool cards. The cards come after the fetch so the pickers can list the agents.
    /// </summary>
    private async Task GoToSignedInView()
    {
        SignInCard.IsVisible = false;
        SignedInContent.IsVisible = true;
        if (_cachedAgents.Count == 0)
            _cachedAgents = await WaxCli.ListAgents(_connectApiUrl, _connectApiKey);

        // Managed machines have no interactive identity to show at all:
        // the credential is machine-wide and there's nothing to sign out of.
        SignOutButton.IsVisible = !_isManaged;
        // The label takes the first case that fits: managed, email with tenant, email only, tenant
        // only, else agent count. For example, email set and tenant "team1" gives "Signed in as
        // <email> · team1"; neither set with 3 agents gives "Signed in — 3 agent(s) available".
        if (_isManaged)
            SignedInLabel.Text = string.IsNullOrEmpty(_connectTenantSlug)
                ? "Managed device — provisioned by your organization"
                : $"Managed by {_connectTenantSlug} — provisioned by your organization";
        else if (!string.IsNullOrEmpty(_connectUserEmail) && !string.IsNullOrEmpty(_connectTenantSlug))
            SignedInLabel.Text = $"Signed in as {_connectUserEmail} · {_connectTenantSlug}";
        else if (!string.IsNullOrEmpty(_connectUserEmail))
            SignedInLabel.Text = $"Signed in as {_connectUserEmail}";
        else if (!string.IsNullOrEmpty(_connectTenantSlug))
            SignedInLabel.Text = $"Signed in to {_connectTenantSlug}.platform.example";
        else
            SignedInLabel.Text = $"Signed in — {_cachedAgents.Count} agent(s) available";

        // Runs last so the cards see the agent list and _isManaged as just settled.
        BuildToolCards();
    }

    /// <summary>
    /// Clears the in-memory key, email and agents and deletes the stored Windows credential, which
    /// turns IsSignedIn false; the API URL is kept.
    /// </summary>
    private void OnSignOut(object? sender, RoutedEventArgs e)
    {
        _connectApiKey = "";
        _connectUserEmail = "";
        _cachedAgents = new List<RemoteAgent>();
        if (OperatingSystem.IsWindows())
            CredentialStore.Delete("connect");
        // The "connect" profile is merged with an empty key and agent slug, keeping the current
        // URL.
        ConfigWriter.Merge("connect", "", _connectApiUrl, "");
        // Only the view is switched back; the old tool cards stay in the hidden stack until the
        // next GoToSignedInView rebuilds them.
        SignedInContent.IsVisible = false;
        SignInCard.IsVisible = true;
        SignInButton.IsEnabled = true;
        SignInCancelButton.IsVisible = false;
        SignInMessage.Text = "";
    }

    /// <summary>
    /// Opens the API keys settings page on the tenant's subdomain, or on "app" when no tenant slug
    /// is known, through the shell's default URL handler.
    /// </summary>
    private void OnOpenApiKeysHelp(object? sender, RoutedEventArgs e)
    {
        var host = string.IsNullOrEmpty(_connectTenantSlug) ? "app" : _connectTenantSlug;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = $"https://{host}.platform.example/settings/api-keys",
                UseShellExecute = true,
            });
        }
        catch { /* user sees nothing but doesn't get blocked */ }
    }

    private void OnOpenTroubleshoot(object? sender, RoutedEventArgs e)
    {
        // Switches tabs by raising a click on the main window's Troubleshoot tab button. If the
        // panel is not hosted in a MainWindow or the button is not found, nothing happens.
        var window = TopLevel.GetTopLevel(this) as MainWindow;
        window?.FindControl<Button>("TroubleshootTabBtn")?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Rebuilds every card from scratch using the Tools table, the saved profiles and the cached
    /// agents. The maps are cleared first, so a lookup by profile always reaches a control on the
    /// current cards, never one from a previous build.
    /// </summary>
    private void BuildToolCards()
    {
        ToolCardsStack.Children.Clear();
        _agentPickers.Clear();
        _statusDots.Clear();
        _statusLabels.Clear();
        _installButtons.Clear();
        _uninstallButtons.Clear();
        _messageLabels.Clear();

        // Managed devices have governance wired by their organization, so show
        // a read-only view instead of the interactive install flow.
        if (_isManaged)
        {
            ToolsInstruction.Text = "Governance is configured automatically by your organization — no setup needed here. This is a read-only view of what's active on this machine.";
            ToolCardsStack.Children.Add(BuildManagedBanner());
        }
        else
        {
            ToolsInstruction.Text = "Pick an agent for each tool on this machine.";
        }

        // Saved profiles decide each card's installed state; they are read once per rebuild.
        var existingProfiles = ConfigWriter.ReadAll();

        foreach (var tool in Tools)
        {
            // Coming-soon tools get a static card and no dictionary entries, so no status or
            // message can be set on them.
            if (tool.ComingSoon)
            {
                ToolCardsStack.Children.Add(BuildComingSoonCard(tool));
                continue;
            }

            var existing = existingProfiles.FirstOrDefault(p => p.Name == tool.Profile);
            // A card counts as installed only if its profile exists and has a non-empty API key; a
            // profile with an empty key reads as "Not set up".
            var hasInstall = existing != null && !string.IsNullOrEmpty(existing.ApiKey);

            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x18, 0x19, 0x24)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x26, 0x27, 0x3a)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
            };

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            };

            // Row 0: status dot + tool name + status label
            var dot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(hasInstall ? Accent : Muted),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 12, 0),
            };
            Grid.SetRow(dot, 0); Grid.SetColumn(dot, 0);
            grid.Children.Add(dot);
            // Stored in both the managed and interactive views, unlike the picker, buttons and
            // message label below.
            _statusDots[tool.Profile] = dot;

            var name = new TextBlock
            {
                Text = tool.Name,
                FontSize = 15,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Text),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(name, 0); Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            var statusLabel = new TextBlock
            {
                Text = hasInstall ? "✓ Connected" : "Not set up",
                FontSize = 11,
                Foreground = new SolidColorBrush(hasInstall ? Accent : Muted),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetRow(statusLabel, 0); Grid.SetColumn(statusLabel, 2);
            grid.Children.Add(statusLabel);
            _statusLabels[tool.Profile] = statusLabel;

            // Row 1: description (light gray)
            var desc = new TextBlock
            {
                Text = tool.Description,
                FontSize = 11,
                Foreground = new SolidColorBrush(Muted),
                Margin = new Thickness(22, 4, 0, 12),
            };
            Grid.SetRow(desc, 1); Grid.SetColumn(desc, 0); Grid.SetColumnSpan(desc, 3);
            grid.Children.Add(desc);

            // hasInstall is true only when existing is non-null, which is what the null-forgiving
            // access below rests on.
            if (_isManaged)
            {
                // Row 2 (managed): read-only status text — no agent picker,
                // no install buttons, nothing actionable for the user.
                var managedStatus = new TextBlock
                {
                    Text = hasInstall
                        ? (string.IsNullOrEmpty(existing!.AgentSlug)
                            ? "Configured by your organization"
                            : $"Agent: {existing.AgentSlug}")
                        : "Not configured on this device",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(hasInstall ? Text : Muted),
                    Margin = new Thickness(22, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                };
                Grid.SetRow(managedStatus, 2); Grid.SetColumn(managedStatus, 0); Grid.SetColumnSpan(managedStatus, 3);
                grid.Children.Add(managedStatus);
            }
            else
            {
                // Row 2: agent picker + Install + (Remove once installed).
                var pickerRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                };
                var picker = new ComboBox
                {
                    Height = 32,
                    Background = new SolidColorBrush(Color.FromRgb(0x0e, 0x0f, 0x18)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x26, 0x27, 0x3a)),
                    Margin = new Thickness(0, 0, 8, 0),
                };

                // An agent qualifies if its type equals the profile, equals "mcp", or equals the
                // profile with hyphens turned to underscores. For example, a profile "a-b" accepts
                // types "a-b", "a_b" and "mcp".
                var matching = _cachedAgents.Where(a => a.AgentType == tool.Profile || a.AgentType == "mcp" || a.AgentType == tool.Profile.Replace('-', '_')).ToList();
                foreach (var a in matching)
                {
                    picker.Items.Add(new ComboBoxItem { Content = a.Name, Tag = a.Slug });
                }
                // The create entry always comes last and is tagged with a sentinel that
                // InstallToolClicked checks before treating a tag as an agent slug.
                picker.Items.Add(new ComboBoxItem { Content = "+ Create new agent…", Tag = "__create__" });

                // Default selection
                if (existing != null && !string.IsNullOrEmpty(existing.AgentSlug))
                {
                    // The saved agent slug is matched against item tags; the first item whose tag
                    // equals it is selected.
                    for (var i = 0; i < picker.Items.Count; i++)
                    {
                        if ((picker.Items[i] as ComboBoxItem)?.Tag as string == existing.AgentSlug)
                        { picker.SelectedIndex = i; break; }
                    }
                }
                // With no saved match, the first matching agent is chosen. If no agents match,
                // nothing is selected, not even the create entry, and Install then asks the user
                // to pick.
                if (picker.SelectedIndex < 0 && matching.Count > 0)
                    picker.SelectedIndex = 0;

                Grid.SetColumn(picker, 0);
                pickerRow.Children.Add(picker);
                _agentPickers[tool.Profile] = picker;

                var btn = new Button
                {
                    Content = hasInstall ? "Reinstall" : "Install",
                    Classes = { "pill" },
                    MinWidth = 110,
                };
                // Each card's handler captures its own ToolDef, so a click always acts on that
                // card's tool.
                btn.Click += async (_, _) => await InstallToolClicked(tool);
                Grid.SetColumn(btn, 1);
                pickerRow.Children.Add(btn);
                _installButtons[tool.Profile] = btn;

                // Remove exists only for installed tools, so _uninstallButtons has no entry for
                // the others.
                if (hasInstall)
                {
                    var removeBtn = new Button
                    {
                        Content = "Remove",
                        Classes = { "pill", "ghost" },
                        MinWidth = 90,
                        Margin = new Thickness(8, 0, 0, 0),
                    };
                    removeBtn.Click += async (_, _) => await UninstallToolClicked(tool);
                    Grid.SetColumn(removeBtn, 2);
                    pickerRow.Children.Add(removeBtn);
                    _uninstallButtons[tool.Profile] = removeBtn;
                }

                Grid.SetRow(pickerRow, 2); Grid.SetColumn(pickerRow, 0); Grid.SetColumnSpan(pickerRow, 3);
                grid.Children.Add(pickerRow);

                // Row 3: message (errors/info per tool)
                var msg = new TextBlock
                {
                    Text = "",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Muted),
                    Margin = new Thickness(0, 10, 0, 0),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                };
                Grid.SetRow(msg, 3); Grid.SetColumn(msg, 0); Grid.SetColumnSpan(msg, 3);
                grid.Children.Add(msg);
                // SetMsg writes only through this map, so status text can appear only on
                // interactive cards.
                _messageLabels[tool.Profile] = msg;
            }

            card.Child = grid;
            ToolCardsStack.Children.Add(card);
        }
    }

    /// <summary>
    /// Header card for managed machines, naming the tenant when its slug is known and a generic
    /// organization otherwise.
    /// </summary>
    private Border BuildManagedBanner()
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock
        {
            Text = "Managed device",
            FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Accent),
        });
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(_connectTenantSlug)
                ? "Your organization provisioned this machine. Governance is wired automatically — you don't need to sign in or configure anything here."
                : $"{_connectTenantSlug} provisioned this machine. Governance is wired automatically — you don't need to sign in or configure anything here.",
            FontSize = 11,
            Foreground = new SolidColorBrush(Muted),
            TextWrapping = TextWrapping.Wrap,
        });

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x12, 0x1e, 0x1a)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x52, 0xfe, 0xca)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Child = stack,
        };
    }

    /// <summary>
    /// Inert placeholder showing only the name and "Coming soon", all muted, with no controls and
    /// no dictionary entries.
    /// </summary>
    private Border BuildComingSoonCard(ToolDef tool)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(Muted),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        var name = new TextBlock
        {
            Text = tool.Name,
            FontSize = 15,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Muted),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var status = new TextBlock
        {
            Text = "Coming soon",
            FontSize = 11,
            Foreground = new SolidColorBrush(Muted),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x15, 0x1e)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x20, 0x21, 0x30)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Child = grid,
        };
    }

    /// <summary>Removes a tool's install (hooks/plugin/extension + the agent
    /// link) after a confirm prompt — the easy counterpart to Install.</summary>
    private async Task UninstallToolClicked(ToolDef tool)
    {
        // Owned dialog — an unparented ShowDialog routinely opens *behind* the
        // app window, leaving the Remove button dead until an alt-tab reveals
        // the prompt that's been waiting the whole time.
        if (!await ConfirmDialog(
            "Remove " + tool.Name + "?",
            "This removes Alrolio's " + tool.Name + " hooks and its agent link on this machine. Captures already sent are unaffected, and you can re-add it anytime."))
            return;

        // The Remove button is disabled until the cards are rebuilt, or until a failure lets the
        // user try again.
        if (_uninstallButtons.TryGetValue(tool.Profile, out var removeBtn))
            removeBtn.IsEnabled = false;
        // Progress is shown before the removal starts; the card may be rebuilt after it.
        SetMsg(tool.Profile, "Removing…", false);
        // SetMsg posts; let the message land on this card before the rebuild below replaces it.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        // Any exception from the removal or the profile delete lands in the catch, which shows it
        // and re-enables Remove.
        try
        {
            // Cursor and Copilot are removed through the bundled hook executable; other tools go
            // through HookInstaller. Both run off the UI thread.
            var ok = await Task.Run(() => tool.Profile switch
            {
                "cursor" => InvokeBundledHook("--uninstall-cursor"),
                "copilot" => InvokeBundledHook("--uninstall-copilot"),
                _ => HookInstaller.Uninstall(tool.Profile),
            });
            // A failed hook removal keeps the profile, so the card does not claim "Not set up"
            // while hooks remain, and Remove can be tried again.
            if (!ok)
            {
                SetMsg(tool.Profile, "Hook removal failed — see Troubleshoot.", true);
                if (removeBtn is not null) removeBtn.IsEnabled = true;
                return;
            }
            // The profile is deleted only once hooks are gone. The rebuild then shows "Not set up"
            // and Install, and the pill is redrawn from the existing cached results; no new check
            // runs.
            ConfigWriter.Remove(tool.Profile);
            BuildToolCards();
            UpdateHealthPill();
        }
        catch (Exception ex)
        {
            SetMsg(tool.Profile, "Error: " + ex.Message, true);
            if (removeBtn is not null) removeBtn.IsEnabled = true;
        }
    }

    /// <summary>Owned confirmation dialog, parented to the main window.
    /// An unowned ShowDialog(null) routinely lands *behind* the app window,
    /// silently blocking its own ShowDialog await — clicking Remove would
    /// appear to do nothing indefinitely. Window.Closed standing in as the
    /// titlebar-X fallback means the await can never hang, even then.</summary>
    private async Task<bool> ConfirmDialog(string title, string message)
    {
        // With no host window there is nothing to own the dialog, so the answer is false and the
        // caller skips the removal.
        if (TopLevel.GetTopLevel(this) is Window mainWindow)
        {
            // The completion source carries the answer separately from ShowDialog; TrySetResult
            // keeps whichever result arrives first.
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new Window
            {
                Title = title,
                Width = 420,
                Height = 190,
                Background = new SolidColorBrush(Color.FromRgb(0x11, 0x12, 0x1c)),
                CanResize = false,
            };
            var noButton = new Button
            {
                Content = "Cancel",
                Classes = { "pill", "ghost" },
            };
            var yesButton = new Button
            {
                Content = "Remove",
                Classes = { "pill" },
            };
            var panel = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 15, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = new SolidColorBrush(Text) },
                    new TextBlock { Text = message, FontSize = 12, Foreground = new SolidColorBrush(Muted), TextWrapping = TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { noButton, yesButton },
                    },
                },
            };
            noButton.Click += (_, _) => { tcs.TrySetResult(false); dialog.Close(); };
            yesButton.Click += (_, _) => { tcs.TrySetResult(true); dialog.Close(); };
            dialog.Content = panel;
            // Covers closing from the titlebar, where nothing has set a result yet, so the answer
            // is false. After a button click this finds the task already done and changes nothing,
            // so Remove still yields true.
            dialog.Closed += (_, _) => tcs.TrySetResult(false);
            // Shown owned by the main window and awaited until it closes; by then the completion
            // source is always set, so the next await returns at once.
            await dialog.ShowDialog(mainWindow);
            return await tcs.Task;
        }

        return false;
    }

    /// <summary>Runs the install flow: optional inline agent creation, hook
    /// key mint, profile write, hook configuration and a single in-process
    /// health check.</summary>
    private async Task InstallToolClicked(ToolDef tool)
    {
        // Indexers, not TryGetValue: these entries exist on every interactive card, and only
        // interactive cards have an Install button that can call this.
        var picker = _agentPickers[tool.Profile];
        var installBtn = _installButtons[tool.Profile];

        // Resolve selection to a slug
        var selectedTag = (picker.SelectedItem as ComboBoxItem)?.Tag as string;
        // No selection, SelectedIndex -1, gives a null tag and stops here.
        if (string.IsNullOrEmpty(selectedTag))
        {
            SetMsg(tool.Profile, "Pick an agent.", true);
            return;
        }

        string agentSlug = selectedTag;

        // If "+ Create new agent…" -> prompt for a name and create it
        if (selectedTag == "__create__")
        {
            var name = await PromptForAgentName(tool);
            // Cancel, closing the dialog, or a blank name ends the flow with no message and the
            // button untouched.
            if (string.IsNullOrWhiteSpace(name)) return;
            SetMsg(tool.Profile, $"Creating agent \"{name}\"…", false);
            installBtn.IsEnabled = false;
            // An empty slug from the create call is treated as failure.
            agentSlug = await WaxCli.CreateAgent(_connectApiUrl, _connectApiKey, name, tool.Profile);
            if (string.IsNullOrEmpty(agentSlug))
            {
                SetMsg(tool.Profile, "Failed to create agent.", true);
                installBtn.IsEnabled = true;
                return;
            }
            // The list is refetched so the new agent appears in the pickers when the cards are
            // rebuilt after the install.
            _cachedAgents = await WaxCli.ListAgents(_connectApiUrl, _connectApiKey);
        }

        installBtn.IsEnabled = false;
        SetMsg(tool.Profile, "Installing…", false);
        try
        {
            // Transparently repair a missing/partial install.
            if (HookInstaller.BundledHookPath() == null)
            {
                SetMsg(tool.Profile, "Repairing install (restoring wax-hook.exe)…", false);
                // The repair runs off the UI thread; if it reports false, the install stops with
                // the button re-enabled.
                if (!await Task.Run(HookInstaller.TryRepairMissingFiles))
                {
                    SetMsg(tool.Profile, "wax-hook.exe missing and auto-repair didn't complete. Re-push the Alrolio MSI (an update restores it).", true);
                    installBtn.IsEnabled = true;
                    return;
                }
            }

            SetMsg(tool.Profile, "Minting hook key for this machine…", false);
            // For example, a machine named DESK1 gives the key label "DESK1 (<tool name>)".
            var host = System.Environment.MachineName;
            var apiKey = await WaxCli.MintHookKey(
                _connectApiUrl, _connectApiKey, agentSlug,
                $"{host} ({tool.Name})", tool.Profile);
            if (string.IsNullOrEmpty(apiKey))
            {
                SetMsg(tool.Profile, "Failed to mint hook key. Check Troubleshoot.", true);
                installBtn.IsEnabled = true;
                return;
            }

            // The profile is written before the hooks are configured; a failed hook install takes
            // it out again, so the card does not read Connected.
            ConfigWriter.Merge(tool.Profile, apiKey, _connectApiUrl, agentSlug);
            // On Windows the same values also go to the machine-level config writer; its result is
            // not checked.
            if (OperatingSystem.IsWindows())
                MachineConfigWriter.TryMerge(tool.Profile, apiKey, _connectApiUrl, agentSlug);

            SetMsg(tool.Profile, "Configuring hooks…", false);
            // Mirrors the removal switch: the "cursor" and "copilot" profiles use the bundled
            // executable's install flags, the rest go through HookInstaller with true as the
            // second argument.
            var ok = await Task.Run(() => tool.Profile switch
            {
                "cursor" => InvokeBundledHook("--install-cursor"),
                "copilot" => InvokeBundledHook("--install-copilot"),
                _ => HookInstaller.Install(tool.Profile, true),
            });
            if (!ok)
            {
                // Only the per-user profile is taken out here, and the flow stops before the
                // health check.
                ConfigWriter.Remove(tool.Profile);
                SetMsg(tool.Profile, "Hook install failed — see Troubleshoot.", true);
                installBtn.IsEnabled = true;
                return;
            }

            // Single in-process health check.
            SetMsg(tool.Profile, "Running health check…", false);
            // The results replace _cachedDoctor, so the header pill redrawn below shows this
            // tool's check rather than the startup one.
            var results = await HealthCheck.RunChecks(tool.Profile);
            _cachedDoctor = results.Select(r => new DoctorResult(r.Name, r.Ok, r.Detail, r.Hint, r.Fixed)).ToList();
            var issues = results.Count(r => !r.Ok);
            // Cursor and Copilot are named; the other tools' hooks live in Claude Code CLI's settings.
            var restart = tool.Profile is "cursor" or "copilot" ? tool.Name : "Claude Code CLI";
            // Two failed checks, for example, give "Installed but 2 issue(s) — see Troubleshoot.";
            // isError is false either way, so both show in the accent colour. The message is
            // posted, and the synchronous rebuild below runs first, so it lands on the new card's
            // label.
            SetMsg(tool.Profile, issues == 0 ? $"✓ Connected. Restart {restart} to ship events." : $"Installed but {issues} issue(s) — see Troubleshoot.", false);

            // Refresh card to show installed state, switch to Reinstall
            BuildToolCards();
            UpdateHealthPill();
        }
        catch (Exception ex)
        {
            // Exceptions from any step, the network calls included, end here; the finally
            // re-enables the button.
            SetMsg(tool.Profile, "Error: " + ex.Message, true);
        }
        finally
        {
            // After a completed rebuild this button belongs to the discarded card; the new card's
            // button starts enabled anyway.
            installBtn.IsEnabled = true;
        }
    }

    /// <summary>Owned, styled prompt for a new agent's name. Owned for the
    /// same reason ConfirmDialog's comment explains — unowned modals routinely
    /// land behind the app window and strand their own caller's await. The
    /// titlebar X / our Cancel all resolve to null.</summary>
    private async Task<string?> PromptForAgentName(ToolDef tool)
    {
        // Without a host window no prompt is shown and null comes back, which InstallToolClicked
        // treats as a cancel.
        if (TopLevel.GetTopLevel(this) is not Window mainWindow)
            return null;

        var tcs = new TaskCompletionSource<string?>();
        var dialog = new Window
        {
            Title = "Create new agent",
            Width = 420,
            Height = 200,
            Background = new SolidColorBrush(Color.FromRgb(0x11, 0x12, 0x1c)),
            CanResize = false,
        };
        var input = new TextBox
        {
            Classes = { "keyfield" },
            PlaceholderText = $"e.g. Sam's {tool.Name}",
        };
        var cancelButton = new Button { Content = "Cancel", Classes = { "pill", "ghost" } };
        var createButton = new Button { Content = "Create", Classes = { "pill" } };

        cancelButton.Click += (_, _) => { tcs.TrySetResult(null); dialog.Close(); };
        // Create returns the text as typed, untrimmed and possibly empty or null; the caller
        // rejects blank names.
        createButton.Click += (_, _) => { tcs.TrySetResult(input.Text); dialog.Close(); };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Name this agent", FontSize = 15, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = new SolidColorBrush(Text) },
                new TextBlock { Text = $"It'll be linked to {tool.Name} events from this machine.", FontSize = 12, Foreground = new SolidColorBrush(Muted), TextWrapping = TextWrapping.Wrap },
                input,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancelButton, createButton },
                },
            },
        };

        // Same first-result-wins pattern as ConfirmDialog: a titlebar close yields null, and after
        // Create or Cancel this call changes nothing.
        dialog.Closed += (_, _) => tcs.TrySetResult(null);

        await dialog.ShowDialog(mainWindow);
        return await tcs.Task;
    }

    /// <summary>
    /// Runs the bundled hook executable hidden with a single flag and reports success only for exit
    /// code 0. A missing executable, a failed start or any exception gives false.
    /// </summary>
    private static bool InvokeBundledHook(string flag)
    {
        var exe = HookInstaller.BundledHookPath();
        if (exe is null) return false;
        try
        {
            var psi = new ProcessStartInfo(exe, flag)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // The using disposes the process handle when the method returns, on every path.
            using var p = Process.Start(psi);
            if (p is null) return false;
            // Both pipes are drained, so a chatty hook never blocks on a full pipe.
            _ = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // An 8-second cap. A hook still running after that is killed and treated as a failure.
            if (!p.WaitForExit(8000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
            }
            // Right after a timeout kill the process may not have exited yet; then HasExited is
            // false and so is the result.
            return p.HasExited && p.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Text uses the Danger colour for errors and Accent otherwise; this class never shows a card
    /// message in the muted colour.
    /// </summary>
    private void SetMsg(string profile, string text, bool isError)
    {
        // Posted so it works from any thread. A profile with no message label, such as a managed
        // card, is ignored. The label is looked up when the post runs, so a message posted before
        // BuildToolCards lands on the rebuilt card.
        Dispatcher.UIThread.Post(() =>
        {
            if (_messageLabels.TryGetValue(profile, out var label))
            {
                label.Text = text;
                label.Foreground = new SolidColorBrush(isError ? Danger : Accent);
            }
        });
    }

    /// <summary>
    /// Started from the constructor without being awaited. If the bundled hook executable is
    /// missing it skips the check and leaves _cachedDoctor null.
    /// </summary>
    private async Task RunDoctorInBackground()
    {
        if (HookInstaller.BundledHookPath() is null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Sign-in state is read when the post runs, not when it was queued.
                HealthLabel.Text = IsSignedIn ? "wax-hook.exe missing — reinstall the MSI" : "Sign in to get started";
                HealthDot.Fill = new SolidColorBrush(Muted);
            });
            return;
        }

        // Checks the first configured profile, or the default "claude-code" key when none is
        // configured.
        var existingProfile = InstallStatusReader.Detect().ConfiguredProfiles.FirstOrDefault() ?? "claude-code";
        var results = await HealthCheck.RunChecks(existingProfile);
        _cachedDoctor = results.Select(r => new DoctorResult(r.Name, r.Ok, r.Detail, r.Hint, r.Fixed)).ToList();
        // Posted because the continuation after the await may not be on the UI thread, and
        // UpdateHealthPill changes controls.
        Dispatcher.UIThread.Post(UpdateHealthPill);
    }

    /// <summary>
    /// Maps the cached results onto the header: muted while none exist, accent for zero failures,
    /// warning otherwise.
    /// </summary>
    private void UpdateHealthPill()
    {
        if (_cachedDoctor is null)
        {
            HealthLabel.Text = IsSignedIn ? "Running health check…" : "Sign in to get started";
            HealthDot.Fill = new SolidColorBrush(Muted);
            return;
        }
        var issues = _cachedDoctor.Count(r => !r.Ok);
        if (issues == 0)
        {
            HealthLabel.Text = "All systems go — events are flowing";
            HealthDot.Fill = new SolidColorBrush(Accent);
        }
        else
        {
            // Plural by count: 1 gives "1 issue detected", 3 gives "3 issues detected".
            HealthLabel.Text = $"{issues} issue{(issues == 1 ? "" : "s")} detected — open Troubleshoot";
            HealthDot.Fill = new SolidColorBrush(Warning);
        }
    }
}
