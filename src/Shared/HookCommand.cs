using System.Text;
using System.Text.Json;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Reads hook command lines and decides whether the wax-hook they run is still on
/// disk. A hook entry whose binary was removed (an uninstall, a moved install) never
/// fires, so it must not count as "wired": the auto-install loop would otherwise
/// trust a dead entry forever. Any OS.
/// </summary>
public static class HookCommand
{
    private const string HookMarker = "wax-hook";

    /// <summary>
    /// The executable a command runs: the first token, without its quotes when it is
    /// quoted (a quoted path may contain spaces), else up to the first whitespace.
    /// "" for an empty command.
    /// </summary>
    public static string ExecutableOf(string cmd)
    {
        var s = (cmd ?? "").TrimStart();
        if (s.Length == 0) return "";
        if (s[0] is '"' or '\'')
        {
            var close = s.IndexOf(s[0], 1);
            // An unclosed quote takes the rest of the line as the path.
            return close < 0 ? s[1..] : s[1..close];
        }
        var end = 0;
        while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
        return s[..end];
    }

    /// <summary>
    /// True when <paramref name="exe"/> is a fully qualified path (environment
    /// variables such as %ProgramFiles% expanded) to a file that exists. A bare or
    /// relative name is not live: what it runs depends on PATH and the working folder
    /// of whoever fires the hook.
    /// </summary>
    /// <param name="exe">The executable, as <see cref="ExecutableOf"/> returns it.</param>
    /// <param name="bundledPath">
    /// The hook binary this install ships (HookInstaller.BundledHookPath), or null. It
    /// gets no special treatment: an older install's wax-hook that is still on disk
    /// still runs, so it is live too; callers pass it so every check names the binary
    /// it expects.
    /// </param>
    public static bool IsLive(string exe, string? bundledPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exe)) return false;
            var path = Environment.ExpandEnvironmentVariables(exe.Trim());
            return Path.IsPathFullyQualified(path) && File.Exists(path);
        }
        catch { return false; }
    }

    /// <summary>
    /// True when some wax-hook path in the command — a quoted string or a bare token
    /// containing "wax-hook", in any case — is live. Covers commands that start with
    /// the hook as well as wrappers (powershell -File "…\wax-hook.exe", a TOML array,
    /// a script line) that name it later.
    /// </summary>
    public static bool AnyLiveIn(string cmd, string? bundledPath)
    {
        if (string.IsNullOrEmpty(cmd) || !cmd.Contains(HookMarker, StringComparison.OrdinalIgnoreCase))
            return false;
        if (Candidates(cmd).Any(c => IsLive(c, bundledPath))) return true;
        // Paths inside JSON or TOML strings arrive with escaped backslashes and quotes
        // ("C:\\Program Files\\…"); try the unescaped text as well.
        return cmd.Contains('\\') && Candidates(Unescape(cmd)).Any(c => IsLive(c, bundledPath));
    }

    /// <summary>
    /// True when <paramref name="path"/> exists and some command in it runs a live
    /// wax-hook. A JSON file is walked for every string property named "command", at
    /// any depth; any other file is read a line at a time, each line a command. False
    /// on any error.
    /// </summary>
    public static bool AnyLiveInFile(string path, string? bundledPath)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var text = File.ReadAllText(path);
            JsonDocument? doc = null;
            try
            {
                // Hook configs are hand-edited too; comments and trailing commas are
                // tolerated as the tools themselves tolerate them.
                doc = JsonDocument.Parse(text, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
            }
            catch (JsonException) { /* not JSON: a script or plugin source */ }

            if (doc != null)
            {
                using (doc)
                {
                    var commands = new List<string>();
                    CollectCommands(doc.RootElement, commands);
                    return commands.Any(c => AnyLiveIn(c, bundledPath));
                }
            }
            return text.Split('\n').Any(line => AnyLiveIn(line, bundledPath));
        }
        catch { return false; }
    }

    private static void CollectCommands(JsonElement e, List<string> into)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject())
                {
                    if (p.Name == "command" && p.Value.ValueKind == JsonValueKind.String)
                        into.Add(p.Value.GetString() ?? "");
                    else
                        CollectCommands(p.Value, into);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in e.EnumerateArray()) CollectCommands(item, into);
                break;
        }
    }

    // Every quoted segment, then every whitespace token with the punctuation of the
    // surrounding syntax (brackets, commas, quotes, call operators) trimmed off; only
    // those naming wax-hook are worth a disk check.
    private static IEnumerable<string> Candidates(string cmd)
    {
        foreach (var quote in new[] { '"', '\'' })
        {
            // Between every two neighbouring quotes, not just alternate pairs: a nested or
            // escaped quote ("\"C:\\…\" --x") shifts the pairing, and a wrong segment is
            // filtered out by the marker and disk checks anyway.
            var start = cmd.IndexOf(quote);
            while (start >= 0)
            {
                var close = cmd.IndexOf(quote, start + 1);
                if (close < 0) break;
                var inner = cmd[(start + 1)..close];
                if (inner.Contains(HookMarker, StringComparison.OrdinalIgnoreCase)) yield return inner;
                start = close;
            }
        }
        foreach (var token in cmd.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var bare = token.Trim('"', '\'', '[', ']', '(', ')', ',', ';', '&', '`');
            if (bare.Contains(HookMarker, StringComparison.OrdinalIgnoreCase)) yield return bare;
        }
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] is '\\' or '"')
            {
                sb.Append(s[i + 1]);
                i++;
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
