using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace BrabeRio.Services;

/// <summary>
/// Owns the AlrolioNetworkMonitor service lifecycle: detect presence, install
/// (binaryPath + start=auto), start, stop, uninstall. Uses System.ServiceProcess
/// for status reads (no elevation needed) and `sc.exe` via RunElevated for the
/// install/start/stop/delete operations that require Admin.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceManager
{
    public const string ServiceName = "AlrolioNetworkMonitor";
    public const string DisplayName = "Alrolio Network Monitor";
    public const string Description = "Observes outbound AI-service traffic via ETW and reports to the Alrolio controlplane.";

    public enum State { NotInstalled, Installing, Installed, Active, Error }

    private State _state = State.NotInstalled;
    public State Current
    {
        get => _state;
        private set
        {
            if (_state == value) return;
            _state = value;
            StateChanged?.Invoke(value);
        }
    }

    public string? LastError { get; private set; } = "";

    public event Action<State>? StateChanged;

    /// <summary>Default install location of the service binary under Program Files.</summary>
    public static string DefaultBinaryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Alrolio", "Service", "AlrolioNetworkMonitor.exe");

    /// <summary>Polls the SCM state. Cheap — call from UI thread.</summary>
    public void Refresh()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Stopped, Paused and StopPending all map to Installed; only Running counts as Active.
            Current = sc.Status switch
            {
                ServiceControllerStatus.Running => State.Active,
                ServiceControllerStatus.StartPending => State.Installing,
                ServiceControllerStatus.StopPending => State.Installed,
                _ => State.Installed,
            };
        }
        catch (InvalidOperationException)
        {
            // Reading Status on a nonexistent service raises InvalidOperationException, which
            // means not installed here.
            Current = State.NotInstalled;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Current = State.Error;
        }
    }

    /// <summary>
    /// Install + start the service. Returns true on success. Triggers a UAC
    /// prompt because `sc create` requires admin. Caller is responsible for
    /// ensuring the binary exists at <paramref name="binaryPath"/> first.
    /// </summary>
    public async Task<bool> Install(string binaryPath)
    {
        if (!File.Exists(binaryPath))
        {
            LastError = "binary not found: " + binaryPath;
            Current = State.Error;
            return false;
        }

        Current = State.Installing;

        // The quotes keep a path with spaces, such as one under Program Files, as a single
        // binPath. sc.exe requires the space after "binPath=" and "start=".
        string quotedPath = "\"" + binaryPath + "\"";
        string createArgs = $"create {ServiceName} binPath= {quotedPath} start= auto DisplayName= \"{DisplayName}\"";
        if (!await RunElevated("sc.exe", createArgs))
        {
            Current = State.Error;
            return false;
        }
        // The exit code is ignored, so a failed description never fails the install.
        await RunElevated("sc.exe", $"description {ServiceName} \"{Description}\"");
        Refresh();
        return true;
    }

    /// <summary>
    /// Stops + deletes the service via elevated `sc.exe`. Returns true when
    /// the delete succeeded.
    /// </summary>
    public async Task<bool> Uninstall()
    {
        // The stop result is ignored because an already-stopped service makes stop fail while
        // delete can still succeed.
        await RunElevated("sc.exe", $"stop {ServiceName}");
        bool deleteOk = await RunElevated("sc.exe", $"delete {ServiceName}");
        Refresh();
        return deleteOk;
    }

    /// <summary>
    /// Unconditional stop+delete for a service name: returns true once the SCM
    /// reports not-installed afterwards (covers already-absent).
    /// </summary>
    public static async Task<bool> StopAndDelete(string name)
    {
        bool exists;
        try
        {
            using var sc = new ServiceController(name);
            // Reading Status forces the SCM lookup; constructing the controller alone does not
            // throw for a missing service.
            _ = sc.Status;
            exists = true;
        }
        catch (InvalidOperationException) { return true; }

        if (exists)
        {
            await RunElevated("sc.exe", "stop " + QuoteArg(name));
            await RunElevated("sc.exe", "delete " + QuoteArg(name));
        }

        // Success is judged by the SCM no longer knowing the name, not by sc exit codes, because a
        // delete can leave the service pending removal while handles remain open.
        try
        {
            using var sc = new ServiceController(name);
            _ = sc.Status;
            return false;
        }
        catch (InvalidOperationException) { return true; }
    }

    public async Task<bool> Start()
    {
        bool ok = await RunElevated("sc.exe", $"start {ServiceName}");
        // The wait runs even when sc failed. It is bounded at 15 s and polls every 500 ms.
        await WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        Refresh();
        return ok;
    }

    public async Task<bool> Stop()
    {
        bool ok = await RunElevated("sc.exe", $"stop {ServiceName}");
        await WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
        Refresh();
        return ok;
    }

    // ---- Internals ---------------------------------------------------------

    private async Task WaitForStatus(ServiceControllerStatus target, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                if (sc.Status == target) break;
            }
            catch
            {
                // Any query error ends the wait early; the Refresh that follows reports the real
                // state.
                break;
            }
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Inner quotes are backslash-escaped: ab"c becomes "ab\"c".
    /// </summary>
    private static string QuoteArg(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>Runs a process elevated via the "runas" verb; completes with true
    /// when it exits with code 0, false when it fails to start or exits non-zero.</summary>
    private static Task<bool> RunElevated(string fileName, string args)
    {
        var tcs = new TaskCompletionSource<bool>();
        try
        {
            // The runas verb needs UseShellExecute = true. A declined UAC prompt throws
            // Win32Exception, which the catch turns into false.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            var proc = Process.Start(psi);
            if (proc is null)
            {
                tcs.SetResult(false);
                return tcs.Task;
            }
            // Exited is raised only when EnableRaisingEvents is set; without it the task would
            // never complete. The handler is attached first, so an exit that is already over still
            // reaches it.
            proc.Exited += (_, _) =>
            {
                tcs.TrySetResult(proc.ExitCode == 0);
                proc.Dispose();
            };
            proc.EnableRaisingEvents = true;
        }
        catch
        {
            tcs.SetResult(false);
        }
        return tcs.Task;
    }
}
