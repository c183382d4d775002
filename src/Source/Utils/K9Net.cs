using Il2CppFishNet;
using Il2CppFishNet.Managing;

namespace K9_Patrol.Source.Utils;

/// <summary>
/// Single owner of the FishNet <c>NetworkManager</c> lookup. All access goes through this
/// one property so the cache lives in one place.
/// Keep it caller-thread-only (it writes a plain static field).
/// </summary>
internal static class K9Net
{
    private static NetworkManager _nm;

    private static float _nextResolveAt;
    private const float RESOLVE_INTERVAL = 1f;

    internal static NetworkManager Manager
    {
        get
        {
            // A destroyed manager compares equal to null under Unity's ==, so it is looked up
            // again.
            if (_nm != null) return _nm;

            // No cached instance: retry the lookup at most once per RESOLVE_INTERVAL.
            if (UnityEngine.Time.unscaledTime < _nextResolveAt) return null;
            _nextResolveAt = UnityEngine.Time.unscaledTime + RESOLVE_INTERVAL;

            try { _nm = InstanceFinder.NetworkManager; } catch { /* no NetworkManager yet - fall through */ }
            if (_nm == null)
            {
                try { _nm = UnityEngine.Object.FindObjectOfType<NetworkManager>(); } catch { }
            }
            return _nm; // keep polling while null
        }
    }

    internal static bool IsServer()
    {
        try
        {
            var nm = Manager;
            // No manager, or any exception, counts as server, so play without a network session
            // acts as host.
            return nm == null || nm.IsServer;
        }
        catch { return true; }
    }
}
