/*
 * An Avalonia panel that shows live status for a Windows service, a policy bridge and traffic
 * interception, and lets the user install, start, stop or uninstall the service and toggle
 * capture. Render rebuilds every label, brush and button state from the ServiceManager's current
 * state, the PolicyBridge and a fresh read of the capture policy. It runs when the panel becomes
 * visible, every two seconds once OnVisible has started the poll timer, on each service
 * StateChanged (posted to the UI thread), and before and after each button action. A shared busy
 * flag greys out action buttons while an async handler awaits; each handler sets it, renders,
 * awaits, then clears it and renders again in finally.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Alrolio.NetworkMonitor.Shared;
using BrabeRio.Services;

namespace BrabeRio;

/// <summary>
/// Network Monitor panel — install/start/stop the AlrolioNetworkMonitor
/// Windows service and show a live status for:
///   1. The service (SCM-reported).
///   2. The policy bridge (reading ~/.alrolio/policy.json and mirroring
///      it to ProgramData).
///   3. AI traffic interception.
/// </summary>
public partial class NetworkMonitorPanel : UserControl
{
    /// <summary>
    /// Shared by all instances: Accent marks running or on, Warning marks transitional or stopped,
    /// Muted marks off or unavailable, and Danger marks errors.
    /// </summary>
    private static readonly IBrush Accent  = new SolidColorBrush(Color.FromRgb(82, 254, 202));
    private static readonly IBrush Warning = new SolidColorBrush(Color.FromRgb(255, 153, 51));
    private static readonly IBrush Muted   = new SolidColorBrush(Color.FromRgb(115, 115, 122));
    private static readonly IBrush Danger  = new SolidColorBrush(Color.FromRgb(204, 68, 68));

    /// <summary>
    /// Null off Windows; every service-dependent label and button checks for null and falls back to
    /// an unsupported or disabled state.
    /// </summary>
    private readonly ServiceManager? _service;
    private readonly PolicyBridge _bridge = new();
    /// <summary>
    /// Stays null until the first OnVisible, so it also serves as the flag that the bridge has
    /// already been started.
    /// </summary>
    private DispatcherTimer? _bridgePoll;
    /// <summary>
    /// True while a handler awaits; Render ANDs it into the enabled state of the action buttons so
    /// clicks cannot overlap.
    /// </summary>
    private bool _busy;

    public NetworkMonitorPanel()
    {
        InitializeComponent();
        // CreateServiceManager is marked Windows-only, so it is reached only behind this runtime
        // check.
        if (OperatingSystem.IsWindows())
        {
            _service = CreateServiceManager();
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private ServiceManager CreateServiceManager()
    {
        var sm = new ServiceManager();
        // StateChanged may be raised off the UI thread, and controls must be touched on it, so
        // Render is posted there.
        sm.StateChanged += _ => Dispatcher.UIThread.Post(Render);
        return sm;
    }

    /// <summary>Called each time the Network panel becomes visible.</summary>
    public void OnVisible()
    {
        // Only the first call starts the bridge and the two-second re-render timer; later calls
        // just refresh the service and render.
        if (_bridgePoll is null)
        {
            _bridge.Start();
            _bridgePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _bridgePoll.Tick += (_, _) => Render();
            _bridgePoll.Start();
        }
        // Render runs right away with whatever state is current; any change the refresh reports
        // through StateChanged triggers another posted Render.
        _service?.Refresh();
        Render();
    }

    private void Render()
    {
        (string serviceText, IBrush serviceBrush) = ServiceLabel();
        ServiceStatusText.Text = serviceText;
        ServiceStatusText.Foreground = serviceBrush;
        ServiceDot.Fill = serviceBrush;

        (string bridgeText, IBrush bridgeBrush) = BridgeLabel();
        BridgeStatusText.Text = bridgeText;
        BridgeStatusText.Foreground = bridgeBrush;
        BridgeDot.Fill = bridgeBrush;

        RenderInterception();

        PrimaryButton.Content = PrimaryButtonTitle();
        // The button is disabled both during an action and in states where OnPrimary has nothing
        // to do.
        PrimaryButton.IsEnabled = !_busy && PrimaryButtonEnabled();
        // Stop and Uninstall are shown only once the service exists; with no service manager the
        // pattern test is false and the row stays hidden.
        SecondaryActions.IsVisible = _service?.Current is ServiceManager.State.Installed
            or ServiceManager.State.Active;
        StopButton.IsEnabled = _service?.Current == ServiceManager.State.Active && !_busy;
        // Gated only by the busy flag, since the row holding it is already hidden when there is
        // nothing to uninstall.
        UninstallButton.IsEnabled = !_busy;

        HintText.Text = HintMessage();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void RenderInterception()
    {
        // On other platforms only the status text, dot and toggle are set, and the remaining
        // interception rows keep their markup values.
        if (!OperatingSystem.IsWindows())
        {
            InterceptionStatusText.Text = "Not supported";
            InterceptionDot.Fill = Muted;
            InterceptionButton.IsEnabled = false;
            return;
        }

        var state = CapturePolicyWriter.Read();
        bool enabled = state.Enabled;
        // One host gives "On — 1 host"; three give "On — 3 hosts".
        InterceptionStatusText.Text = enabled ? $"On — {state.Hosts.Count} host{(state.Hosts.Count == 1 ? "" : "s")}" : "Off";
        InterceptionStatusText.Foreground = enabled ? Accent : Muted;
        InterceptionDot.Fill = enabled ? Accent : Muted;
        InterceptionButton.Content = enabled ? "Disable Interception" : "Enable Interception";

        // Toggle button gating: only when the monitor service is running.
        InterceptionButton.IsEnabled = !_busy && _service?.Current == ServiceManager.State.Active;

        // The hint goes back to the markup's muted colour after a failure message.
        InterceptionHintText.Foreground = Muted;
        InterceptionHintText.Text = enabled
            ? "Capturing AI traffic. Bodies are DLP'd on-device before upload — credentials, emails, and high-entropy tokens are redacted."
            : "Layer-0 capture is off. Enabling will terminate TLS for AI hosts only and DLP request/response bodies on-device before upload.";

        if (enabled)
        {
            BodiesMark.Text = "✓";
            BodiesMark.Foreground = Accent;
            BodiesText.Text = "Request / response bodies — DLP'd on-device, redacted post uploaded";
            // A new light brush is built on each render for the enabled text colour.
            BodiesText.Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 236));
            TlsMark.Text = "✓";
            TlsMark.Foreground = Accent;
            TlsText.Text = "TLS terminated for catalog AI hosts only (banking, mail, etc. pass through untouched)";
            TlsText.Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 236));
        }
        else
        {
            BodiesMark.Text = "✗";
            BodiesMark.Foreground = Muted;
            BodiesText.Text = "Request / response bodies — never decrypted";
            BodiesText.Foreground = Muted;
            TlsMark.Text = "✗";
            TlsMark.Foreground = Muted;
            TlsText.Text = "TLS interception — no certificates installed";
            TlsText.Foreground = Muted;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async void OnToggleInterception(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Prevents a second click from starting a write while one is in progress.
        if (_busy) return;
        _busy = true;
        Render();
        try
        {
            // The policy is read again instead of trusting the rendered label, so the toggle flips
            // whatever is currently on disk.
            var current = CapturePolicyWriter.Read();
            bool wantEnabled = !current.Enabled;

            // A false result shows the failure text; the early return still runs the finally
            // block.
            if (!CapturePolicyWriter.TrySet(wantEnabled))
            {
                InterceptionHintText.Text = "Failed to write %PROGRAMDATA%\\Alrolio\\config — check ACLs.";
                InterceptionHintText.Foreground = Danger;
                // The same brief delay as on success, so the failure is readable before the re-render.
                await System.Threading.Tasks.Task.Delay(800);
                return;
            }

            InterceptionHintText.Text = wantEnabled
                ? "Wrote capture policy. CaptureWorker will pick up the change within 30s."
                : "Wrote capture policy. CaptureWorker will stop the proxy within 30s.";

            // Brief delay before re-render so the message is readable.
            await System.Threading.Tasks.Task.Delay(800);
        }
        finally
        {
            // The Render here resets the hint text and colour from the policy state, so either
            // message is visible only during the delay.
            _busy = false;
            Render();
        }
    }

    private (string text, IBrush brush) ServiceLabel()
    {
        if (_service is null) return ("Unsupported (not Windows)", Muted);
        return _service.Current switch
        {
            ServiceManager.State.NotInstalled => ("Not installed", Muted),
            ServiceManager.State.Installing   => ("Installing…", Warning),
            ServiceManager.State.Installed    => ("Installed (stopped)", Warning),
            ServiceManager.State.Active       => ("Running", Accent),
            ServiceManager.State.Error        => ("Error: " + _service.LastError, Danger),
            _ => ("Unknown", Muted),
        };
    }

    private (string text, IBrush brush) BridgeLabel()
    {
        // Precedence: a missing user policy file outranks a bridge error, which outranks the
        // active or idle state.
        if (!System.IO.File.Exists(PolicyPaths.UserHomePolicyPath))
        {
            return ("Waiting for ~/.alrolio/policy.json", Muted);
        }
        if (_bridge.LastError is not null)
        {
            return ("Error: " + _bridge.LastError, Danger);
        }
        return _bridge.IsActive
            ? ("Mirroring to ProgramData", Accent)
            : ("Idle", Muted);
    }

    private string PrimaryButtonTitle()
    {
        // Error shows Retry, and OnPrimary treats Error as another install attempt.
        if (_service is null) return "Unavailable";
        return _service.Current switch
        {
            ServiceManager.State.NotInstalled => "Install Service",
            ServiceManager.State.Installing   => "Installing…",
            ServiceManager.State.Installed    => "Start Monitoring",
            ServiceManager.State.Active       => "Monitoring Active",
            ServiceManager.State.Error        => "Retry",
            _                                 => "Install Service",
        };
    }

    /// <summary>
    /// The enabled states match the cases OnPrimary acts on: NotInstalled and Error install,
    /// Installed starts.
    /// </summary>
    private bool PrimaryButtonEnabled()
    {
        if (_service is null) return false;
        return _service.Current switch
        {
            ServiceManager.State.NotInstalled => true,
            ServiceManager.State.Installed    => true,
            ServiceManager.State.Error        => true,
            _ => false, // Installing or Active
        };
    }

    private string HintMessage()
    {
        if (_service is null) return "The Network Monitor only runs on Windows.";
        return _service.Current switch
        {
            ServiceManager.State.NotInstalled => "Approve the UAC prompt to register the AlrolioNetworkMonitor Windows service.",
            ServiceManager.State.Installing   => "Waiting for the SCM to confirm installation…",
            ServiceManager.State.Installed    => "Service is registered but stopped. Click Start to begin observing flows.",
            ServiceManager.State.Active       => "Streaming flow events to the controlplane. Open /insights/gap-analysis to see them.",
            ServiceManager.State.Error        => "Last error: " + _service.LastError,
            _                                 => string.Empty,
        };
    }

    private async void OnPrimary(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_service is null) return;
        _busy = true;
        Render();
        try
        {
            // The state is read at click time; Installing and Active fall to the default case and
            // do nothing.
            switch (_service.Current)
            {
                case ServiceManager.State.NotInstalled:
                case ServiceManager.State.Error:
                {
                    // The binary path is needed only for an install, so the search happens only
                    // here.
                    string? svcPath = ResolveServiceBinary();
                    if (svcPath is null)
                    {
                        HintText.Text = "AlrolioNetworkMonitor.exe not found. Install the Alrolio MSI to drop the service binary, then return here.";
                        return;
                    }
                    await _service.Install(svcPath);
                    break;
                }
                case ServiceManager.State.Installed:
                {
                    await _service.Start();
                    break;
                }
                default: break;
            }
        }
        finally
        {
            _busy = false;
            Render();
        }
    }

    private async void OnStop(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_service is null) return;
        _busy = true;
        Render();
        // The finally block restores the buttons even if Stop throws.
        try { await _service.Stop(); }
        finally { _busy = false; Render(); }
    }

    private async void OnUninstall(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_service is null) return;
        _busy = true;
        Render();
        // The finally block restores the buttons even if Uninstall throws.
        try { await _service.Uninstall(); }
        finally { _busy = false; Render(); }
    }

    /// <summary>
    /// Locate AlrolioNetworkMonitor.exe: the default binary path first, then
    /// next to this executable, then the repo's build output.
    /// </summary>
    private static string? ResolveServiceBinary()
    {
        // The first path that exists wins, in the order listed below.
        string installed = ServiceManager.DefaultBinaryPath;
        if (System.IO.File.Exists(installed)) return installed;

        // Side-by-side fallback.
        string sibling = System.IO.Path.Combine(AppContext.BaseDirectory, "AlrolioNetworkMonitor.exe");
        if (System.IO.File.Exists(sibling)) return sibling;

        // Repo layout fallback.
        const string config = "Release";
        // GetFullPath collapses the five ".." segments into an absolute path before the existence
        // check.
        string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..",
            "windows", "AlrolioNetworkMonitor", "bin", config, "net10.0-windows",
            "AlrolioNetworkMonitor.exe"));
        // Null makes OnPrimary show the missing-binary hint rather than call Install.
        return System.IO.File.Exists(path) ? path : null;
    }
}
