using BrabeRio.Services;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Codex's machine-wide managed config, which an admin (or the service) uses to make
/// Codex run the wax-hook for every user. While it does, a per-user hook entry would
/// make the hook fire twice. Any OS.
/// </summary>
public static class CodexManagedConfig
{
    // %ProgramData%\OpenAI\Codex on Windows, /etc/codex elsewhere: where Codex reads
    // its administrator-managed settings.
    private static string ManagedConfigPath => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "OpenAI", "Codex", "managed_config.toml")
        : "/etc/codex/managed_config.toml";

    /// <summary>
    /// True when the managed config exists and one of its (uncommented) lines runs a
    /// live wax-hook. False when missing or unreadable.
    /// </summary>
    public static bool IsEnforcing()
    {
        try
        {
            var path = ManagedConfigPath;
            if (!File.Exists(path)) return false;
            var bundled = HookInstaller.BundledHookPath();
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                // A commented-out hook is not enforced.
                if (line.StartsWith('#')) continue;
                if (HookCommand.AnyLiveIn(line, bundled)) return true;
            }
            return false;
        }
        catch { return false; }
    }
}
