using System;
using System.Runtime.Versioning;
using Alrolio.NetworkMonitor.Shared;

namespace BrabeRio.Services;

/// <summary>
/// Activates the plain forward proxy's PAC while meaningful, known LLM traffic
/// needs the user-session proxy path. SYSTEM's MITM remains primary.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProxyActivator
{
    /// <summary>
    /// Two consecutive dead-port observations required before the PAC is stripped.
    /// A single probe miss — AV real-time scan, GC pause, accept-queue momentarily
    /// full — must not strip the PAC. One bad sample never flips it; the PAC stays
    /// through the grace window and the next sample heals it.
    /// Stripping on port-dead stays — fail-open is the safe direction.
    /// </summary>
    private static int _deadMisses;
    /// <summary>
    /// Two means the strip happens on the second consecutive dead pass. At the 15 s cadence that
    /// gives about one pass of grace.
    /// </summary>
    private const int DeadMissThreshold = 2;

    /// <summary>
    /// Idempotent syncing pass safe to call every 15 s. Returns a status line
    /// for the diagnostic logger when state changed, or null when steady-state.
    /// </summary>
    public static string? Sync()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // While capture is suppressed, the per-user PAC is removed so the original
        // proxy settings apply unchanged.
        if (CaptureSuppress.IsSuppressed())
        {
            _deadMisses = 0;
            UserProxy.Deactivate();
            return null;
        }
        var hvci = HvciDetector.Detect();
        var pac = UserProxy.PacUrlIfPresent();
        bool portAlive = UserProxy.IsForwardProxyListening(400);

        // The PAC is set only when all three hold: L0 is blocked, a PAC URL exists and the port
        // answers.
        if (hvci.L0Blocked && pac != null && portAlive)
        {
            // Daemon confirmed serving → heal any stale miss streak now, so the
            // grace window always measures the current outage from its first pass.
            _deadMisses = 0;
            if (UserProxy.IsActive(pac)) return null;
            if (!UserProxy.Activate(pac))
                return "failed to set per-user PAC (WinINET registry write denied)";
            return $"activated forward-proxy PAC for this user ({pac})";
        }

        // A dead port with no PAC falls through to the reset below, so the miss streak only grows
        // while there is a PAC to strip.
        if (!portAlive && pac != null)
        {
            // Daemon appears dead. Require CONSECUTIVE confirmations first —
            // a single probe timeout (AV scan, GC pause, accept-queue
            // momentarily full) must NOT strip the PAC.
            _deadMisses++;
            if (_deadMisses < DeadMissThreshold)
                return $"forward proxy not responding (grace {_deadMisses}/{DeadMissThreshold}) — keeping PAC for now";

            UserProxy.Deactivate();
            _deadMisses = 0;
            return "forward proxy confirmed dead — stripped stale per-user PAC (fail-open)";
        }

        // This path covers L0 not blocked, or no PAC. Deactivate runs on every such pass, so it
        // must be harmless when nothing is set.
        _deadMisses = 0;  // daemon alive or not applicable — nothing to strip
        UserProxy.Deactivate();
        return null;
    }
}
