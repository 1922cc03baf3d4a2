using System;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Runtime.Versioning;

namespace BrabeRio.Services;

/// <summary>
/// Keep long-running daemons in sync with freshly-installed daemon binaries.
/// A service survives upgrades, but the daemon process it hosts keeps executing its OLD
/// in-memory image after the exe on disk has been replaced. To detect this, each daemon's
/// binary last-write time (UTC, ISO-8601 "O") is stamped in the current user's
/// <c>%LOCALAPPDATA%\Waxell\daemon-stamps\</c>. When a binary's current on-disk mtime has moved
/// at least one second past its stamp, the service is restarted and the new mtime re-stamped.
/// A daemon without a stamp is only baselined.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DaemonStamps
{
    /// <summary>
    /// One per daemon this installer knows how to heal: its service name and binary location.
    /// A path that is not present on disk is silently skipped.
    /// </summary>
    public sealed record DaemonInfo(string ServiceName, string BinaryPath);

    public static DaemonInfo[] Daemons()
    {
        string networkMonitorExe = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Alrolio", "Service", "AlrolioNetworkMonitor.exe");
        string coworkWatcherExe = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Alrolio", "Cowork", "AlrolioCoworkWatcher.exe");
        return new[]
        {
            new DaemonInfo("AlrolioNetworkMonitor", networkMonitorExe),
            new DaemonInfo("AlrolioCoworkWatcher", coworkWatcherExe),
        };
    }

    /// <summary>
    /// Per-user (current %LOCALAPPDATA%) directory holding one `{ServiceName}.mtime` stamp
    /// per daemon: the ISO-8601 ("O") UTC mtime the daemon's binary had the last time it was
    /// baselined or restarted. Lives under the user's own profile (not %PROGRAMDATA%) so a
    /// second user's stamp write/compare cannot touch the first user's baseline.
    /// </summary>
    public static readonly string StampDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Alrolio", "daemon-stamps");

    /// <summary>
    /// Reads each daemon's current on-disk mtime and compares it against the stamp.
    /// Without a stamp, the current mtime is recorded as baseline. When the binary is at least
    /// one second newer than the stamp, the service is restarted and, if that succeeded,
    /// re-stamped to the current mtime.
    /// </summary>
    /// <returns><c>true</c> if at least one daemon was actually restarted.</returns>
    public static bool RestartIfBinaryDrifted()
    {
        // If the stamp directory cannot be created, no daemon is compared or restarted, and the
        // caller sees false, the same as "nothing restarted".
        try { Directory.CreateDirectory(StampDir); } catch { return false; }
        bool restarted = false;

        foreach (DaemonInfo d in Daemons())
        {
            if (!File.Exists(d.BinaryPath))
                continue; // daemon not installed

            string stamp = Path.Combine(StampDir, d.ServiceName + ".mtime");
            DateTime? stamped = null;
            if (File.Exists(stamp))
            {
                try
                {
                    // RoundtripKind keeps the UTC kind written by the "O" format, so the
                    // subtraction below compares UTC with UTC. An unreadable or unparsable stamp
                    // leaves stamped null, so the daemon is re-baselined rather than restarted.
                    if (DateTime.TryParse(File.ReadAllText(stamp).Trim(), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsed))
                        stamped = parsed;
                }
                catch { /* best-effort */ }
            }

            DateTime current;
            try { current = File.GetLastWriteTimeUtc(d.BinaryPath); }
            catch { continue; }

            // The one-second floor ignores sub-second mtime jitter. For example, a stamp of
            // 10:00:00.4 and a current mtime of 10:00:01.2 differ by 0.8 s, so there is no
            // restart. A binary older than its stamp gives a negative difference and never
            // triggers a restart.
            bool isUpgraded = stamped.HasValue && current - stamped.Value >= TimeSpan.FromSeconds(1);

            // No baseline yet: record the current mtime without restarting.
            if (!stamped.HasValue)
            {
                WriteStamp(stamp, current);
            }
            else if (isUpgraded && RestartService(d.ServiceName))
            {
                restarted = true;
                // Re-stamp only after a successful restart, so a failed restart is tried again on
                // the next run.
                WriteStamp(stamp, current);
            }
        }

        return restarted;
    }

    private static void WriteStamp(string path, DateTime mtime)
    {
        try { File.WriteAllText(path, mtime.ToString("O")); }
        catch { /* best-effort */ }
    }

    private static bool RestartService(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            ServiceControllerStatus status = sc.Status;
            // Only a running or start-pending service is stopped first. A stopped or paused
            // service goes straight to Start.
            if (status == ServiceControllerStatus.Running || status == ServiceControllerStatus.StartPending)
            {
                sc.Stop();
                // A wait that exceeds 15 s throws, and the catch-all below turns that into false.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            return true;
        }
        catch (InvalidOperationException)
        {
            // Raised when the service does not exist or cannot be controlled from this account.
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }
}
