using Avalonia;
using System;

namespace BrabeRio;

class Program
{
    /// <summary>
    /// Process-wide singleton handle. Set in <see cref="Main"/> before Avalonia
    /// starts; null on non-Windows. The cross-instance message pipe is started
    /// (<see cref="Services.SingleInstance.StartListening"/>) right after the
    /// message handler is attached, before the UI starts.
    /// </summary>
    public static Services.SingleInstance? Singleton { get; private set; }

    /// <summary>The alrolio:// launch URL this process was cold-launched with,
    /// if any. Null when no URL-based launch.</summary>
    public static string? PendingColdLaunchUrl { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // `--auto-install` selects the headless background auto-install agent.
        // Named mutex (NOT the singleton pipe) so it never collides with a
        // visible app instance or the cold-launch pipe forwarding.
        bool autoInstall = false;
        foreach (var a in args)
        {
            if (a.Equals("--auto-install", StringComparison.OrdinalIgnoreCase)) autoInstall = true;
        }
        if (autoInstall && OperatingSystem.IsWindows())
        {
            bool acquired;
            // The mutex is created already owned; "Local\\" scopes it to the current session, so
            // one agent runs per signed-in session.
            var mutex = new System.Threading.Mutex(true, "Local\\dev.alrolio.autoinstall.singleton", out acquired);
            if (!acquired) return 0; // another auto-install agent already running

            try { Services.AutoInstaller.Start(); }
            catch (Exception ex) { try { Console.Error.WriteLine("--auto-install: " + ex.GetType().Name + ": " + ex.Message); } catch { } }

            // Parks the main thread forever so the process stays alive for the agent; a failed
            // Start still leaves the holder parked, which blocks a second agent.
            try { System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite); } catch { }
            // Keeps the mutex reachable for the life of the process so the ownership is not lost
            // to collection while the thread sleeps.
            GC.KeepAlive(mutex);
            return 0;
        }

        if (OperatingSystem.IsWindows())
        {
            Singleton = Services.SingleInstance.TryAcquireOrForward(args);
            if (Singleton == null)
            {
                // Another instance owns the pipe. TryAcquireOrForward has
                // already forwarded any alrolio:// URL to it. Exit cleanly
                // without spinning up our own Avalonia window.
                return 0;
            }

            // Register the alrolio:// scheme while we hold the singleton.
            Services.UrlSchemeRegistrar.EnsureRegistered();

            // Migrate legacy config enrollment into the credential store
            // before any tool launches.
            try { Services.CredentialStore.MigrateFromLegacyConfig(); } catch { }

            // Restart any daemon whose binary drifted from its stamped version
            // before anything is spawned.
            try { Services.DaemonStamps.RestartIfBinaryDrifted(); } catch { }

            // Cold launch: the process was started with a alrolio:// URL and we
            // won the single-instance race (nothing to forward to). The URL is
            // carried in argv; remember it so it can be handled once.
            foreach (var a in args)
            {
                // Only the first URL-looking argument is kept; later ones are ignored.
                if (a.StartsWith("alrolio://", StringComparison.OrdinalIgnoreCase))
                {
                    PendingColdLaunchUrl = a;
                    break;
                }
            }

            Singleton.MessageReceived += (msg) =>
            {
                // Messages arrive off the UI thread, so activation and sign-in handling are
                // marshalled onto the dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try { App.RequestActivate?.Invoke(); } catch { }
                    if (msg.StartsWith("alrolio://", StringComparison.OrdinalIgnoreCase))
                    {
                        // A malformed URL makes the Uri constructor throw; it is swallowed so one
                        // bad message cannot kill the listener.
                        try { Services.SignInFlow.Shared.Handle(new Uri(msg)); }
                        catch { }
                    }
                });
            };
            // Listening starts only after the handler is attached, so no forwarded message arrives
            // with no subscriber.
            Singleton.StartListening();
        }

        try
        {
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Runs even if Avalonia throws, releasing the singleton so a later launch can take it
            // over.
            Singleton?.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
