using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BrabeRio.Services;

namespace BrabeRio;

public partial class App : Application
{
    /// <summary>
    /// Brings the main window forward. Program invokes it when a second launch forwards a
    /// message to this instance.
    /// </summary>
    public static Action? RequestActivate { get; set; }

    /// <summary>One catalog syncer for the whole process; CatalogPanel subscribes to it.</summary>
    public static CatalogSyncer CatalogSyncer { get; } = new();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            RequestActivate = () =>
            {
                // A minimised window is restored before it is raised, or Activate leaves it hidden.
                if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                    window.WindowState = Avalonia.Controls.WindowState.Normal;
                window.Activate();
            };
        }

        // The periodic catalog fetch runs only where the rest of the sync surface is wired.
        if (OperatingSystem.IsWindows())
            CatalogSyncer.Start();

        base.OnFrameworkInitializationCompleted();
    }
}
