using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BrabeRio.Services;

/// <summary>
/// Registers alrolio:// for the current user, so the browser's sign-in callback opens this
/// executable with the URL as its argument.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UrlSchemeRegistrar
{
    // HKCU rather than HKLM: no elevation is needed, and each user's registration points at the
    // copy of the app they run.
    private const string KeyPath = @"Software\Classes\alrolio";

    /// <summary>
    /// Points alrolio:// at the running executable. Writes only when the registered command
    /// differs (first run, or the app moved). Fails quietly: the app runs without the scheme, only
    /// the browser's sign-in callback cannot reach it.
    /// </summary>
    public static void EnsureRegistered()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var command = $"\"{exe}\" \"%1\"";

            using (var existing = Registry.CurrentUser.OpenSubKey(KeyPath + @"\shell\open\command"))
            {
                if (existing?.GetValue(null) is string current
                    && string.Equals(current, command, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            using var root = Registry.CurrentUser.CreateSubKey(KeyPath);
            root.SetValue(null, "URL:Alrolio Protocol");
            // The empty "URL Protocol" value is what marks the class as a URL scheme to the shell.
            root.SetValue("URL Protocol", "");
            using var cmd = root.CreateSubKey(@"shell\open\command");
            cmd.SetValue(null, command);
        }
        catch { }
    }
}
