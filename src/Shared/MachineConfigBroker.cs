using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Hands a machine-config write to the service when the user session may not write
/// MachinePolicyDir itself. One request per connection over the named pipe
/// <c>Alrolio.MachineConfigBroker</c>: a single JSON line
/// (<c>{"kind":"tool"|"capture", …}</c>, snake_case fields), answered by a single
/// line; only <c>{"ok":true}</c> (or a bare <c>OK</c>) counts as done. The service
/// applies the same merges (IniMerge) and decides whether the user may make the
/// change. Windows only: elsewhere nothing is sent and the answer is false.
/// </summary>
public static class MachineConfigBroker
{
    private const string PipeName = "Alrolio.MachineConfigBroker";
    // Long enough for a busy service to accept, short enough that a missing service
    // does not stall the Setup panel.
    private const int ConnectTimeoutMs = 3000;
    private const int ReplyTimeoutMs = 5000;

    /// <summary>Set one tool's table (api_key, api_url, agent_slug) in the machine config.</summary>
    /// <param name="User">The requesting user's name, so the service can log and authorize it.</param>
    public sealed record Request(string Tool, string ApiKey, string ApiUrl, string AgentSlug, string User);

    /// <summary>Replace the [capture] block of the machine config.</summary>
    /// <param name="Hosts">Comma-joined intercept hosts.</param>
    /// <param name="Processes">Comma-joined intercept processes.</param>
    /// <param name="User">The requesting user's name.</param>
    public sealed record CaptureRequest(bool Enabled, string Hosts, string Processes, string User);

    /// <summary>Submits a tool request; true only when the service acknowledges it.</summary>
    public static bool Submit(Request request) => Send(new JsonObject
    {
        ["kind"] = "tool",
        ["tool"] = request.Tool,
        ["api_key"] = request.ApiKey,
        ["api_url"] = request.ApiUrl,
        ["agent_slug"] = request.AgentSlug,
        ["user"] = request.User,
    });

    /// <summary>Submits a capture request; true only when the service acknowledges it.</summary>
    public static bool SubmitCapture(CaptureRequest request) => Send(new JsonObject
    {
        ["kind"] = "capture",
        ["enabled"] = request.Enabled,
        ["hosts"] = request.Hosts,
        ["processes"] = request.Processes,
        ["user"] = request.User,
    });

    private static bool Send(JsonObject message)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(ConnectTimeoutMs);

            // Compact JSON has no raw line breaks, so one line is one request.
            var line = message.ToJsonString() + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();

            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
            using var cts = new CancellationTokenSource(ReplyTimeoutMs);
            // A service that accepts but never answers must not hang the caller.
            var reply = reader.ReadLineAsync(cts.Token).AsTask().GetAwaiter().GetResult();
            return IsAck(reply);
        }
        catch
        {
            // No service, a timeout, a refused or broken pipe: the write did not happen.
            return false;
        }
    }

    private static bool IsAck(string? reply)
    {
        var text = reply?.Trim();
        if (string.IsNullOrEmpty(text)) return false;
        if (string.Equals(text, "OK", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }
}
