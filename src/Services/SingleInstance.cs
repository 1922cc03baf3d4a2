using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRio.Services;

/// <summary>
/// One visible app per signed-in session. The first launch owns a session-local named mutex and
/// listens on a per-user named pipe; a later launch (a second double-click, or Windows opening an
/// alrolio:// sign-in callback) forwards its URL, or a bare "activate", to the owner and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    // "Local\" scopes the mutex to the session, so another user signed in on the same machine
    // runs an app of their own.
    private const string MutexName = "Local\\dev.alrolio.app.singleton";
    private const string ActivateMessage = "activate";

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();
    private bool _listening;
    private bool _disposed;

    /// <summary>Raised on a background thread with each message a later launch forwarded: an
    /// alrolio:// URL or "activate".</summary>
    public event Action<string>? MessageReceived;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    // The pipe name carries the user name so two users' instances never talk to each other;
    // CurrentUserOnly on both ends enforces the same thing.
    private static string PipeName() => "dev.alrolio.app." + Environment.UserName;

    /// <summary>
    /// Returns the owning instance when this is the first launch of the session. Otherwise hands
    /// the first alrolio:// argument (or "activate") to the running instance and returns null, and
    /// the caller exits.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static SingleInstance? TryAcquireOrForward(string[] args)
    {
        var mutex = new Mutex(true, MutexName, out bool createdNew);
        if (createdNew)
            return new SingleInstance(mutex);

        // Not ours: the handle is only closed, never released, since this thread does not own it.
        mutex.Dispose();

        string message = ActivateMessage;
        foreach (var a in args)
        {
            if (a.StartsWith("alrolio://", StringComparison.OrdinalIgnoreCase))
            {
                message = a;
                break;
            }
        }

        try
        {
            using var client = new NamedPipeClientStream(".", PipeName(), PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Two seconds covers an owner that is still starting up; after that the message is
            // dropped rather than leaving a second process hanging.
            client.Connect(2000);
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.WriteLine(message);
            writer.Flush();
        }
        catch { /* the owner is gone or not listening yet; nothing more to do */ }
        return null;
    }

    /// <summary>
    /// Starts the background pipe server that reads one line per connection and raises
    /// <see cref="MessageReceived"/>. Calling it again does nothing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void StartListening()
    {
        if (_listening || _disposed) return;
        _listening = true;
        var token = _cts.Token;
        _ = Task.Run(() => ListenLoop(token));
    }

    private async Task ListenLoop(CancellationToken token)
    {
        NamedPipeServerStream? server = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                server ??= CreateServer();
                await server.WaitForConnectionAsync(token);
                // The next instance is opened before this one is handed off and later closed, so
                // the pipe never has no instance: a launch arriving meanwhile still connects, and
                // (where pipes are sockets) a queued connection is not dropped with the last one.
                var connected = server;
                server = null;
                // The connected instance is read whether or not the next one could be opened.
                try { server = CreateServer(); }
                finally { _ = Task.Run(() => ReadOneAsync(connected, token)); }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                server?.Dispose();
                server = null;
                // A broken connection or a pipe that cannot be created: pause so a persistent
                // failure does not spin, then serve the next launch.
                try { await Task.Delay(500, token); } catch { break; }
            }
        }
        server?.Dispose();
    }

    private static NamedPipeServerStream CreateServer()
        => new(PipeName(), PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task ReadOneAsync(NamedPipeServerStream server, CancellationToken token)
    {
        try
        {
            await using (server)
            {
                using var reader = new StreamReader(server, Encoding.UTF8);
                // A client that connects and sends nothing is given up on after a few seconds, so
                // it does not hold a pipe instance for good.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                readCts.CancelAfter(TimeSpan.FromSeconds(5));
                var line = await reader.ReadLineAsync(readCts.Token);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // A throwing subscriber must not take the listener down with it.
                    try { MessageReceived?.Invoke(line.Trim()); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Stops the listener and releases the mutex, so a later launch becomes the owner. Call it on
    /// the thread that called <see cref="TryAcquireOrForward"/>: a mutex can only be released by
    /// the thread that owns it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        try { _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
        // The token source is left undisposed: the loop may still be reading its token as it
        // winds down, and it holds no timer or handle.
    }
}
