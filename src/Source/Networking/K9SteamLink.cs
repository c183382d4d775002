/*
 * Wraps the SteamNetworkLib-backed implementation held in _impl behind static methods that each
 * catch their own exceptions and do nothing while _impl is null. TryInit builds the implementation
 * at most once per attempt, and Retry re-arms it; Retry is paced by K9NetSync.PostPump and
 * escalates to a warning after repeated failures. Incoming messages reach the four handler
 * delegates, while sends and publishes only do anything once an implementation has initialised.
 * Callers can therefore send at any time without checking Available first.
 */
using System;
using System.Collections.Generic;

namespace K9_Patrol.Source.Networking;

/// <summary>
/// The K9 Steam link: an exception-safe front over the SteamNetworkLib-backed implementation,
/// created lazily and retried while Steam is not ready.
/// </summary>
internal static class K9SteamLink
{
    /// <summary>
    /// Null means the link is down; Available, IsInLobby, LocalPlayerCode and every forwarder key
    /// off this one field.
    /// </summary>
    private static IK9SteamLink _impl;
    /// <summary>
    /// Makes TryInit one-shot; only Retry clears it, so any other repeated TryInit call returns
    /// false quietly.
    /// </summary>
    private static bool _triedInit;

    // Handler sets, assigned by K9NetSync.InitializeIfNeeded.
    internal static Action<string, uint, byte, byte, float> OnContraband;
    internal static Action<byte, int, string, byte, string> OnUnit;
    internal static Action<List<K9SnapshotEntry>> OnSnapshot;
    internal static Action<byte, int, string> OnEvent;

    /// <summary>
    /// How long to wait between init retries while the Steam link is down.
    /// </summary>
    internal const float RETRY_INTERVAL_HINT = 15f;

    /// <summary>
    /// Consecutive failed Retry calls; a successful Retry resets it to zero.
    /// </summary>
    private static int _failedRetries;
    /// <summary>
    /// Never cleared here, so the escalation warning appears at most once per session.
    /// </summary>
    private static bool _escalated;

    internal static bool Available => _impl != null;
    internal static bool IsInLobby => _impl != null && _impl.IsInLobby;
    /// <summary>
    /// Yields an empty string rather than null while the link is down, so code comparisons stay
    /// null-free.
    /// </summary>
    internal static string LocalPlayerCode => _impl?.LocalPlayerCode ?? string.Empty;

    internal static bool TryInit()
    {
        if (_impl != null) return true;
        if (_triedInit) return false;   // silent retry from the pump is by design
        _triedInit = true;

        try
        {
            var impl = Create();
            // A false Init leaves _impl null and discards this instance, so the next Retry
            // constructs a fresh one.
            if (impl != null && impl.Init())
            {
                _impl = impl;
                Logger.Msg("K9 Steam link up.");
                return true;
            }
            Logger.Debug("K9 Steam link could not initialise yet (Steam not ready). Will retry.");
        }
        catch (Exception exception)
        {
            // Load failures mean SteamNetworkLib is missing or built for the other game runtime.
            var linkage = exception is TypeLoadException || exception is System.IO.FileNotFoundException
                || exception is System.IO.FileLoadException || exception is BadImageFormatException;
            // Assembly-load exception types point to a missing or wrong-runtime SteamNetworkLib
            // and get a warning; any other exception is treated as Steam not being ready and is
            // logged at debug level.
            if (linkage)
                Logger.Warning($"K9 could not load SteamNetworkLib ({exception.GetType().Name}: {exception.Message}). " +
                    "Multiplayer sync is off for this session. Install the package that MATCHES YOUR BUILD - ifBars-SteamNetworkLib_Mono for the Mono game, ifBars-SteamNetworkLib_Il2Cpp for the IL2CPP one. Single-player is completely unaffected.");
            else
                Logger.Debug($"K9 Steam link not ready yet ({exception.GetType().Name}: {exception.Message}). Retrying every {RETRY_INTERVAL_HINT}s.");
        }
        return false;
    }

    // NoInlining + a separate method: the implementation type must not be resolved before
    // TryInit's catch is in place to handle a load failure.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static IK9SteamLink Create() => new K9SteamLinkImpl();

    internal static void Retry()
    {
        if (_impl != null) return;
        _triedInit = false;
        if (TryInit()) _failedRetries = 0;
        else
        {
            _failedRetries++;
            // With PostPump spacing retries 15 s apart, the fourth failure lands near one minute
            // (4 × 15 s); the equality test plus _escalated keeps it to one warning.
            if (_failedRetries == 4 && !_escalated)
            {
                _escalated = true;
                Logger.Warning("K9 has been unable to reach Steam for about a minute. Multiplayer sync is off for this session; single-player is unaffected. " +
                    "If you are in a lobby and expecting K9 to work, this is the reason.");
            }
        }
    }

    internal static void Pump()
    {
        // Called every frame, so failures are only logged at debug level.
        try { _impl?.Pump(); }
        catch (Exception exception) { Logger.Debug("K9 Steam pump: " + exception.Message); }
    }

    internal static void Shutdown()
    {
        // Dispose errors are ignored, and _impl is cleared regardless; _triedInit stays set, so
        // only Retry can bring the link back.
        try { _impl?.Dispose(); } catch { }
        _impl = null;
    }

    internal static void PublishHostKeys(string tuningPayload, string scentsPayload)
    {
        try { _impl?.PublishHostKeys(tuningPayload, scentsPayload); }
        catch (Exception exception) { Logger.Warning("K9 could not publish host keys: " + exception.Message); }
    }

    internal static void PublishModBeacon()
    {
        try { _impl?.PublishModBeacon(); }
        catch (Exception exception) { Logger.Warning("K9 could not publish its mod beacon: " + exception.Message); }
    }

    internal static List<string> GetMembersWithoutMod()
    {
        // A down or failing link reports an empty list, which CheckBeacons reads as no member
        // missing the mod.
        try { return _impl?.GetMembersWithoutMod() ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    internal static void SendContrabandToHost(uint seq, byte flags, byte minStealth, float scent)
    {
        try { _impl?.SendContrabandToHost(seq, flags, minStealth, scent); }
        catch (Exception exception) { Logger.Debug("K9 contraband send failed: " + exception.Message); }
    }

    internal static void BroadcastUnit(byte op, int officerId, string officerGuid, byte state, string targetPlayerCode)
    {
        try { _impl?.BroadcastUnit(op, officerId, officerGuid, state, targetPlayerCode); }
        catch (Exception exception) { Logger.Debug("K9 unit broadcast failed: " + exception.Message); }
    }

    internal static void BroadcastSnapshot(List<K9SnapshotEntry> entries)
    {
        try { _impl?.BroadcastSnapshot(entries); }
        catch (Exception exception) { Logger.Debug("K9 snapshot broadcast failed: " + exception.Message); }
    }

    internal static void BroadcastEvent(byte kind, int officerId, string officerGuid)
    {
        try { _impl?.BroadcastEvent(kind, officerId, officerGuid); }
        catch (Exception exception) { Logger.Debug("K9 event broadcast failed: " + exception.Message); }
    }

    /// <summary>
    /// The K9 player code: the player's Steam id in decimal.
    /// </summary>
    internal static string SteamIdToPlayerCode(ulong steamId) => steamId.ToString(K9Proto.Inv);
}
