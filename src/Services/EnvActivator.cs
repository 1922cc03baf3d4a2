using System;
using System.IO;
using System.Runtime.Versioning;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// Turns the per-user capture environment on when traffic must go through the local forward
/// proxy, and strips it again when that is no longer the case. A proxy that stops answering
/// gets a short grace period before the environment is removed.
/// </summary>
[SupportedOSPlatform("windows")]
public static class EnvActivator
{
    internal const int ProxyPort = 18444;
    private const int DeadMissThreshold = 2;

    /// <summary>
    /// This is static, so the grace count carries across Sync calls for the life of the process and
    /// starts again at zero after a restart.
    /// </summary>
    private static int _deadMisses;

    /// <returns>A status message, or <c>null</c> when there is nothing to report.</returns>
    public static string Sync()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        if (CaptureSuppress.IsSuppressed())
        {
            _deadMisses = 0;
            UserEnv.Deactivate(ProxyPort);
            return null;
        }

        HvciDetector.State hvci = HvciDetector.Detect();
        bool pacPresent = UserProxy.PacUrlIfPresent() != null;
        bool caBundlePresent = File.Exists(PolicyPaths.MachineCaBundlePath);
        bool proxyListening = UserProxy.IsForwardProxyListening(400);

        // Capture is switched on only when all four conditions hold. If any one is missing,
        // control falls through to the grace or removal paths.
        if (hvci.L0Blocked && pacPresent && caBundlePresent && proxyListening)
        {
            _deadMisses = 0;
            return UserEnv.Activate(ProxyPort, PolicyPaths.MachineCaBundlePath);
        }

        // Grace applies only when capture is already active and a PAC URL exists. With a threshold
        // of 2, the first miss keeps the env and the second consecutive miss strips it.
        if (!proxyListening && pacPresent && UserEnv.IsActive())
        {
            _deadMisses++;
            if (_deadMisses < DeadMissThreshold)
                return $"forward proxy not responding (grace {_deadMisses}/{DeadMissThreshold}) — keeping capture env for now";

            UserEnv.Deactivate(ProxyPort);
            _deadMisses = 0;
            return "forward proxy confirmed dead — stripped stale per-user capture env vars";
        }

        // Every other state removes the env and resets the grace count, so misses must be
        // consecutive to count.
        _deadMisses = 0;
        UserEnv.Deactivate(ProxyPort);
        return null;
    }
}
