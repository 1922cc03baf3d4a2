using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace BrabeRio.Services;

/// <summary>
/// Browser sign-in: <see cref="Begin"/> opens the team's sign-in page with a random state, and
/// the page sends the browser back to alrolio://auth/callback, which Windows hands to this app
/// (cold launch or forwarded through SingleInstance) and which lands in <see cref="Handle"/>.
/// Events are raised on the caller's thread; subscribers marshal to the UI themselves.
/// The class itself is not marked Windows-only because its callers reach it from dispatcher
/// lambdas, where a platform guard does not carry; only the credential write needs Windows.
/// </summary>
public sealed class SignInFlow
{
    private const string RedirectUri = "alrolio://auth/callback";

    /// <summary>The one flow of the process; the URL handler and the Setup panel share it.</summary>
    public static SignInFlow Shared { get; } = new();

    /// <summary>Raised with the tool and its stored credential when a callback completed.</summary>
    public event Action<string, ToolCredential>? SignedIn;

    /// <summary>Raised with a message for the user when a callback was refused or failed.</summary>
    public event Action<string>? SignInFailed;

    private sealed record Pending(string Tool, string ApiUrl, string State);

    private readonly object _lock = new();
    private Pending? _pending;

    private SignInFlow() { }

    /// <summary>
    /// Starts a sign-in for <paramref name="tool"/>: remembers it with a fresh state (replacing
    /// any earlier attempt) and opens the browser at the sign-in page of
    /// <paramref name="teamHost"/> (the "app" host when empty).
    /// </summary>
    public void Begin(string tool, string apiUrl, string teamHost)
    {
        var state = NewState();
        lock (_lock)
            _pending = new Pending(tool, apiUrl ?? "", state);

        var host = string.IsNullOrWhiteSpace(teamHost) ? "app" : teamHost.Trim();
        var url = $"https://{host}.platform.example/desktop/sign-in" +
                  $"?state={Uri.EscapeDataString(state)}" +
                  $"&tool={Uri.EscapeDataString(tool)}" +
                  $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}";
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Without a browser there is nothing to wait for, so the attempt is dropped and the
            // panel gets its button back.
            lock (_lock)
            {
                if (_pending?.State == state) _pending = null;
            }
            SignInFailed?.Invoke("Could not open the browser: " + ex.Message);
        }
    }

    /// <summary>
    /// Completes a sign-in from its alrolio:// callback. Anything that is not an alrolio URL is
    /// ignored; a callback that does not match the pending request, carries an error or no token,
    /// or cannot be stored raises <see cref="SignInFailed"/>.
    /// </summary>
    public void Handle(Uri uri)
    {
        if (!string.Equals(uri.Scheme, "alrolio", StringComparison.OrdinalIgnoreCase)) return;

        var query = ParseQuery(uri.Query);
        Pending? pending;
        lock (_lock)
        {
            // The state ties the callback to a sign-in started here; a link replayed from
            // elsewhere, or one arriving after Cancel, is refused and leaves any pending request
            // untouched.
            pending = _pending != null
                && query.TryGetValue("state", out var state)
                && CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(_pending.State))
                ? _pending
                : null;
        }
        if (pending == null)
        {
            SignInFailed?.Invoke("Sign-in link expired or not started here — click Sign in again.");
            return;
        }

        if (query.TryGetValue("error", out var error) && !string.IsNullOrEmpty(error))
        {
            // A refused sign-in ends the attempt; the user starts again from the button.
            ClearIfCurrent(pending);
            SignInFailed?.Invoke(error);
            return;
        }

        var token = query.GetValueOrDefault("token", "");
        if (string.IsNullOrEmpty(token))
        {
            ClearIfCurrent(pending);
            SignInFailed?.Invoke("Sign-in returned no token — click Sign in again.");
            return;
        }

        var apiUrl = query.GetValueOrDefault("api_url", "");
        if (string.IsNullOrEmpty(apiUrl)) apiUrl = pending.ApiUrl;
        var cred = new ToolCredential(
            token,
            apiUrl,
            query.GetValueOrDefault("tenant", ""),
            query.GetValueOrDefault("email", ""));

        // The credential store is Windows Credential Manager; elsewhere there is nowhere safe to
        // keep the token, so the sign-in fails rather than pretending to succeed.
        if (!OperatingSystem.IsWindows() || !CredentialStore.Save(pending.Tool, cred))
        {
            ClearIfCurrent(pending);
            SignInFailed?.Invoke("Signed in, but the credential could not be stored in Windows Credential Manager.");
            return;
        }

        ClearIfCurrent(pending);
        SignedIn?.Invoke(pending.Tool, cred);
    }

    /// <summary>Forgets the pending request, so a callback that still arrives is refused.</summary>
    public void Cancel()
    {
        lock (_lock)
            _pending = null;
    }

    // A Begin that ran while this callback was being handled keeps its own newer request.
    private void ClearIfCurrent(Pending pending)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_pending, pending)) _pending = null;
        }
    }

    // 32 random bytes as base64url: unguessable, and safe in a query string without escaping.
    private static string NewState()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(query)) return result;
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            var name = eq < 0 ? part : part.Substring(0, eq);
            var value = eq < 0 ? "" : part.Substring(eq + 1);
            // '+' is left as it is rather than read as a form-encoded space, so a token or an
            // address like a+b@x.com sent unescaped survives. The first occurrence of a name wins.
            name = Uri.UnescapeDataString(name);
            value = Uri.UnescapeDataString(value);
            result.TryAdd(name, value);
        }
        return result;
    }
}
