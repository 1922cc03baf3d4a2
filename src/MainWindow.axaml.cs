/*
 * Code-behind for the main window: the constructor loads the XAML, shows the assembly version,
 * starts the auto-installer on Windows and syncs the break-glass controls with the stored
 * suppression state. The break-glass handler turns suppression on and deactivates the user proxy
 * and environment. The re-enable handler only clears suppression. Both end by calling
 * RefreshBreakGlassUi so the buttons match the new state. Eight tab handlers pass fixed indices
 * 0–7 to SelectTab, which hides every panel and then shows one.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionLabel.Text = ver is null ? "v?" : $"v{ver.Major}.{ver.Minor}.{ver.Build}";

        // The auto-installer runs only on Windows and is started once, per window construction.
        if (OperatingSystem.IsWindows()) Services.AutoInstaller.Start();

        // Reflect any pre-existing break-glass state on open.
        RefreshBreakGlassUi();
    }

    // Break-glass handlers are Windows-only — CaptureSuppress is a Windows-only
    // type, so these must never execute on another OS.
    private void OnBreakGlass(object? sender, RoutedEventArgs e)
    {
        // This guard keeps every Windows-only call below off other operating systems; removing it
        // would reach types that exist only on Windows.
        if (!OperatingSystem.IsWindows()) return;
        // Suppression is recorded before the proxy and environment are turned off, so the refresh
        // at the end sees the suppressed state.
        Services.CaptureSuppress.Suppress();
        UserProxy.Deactivate();
        // The port the auto-install loop's environment activator turns the capture env on with.
        UserEnv.Deactivate(Services.EnvActivator.ProxyPort);
        RefreshBreakGlassUi();
    }

    private void OnReenableCapture(object? sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows()) return;
        // This clears suppression only; it does not reactivate the user proxy or environment
        // turned off by OnBreakGlass.
        Services.CaptureSuppress.Clear();
        RefreshBreakGlassUi();
    }

    private void RefreshBreakGlassUi()
    {
        if (!OperatingSystem.IsWindows()) return;
        // When suppressed, the break-glass button is hidden, re-enable is shown and the status
        // explains why; otherwise the status text is empty.
        bool suppressed = Services.CaptureSuppress.IsSuppressed();
        BreakGlassBtn.IsVisible = !suppressed;
        ReenableBtn.IsVisible = suppressed;
        BreakGlassStatus.Text = suppressed
            ? "Capture disabled on this machine for you — AI tools go direct. Re-enable when ready."
            : "";
    }

    /// <summary>
    /// Each index here must match a case in SelectTab's switch.
    /// </summary>
    private void OnSelectSetup(object? sender, RoutedEventArgs e) => SelectTab(0);
    private void OnSelectNetworkMonitor(object? sender, RoutedEventArgs e) => SelectTab(1);
    private void OnSelectGuard(object? sender, RoutedEventArgs e) => SelectTab(2);
    private void OnSelectCatalog(object? sender, RoutedEventArgs e) => SelectTab(3);
    private void OnSelectCaptures(object? sender, RoutedEventArgs e) => SelectTab(4);
    private void OnSelectActivity(object? sender, RoutedEventArgs e) => SelectTab(5);
    private void OnSelectHooks(object? sender, RoutedEventArgs e) => SelectTab(6);
    private void OnSelectTroubleshoot(object? sender, RoutedEventArgs e) => SelectTab(7);

    /// <summary>
    /// For an index outside 0–7, every panel stays hidden and no tab button is selected.
    /// </summary>
    private void SelectTab(int idx)
    {
        SetupTabBtn.Classes.Remove("selected");
        NetworkMonitorTabBtn.Classes.Remove("selected");
        GuardTabBtn.Classes.Remove("selected");
        CatalogTabBtn.Classes.Remove("selected");
        CapturesTabBtn.Classes.Remove("selected");
        ActivityTabBtn.Classes.Remove("selected");
        HooksTabBtn.Classes.Remove("selected");
        TroubleshootTabBtn.Classes.Remove("selected");

        SetupPanelView.IsVisible = false;
        NetworkMonitorPanelView.IsVisible = false;
        GuardPanelView.IsVisible = false;
        CatalogPanelView.IsVisible = false;
        CapturesPanelView.IsVisible = false;
        ActivityPanelView.IsVisible = false;
        HooksPanelView.IsVisible = false;
        TroubleshootPanelView.IsVisible = false;

        // OnHidden runs on every switch away from these three panels, even when they were already
        // hidden, and before the new panel's OnVisible.
        if (idx != 4) CapturesPanelView.OnHidden();
        if (idx != 5) ActivityPanelView.OnHidden();
        if (idx != 6) HooksPanelView.OnHidden();

        switch (idx)
        {
            case 0:
                SetupTabBtn.Classes.Add("selected");
                SetupPanelView.IsVisible = true;
                break;
            case 1:
                NetworkMonitorTabBtn.Classes.Add("selected");
                NetworkMonitorPanelView.IsVisible = true;
                // NetworkMonitor and Troubleshoot get OnVisible when shown but no OnHidden call
                // when left.
                NetworkMonitorPanelView.OnVisible();
                break;
            case 2:
                GuardTabBtn.Classes.Add("selected");
                GuardPanelView.IsVisible = true;
                break;
            case 3:
                CatalogTabBtn.Classes.Add("selected");
                CatalogPanelView.IsVisible = true;
                break;
            case 4:
                CapturesTabBtn.Classes.Add("selected");
                CapturesPanelView.IsVisible = true;
                // OnVisible for Captures runs only on Windows, while its OnHidden above runs on
                // every OS.
                if (OperatingSystem.IsWindows()) CapturesPanelView.OnVisible();
                break;
            case 5:
                ActivityTabBtn.Classes.Add("selected");
                ActivityPanelView.IsVisible = true;
                ActivityPanelView.OnVisible();
                break;
            case 6:
                HooksTabBtn.Classes.Add("selected");
                HooksPanelView.IsVisible = true;
                HooksPanelView.OnVisible();
                break;
            case 7:
                TroubleshootTabBtn.Classes.Add("selected");
                TroubleshootPanelView.IsVisible = true;
                TroubleshootPanelView.OnVisible();
                break;
        }
    }
}
