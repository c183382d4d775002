using System;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using UnityEngine;

namespace K9_Patrol.Source.Networking;

/// <summary>
/// The K9 networking layer: contraband reporting, unit replication and the snapshot, carried
/// over the Steam link. The host owns the unit table; clients mirror it with local dogs.
/// </summary>
public static class K9NetSync
{
    /// <summary>
    /// These values travel as single bytes in unit and snapshot messages, so host and clients must
    /// agree on every number; renumbering one breaks the mirror.
    /// </summary>
    public enum K9NetState : byte
    {
        Idle = 0,
        Following = 1,
        Tracking = 2,
        Investigating = 3,
        Searching = 4
    }

    // Server-authoritative state, keyed by officer ObjectId.
    private static readonly Dictionary<int, UnitState> _serverState = new();

    // Client mirror: officer ObjectId to local dog.
    private static readonly Dictionary<int, K9NPC> _clientDogs = new();

    /// <summary>
    /// Set on the first InitializeIfNeeded call even when the link fails to come up, so the
    /// handlers are assigned once and later calls return at once.
    /// </summary>
    private static bool _wired;
    private static float _nextSnapshotAt;
    private static float _nextScentCheckAt;
    private static float _nextBeaconCheckAt;
    private static float _nextRetryAt;
    private static string _lastScentPayload = string.Empty;
    private static float _lobbySettledAt;
    private static bool _beaconFaultReported;
    private static bool _wasInLobby;
    private static bool _hostKeysPublished;

    // Logged once per GUID the first time an officer is resolved by GUID instead of ObjectId.
    private static readonly HashSet<string> _guidFallbackWarned = new();

    // Logged once per ObjectId when the host names an officer this scene does not have.
    private static readonly HashSet<int> _spawnMissWarned = new();

    /// <summary>
    /// All intervals are seconds of Time.unscaledTime, so pausing or slowing game time does not
    /// stall sync.
    /// </summary>
    private const float SNAPSHOT_INTERVAL = 3f;
    private const float SCENT_CHECK_INTERVAL = 5f;
    private const float BEACON_CHECK_INTERVAL = 5f;
    private const float RETRY_INTERVAL = 15f;
    private const float BEACON_GRACE = 15f;

    public static bool IsServer => K9Net.IsServer();

    /// <summary>
    /// The handlers are assigned before TryInit so that no message can be drained before its
    /// handler exists.
    /// </summary>
    public static void InitializeIfNeeded()
    {
        if (_wired) return;
        _wired = true;
        K9SteamLink.OnContraband = HandleContrabandFromClient;
        K9SteamLink.OnUnit = HandleUnitFromHost;
        K9SteamLink.OnSnapshot = HandleSnapshotFromHost;
        K9SteamLink.OnEvent = HandleEventFromPeer;
        K9SteamLink.TryInit();
    }

    // ---------------------------------------------------------------
    // Server events
    // ---------------------------------------------------------------

    public static void ServerSpawn(PoliceOfficer officer)
    {
        if (!IsServer || officer == null) return;
        var officerId = OfficerId(officer);
        var guid = OfficerGuid(officer);
        // An ObjectId of 0 means the officer has no network object yet; ServerEnsureRegistered
        // adds such a unit later.
        if (officerId == 0)
        {
            Logger.Debug("K9 ServerSpawn: officer has no usable network id yet.");
            return;
        }

        // An existing entry is kept so a repeated spawn does not reset its state; the spawn
        // message is still broadcast either way.
        if (!_serverState.ContainsKey(officerId))
            _serverState[officerId] = new UnitState(guid, K9NetState.Following, string.Empty);
        K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.Spawn, officerId, guid, (byte)K9NetState.Following, string.Empty);
    }

    /// <summary>
    /// Broadcast a state transition the host has already applied locally.
    /// </summary>
    public static void ServerState(PoliceOfficer officer, K9NetState state, Player target)
    {
        if (!IsServer || officer == null) return;
        var officerId = OfficerId(officer);
        if (officerId == 0) return;

        var guid = OfficerGuid(officer);
        // A null target becomes an empty code, which is what UnitState stores for "no target".
        var code = target != null ? K9ContrabandRegistry.PlayerCodeOf(target) : string.Empty;
        if (_serverState.TryGetValue(officerId, out var existing))
        {
            // A transition to the same state and the same target sends nothing, so repeated calls
            // per frame cost no traffic.
            if (existing.State == state && existing.TargetPlayerCode == code) return;
        }
        _serverState[officerId] = new UnitState(guid, state, code);
        K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.State, officerId, guid, (byte)state, code);
    }

    public static void ServerDespawn(PoliceOfficer officer)
    {
        if (!IsServer || officer == null) return;
        var officerId = OfficerId(officer);
        // If Remove finds nothing, this unit was never registered or was already pruned, so no
        // despawn goes out.
        if (officerId == 0 || !_serverState.Remove(officerId)) return;
        K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.Despawn, officerId, OfficerGuid(officer), (byte)K9NetState.Idle, string.Empty);
    }

    /// <summary>
    /// A unit gained a dog after its spawn was broadcast - the network object was not ready at
    /// that time. Register it now so the next snapshot carries it; clients do not need a message.
    /// </summary>
    public static void ServerEnsureRegistered(PoliceOfficer officer)
    {
        if (!IsServer || officer == null) return;
        var officerId = OfficerId(officer);
        if (officerId == 0 || _serverState.ContainsKey(officerId)) return;
        _serverState[officerId] = new UnitState(OfficerGuid(officer), K9NetState.Following, string.Empty);
        Logger.Debug($"K9 registered officer {officerId} late (network id was not ready when its unit spawned).");
    }

    /// <summary>
    /// A member joined the lobby: republish the host keys, send the current table at once and
    /// restart the beacon grace period.
    /// </summary>
    internal static void OnMemberJoinedServerSide()
    {
        if (!IsServer) return;
        // Keys go out before the snapshot, and the grace restarts, so the new member gets time to
        // publish its beacon before CheckBeacons judges it.
        K9SteamLink.PublishHostKeys(K9DogTuning.BuildHostPayload(), K9ScentTable.BuildHostPayload());
        SendSnapshot();
        _lobbySettledAt = Time.unscaledTime;
        _beaconFaultReported = false;
    }

    // ---------------------------------------------------------------
    // Per-frame pumps
    // ---------------------------------------------------------------

    /// <summary>
    /// Drains the Steam link and ticks the contraband publisher.
    /// </summary>
    public static void Pump()
    {
        if (!_pumpAnnounced) { _pumpAnnounced = true; Logger.Msg("K9 pump is running (first tick)."); }
        K9SteamLink.Pump();
        K9ContrabandPublisher.Tick();
    }

    // Logged once so a silently dead tick cannot pass as a working one.
    private static bool _pumpAnnounced;

    /// <summary>
    /// Retry the link until it exists, reset on a lobby change, publish the keys and scent
    /// table the host is the only writer of, and run the host-side sweeps.
    /// </summary>
    public static void PostPump()
    {
        var now = Time.unscaledTime;
        // _nextRetryAt starts at 0, so the first PostPump retries at once and then every 15
        // seconds while the link is down.
        if (!K9SteamLink.Available && now >= _nextRetryAt)
        {
            _nextRetryAt = now + RETRY_INTERVAL;
            K9SteamLink.Retry();
            // InitializeIfNeeded returns early once _wired is set, so a link that comes up here
            // relies on handlers assigned earlier.
            if (K9SteamLink.Available) InitializeIfNeeded();
        }

        var inLobby = K9SteamLink.IsInLobby;
        // Any lobby change clears the per-lobby flags, so the host keys and scent table are
        // published again in the next lobby.
        if (inLobby != _wasInLobby)
        {
            _wasInLobby = inLobby;
            _hostKeysPublished = false;
            // An empty last payload makes the next scent check see a change and republish; a zero
            // check time makes that check run on the next tick.
            _lastScentPayload = string.Empty;
            _nextScentCheckAt = 0f;
            _lobbySettledAt = inLobby ? now : 0f;
            _beaconFaultReported = false;
            if (!inLobby)
            {
                // Leaving a lobby tears down client dogs and contraband reports, since no host
                // remains to confirm them.
                ClientClearAll();
                K9ContrabandRegistry.Clear();
                K9ContrabandPublisher.Reset();
                Logger.Debug("K9 left the lobby; client dogs and contraband reports dropped.");
            }
        }

        // Everything below needs a lobby; single-player stops here.
        if (!inLobby) return;

        if (IsServer)
        {
            // A lobby can be created after the game world is already loaded, so the host keys
            // are published here once per lobby.
            if (!_hostKeysPublished)
            {
                _hostKeysPublished = true;
                K9SteamLink.PublishHostKeys(K9DogTuning.BuildHostPayload(), K9ScentTable.BuildHostPayload());
            }

            if (now >= _nextSnapshotAt)
            {
                _nextSnapshotAt = now + SNAPSHOT_INTERVAL;
                // Pruning runs before the snapshot, so a dead officer's despawn is broadcast and
                // the same tick's snapshot already omits it.
                PruneDeadOfficers();
                SendSnapshot();
            }

            // Discovery can finish after a lobby is already up; republish the scent table
            // whenever it changes.
            if (now >= _nextScentCheckAt)
            {
                _nextScentCheckAt = now + SCENT_CHECK_INTERVAL;
                var payload = K9ScentTable.BuildHostPayload();
                // The payload is compared as a string; only a real change publishes, at most once
                // every 5 seconds.
                if (payload != _lastScentPayload)
                {
                    var first = string.IsNullOrEmpty(_lastScentPayload);
                    _lastScentPayload = payload;
                    K9SteamLink.PublishHostKeys(K9DogTuning.BuildHostPayload(), payload);
                    Logger.Debug(first
                        ? "K9 scent table published for the first time (discovery has run)."
                        : "K9 scent table changed; republished for every client in the lobby.");
                }
            }

            if (now >= _nextBeaconCheckAt)
            {
                _nextBeaconCheckAt = now + BEACON_CHECK_INTERVAL;
                CheckBeacons();
            }
        }
    }

    // ---------------------------------------------------------------
    // Server snapshot + lifecycle
    // ---------------------------------------------------------------

    private static void PruneDeadOfficers()
    {
        // Ids are collected first because removing from _serverState inside its own foreach would
        // throw.
        List<int> doomed = null;
        foreach (var pair in _serverState)
        {
            var officer = FindOfficer(pair.Key, pair.Value.OfficerGuid);
            // A unit is dropped when its officer cannot be found, has no Health, or is dead.
            if (officer == null || officer.Health == null || officer.Health.IsDead)
            {
                (doomed ??= new List<int>()).Add(pair.Key);
            }
        }
        if (doomed == null) return;
        foreach (var id in doomed)
        {
            // The GUID is read before Remove so the despawn message can still carry it.
            var guid = _serverState[id].OfficerGuid;
            _serverState.Remove(id);
            K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.Despawn, id, guid, (byte)K9NetState.Idle, string.Empty);
        }
    }

    private static void SendSnapshot()
    {
        var entries = new List<K9SnapshotEntry>(_serverState.Count);
        foreach (var pair in _serverState)
        {
            entries.Add(new K9SnapshotEntry
            {
                OfficerId = pair.Key,
                OfficerGuid = pair.Value.OfficerGuid,
                State = (byte)pair.Value.State,
                TargetPlayerCode = pair.Value.TargetPlayerCode
            });
        }
        K9SteamLink.BroadcastSnapshot(entries);
    }

    // ---------------------------------------------------------------
    // Handlers
    // ---------------------------------------------------------------

    private static void HandleContrabandFromClient(string playerCode, uint seq, byte flags, byte minStealth, float scent)
    {
        // Only bit 0 of flags marks contraband here; other bits are ignored.
        var isContraband = (flags & 1) != 0;
        K9ContrabandRegistry.Submit(playerCode, seq, isContraband, minStealth, scent);
    }

    // ---------------------------------------------------------------
    // Mod-presence beacons
    // ---------------------------------------------------------------

    /// <summary>
    /// Host side: announce any lobby member who never published the K9 beacon. Nothing else
    /// tells anyone when that happens - the dog just does nothing for them.
    /// </summary>
    private static void CheckBeacons()
    {
        // Leaving the lobby resets the grace, so the next lobby starts its own.
        if (!K9SteamLink.IsInLobby) { _lobbySettledAt = 0f; _beaconFaultReported = false; return; }
        // When no settle time is set, this check only records one, so the grace begins here.
        // Example: seeded at t=100, a check runs every 5 s, and the earliest warning is at t=115.
        if (_lobbySettledAt <= 0f) { _lobbySettledAt = Time.unscaledTime; return; }
        if (Time.unscaledTime - _lobbySettledAt < BEACON_GRACE) return;

        var missing = K9SteamLink.GetMembersWithoutMod();
        // An empty list re-arms the warning, so a member who later lacks the beacon is reported
        // again.
        if (missing.Count == 0) { _beaconFaultReported = false; return; }

        // The warning is logged once per fault period, not once per check.
        if (_beaconFaultReported) return;   // say it once; the set is re-read every five seconds
        _beaconFaultReported = true;
        Logger.Warning($"K9 PATROL IS NOT RESPONDING ON {missing.Count} MACHINE(S) IN THIS LOBBY: {string.Join(", ", missing)}. " +
            "K9 Patrol is built on the assumption that everyone in the lobby has it installed, and these players will never be detected by a police dog. " +
            "Check that they have the mod, that it matches their game build (Mono vs IL2CPP), and that they also have SteamNetworkLib.");
    }

    /// <summary>
    /// Spawn and State take the same path: ClientSpawn returns when a dog already exists, so a
    /// State for an unknown unit creates its dog first.
    /// </summary>
    private static void HandleUnitFromHost(byte op, int officerId, string officerGuid, byte state, string targetPlayerCode)
    {
        switch ((K9UnitMessage.Op)op)
        {
            case K9UnitMessage.Op.Spawn:
                ClientSpawn(officerId, officerGuid);
                ClientApplyState(officerId, state, targetPlayerCode);
                break;
            case K9UnitMessage.Op.State:
                ClientSpawn(officerId, officerGuid);
                ClientApplyState(officerId, state, targetPlayerCode);
                break;
            case K9UnitMessage.Op.Despawn:
                ClientDespawn(officerId);
                break;
        }
    }

    private static void HandleSnapshotFromHost(List<K9SnapshotEntry> entries)
    {
        // A snapshot is the full table: any client dog whose id it does not list is despawned, and
        // an empty snapshot removes every client dog.
        var seen = new HashSet<int>();
        foreach (var entry in entries)
        {
            seen.Add(entry.OfficerId);
            ClientSpawn(entry.OfficerId, entry.OfficerGuid);
            ClientApplyState(entry.OfficerId, entry.State, entry.TargetPlayerCode);
        }

        // Anything this client still shows that the host no longer lists is gone.
        List<int> stale = null;
        // Stale ids are collected first because ClientDespawn removes from _clientDogs.
        foreach (var id in _clientDogs.Keys)
        {
            if (!seen.Contains(id)) (stale ??= new List<int>()).Add(id);
        }
        if (stale == null) return;
        foreach (var id in stale)
        {
            Logger.Debug($"K9 snapshot despawn: officer {id} is no longer in the host's list.");
            ClientDespawn(id);
        }
    }

    // ---------------------------------------------------------------
    // Client application
    // ---------------------------------------------------------------

    private static void ClientSpawn(int officerId, string officerGuid)
    {
        // On the host every call here returns, so the host's own broadcasts never create a second
        // dog.
        if (IsServer) return;   // host already has its own dog
        if (_clientDogs.TryGetValue(officerId, out var existing) && existing != null) return;

        var officer = FindOfficer(officerId, officerGuid);
        if (officer == null)
        {
            // The miss is logged once per id; a successful spawn clears it so a later miss is
            // logged again.
            if (_spawnMissWarned.Add(officerId))
            {
                Logger.Debug($"K9 client: host reports a unit on officer {officerId} (guid {officerGuid}) " +
                    "which is not in this scene yet. Will retry on the next snapshot.");
            }
            return;
        }
        _spawnMissWarned.Remove(officerId);

        var dog = K9DogFactory.Build(officer, $"K9_ClientDog_{officerId}");
        // On a null build no entry is stored, so the next unit message or snapshot tries again.
        if (dog == null) return;
        _clientDogs[officerId] = dog;
        Logger.Msg($"K9 client dog spawned for officer {officerId} ({officer.name}).");
    }

    private static void ClientApplyState(int officerId, byte state, string targetPlayerCode)
    {
        if (IsServer) return;
        if (!_clientDogs.TryGetValue(officerId, out var dog) || dog == null) return;

        // Resolve the named target through the client's own player cache.
        Player target = null;
        // Only Tracking, Investigating and Searching carry a target; any other state, or an empty
        // code, clears the dog's target.
        if (state is (byte)K9NetState.Tracking
                 or (byte)K9NetState.Investigating
                 or (byte)K9NetState.Searching
            && !string.IsNullOrEmpty(targetPlayerCode))
        {
            target = FindPlayer(targetPlayerCode);
        }

        // The alert fires only when the dog goes from no target to a target; a switch between
        // targets does not re-fire it, and a throwing TriggerAlert is swallowed.
        var wasAlert = dog._pursuitTarget != null;
        dog._pursuitTarget = target;
        // TriggerAlert only when a target newly appears.
        if (!wasAlert && target != null)
        {
            try { dog.TriggerAlert(); } catch { }
        }
    }

    /// <summary>
    /// A peer's yelp event: play it on the local dog that follows the named officer.
    /// </summary>
    private static void HandleEventFromPeer(byte kind, int officerId, string officerGuid)
    {
        // Event kinds other than a yelp are ignored.
        if (kind != (byte)K9EventMessage.Kind.Yelp) return;

        var dog = FindLocalDog(officerId, officerGuid);
        if (dog == null)
        {
            Logger.Debug($"K9 yelp for officer {officerId} arrived but no dog here follows that officer.");
            return;
        }
        dog.PlayRemoteYelp();
    }

    /// <summary>
    /// The live dog whose officer matches by network id, falling back to the GUID.
    /// </summary>
    private static K9NPC FindLocalDog(int officerId, string officerGuid)
    {
        // Every dog is checked by ObjectId first, and only then by GUID, so an id match always
        // wins; an id of 0 skips straight to the GUID pass.
        try
        {
            foreach (var dog in K9NPC.Live)
            {
                if (dog == null || dog._officer == null) continue;
                if (officerId != 0 && OfficerId(dog._officer) == officerId) return dog;
            }
            if (string.IsNullOrEmpty(officerGuid)) return null;
            foreach (var dog in K9NPC.Live)
            {
                if (dog == null || dog._officer == null) continue;
                if (OfficerGuid(dog._officer) == officerGuid) return dog;
            }
        }
        catch { }
        return null;
    }

    private static void ClientDespawn(int officerId)
    {
        // The entry is removed even when the dog or its GameObject is already gone.
        if (_clientDogs.TryGetValue(officerId, out var dog) && dog != null && dog.gameObject != null)
        {
            UnityEngine.Object.Destroy(dog.gameObject);
        }
        _clientDogs.Remove(officerId);
    }

    // ---------------------------------------------------------------
    // Lifecycle cleanup
    // ---------------------------------------------------------------

    internal static void ServerClearAll()
    {
        _serverState.Clear();
        // Clearing this set lets the GUID fallback warning be logged again after the server table
        // is reset.
        _guidFallbackWarned.Clear();
    }

    internal static void ClientClearAll()
    {
        // The client's table is disposable, so drop the dogs too.
        foreach (var pair in _clientDogs)
        {
            if (pair.Value != null && pair.Value.gameObject != null)
                UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
        _clientDogs.Clear();
        _spawnMissWarned.Clear();
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Broadcast a peer-audible yelp for this officer's dog. Does nothing when the officer has
    /// neither a network id nor a GUID yet.
    /// </summary>
    internal static void BroadcastDogYelp(PoliceOfficer officer)
    {
        if (officer == null) return;
        var id = OfficerId(officer);
        var guid = OfficerGuid(officer);
        // Either an id or a GUID is enough, because receivers fall back from one to the other.
        if (id == 0 && string.IsNullOrEmpty(guid))
        {
            Logger.Debug("K9 yelp not broadcast: the officer has neither a network id nor a GUID yet.");
            return;
        }
        K9SteamLink.BroadcastEvent((byte)K9EventMessage.Kind.Yelp, id, guid);
    }

    /// <summary>
    /// Returns 0 for a null officer, a missing network object, or a throwing lookup; 0 means "no
    /// id" throughout this class.
    /// </summary>
    internal static int OfficerId(PoliceOfficer officer)
    {
        if (officer == null) return 0;
        try
        {
            var net = officer.NetworkObject;
            return net != null ? net.ObjectId : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns an empty string for a null officer or a throwing GUID lookup; an empty GUID never
    /// matches in the fallback searches.
    /// </summary>
    internal static string OfficerGuid(PoliceOfficer officer)
    {
        if (officer == null) return string.Empty;
        try { return officer.GUID.ToString(); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Resolve an officer by network id, with a GUID fallback and a warning the first time the
    /// fallback is used for a GUID.
    /// </summary>
    private static PoliceOfficer FindOfficer(int objectId, string guid)
    {
        // Every officer is scanned by ObjectId before any GUID match, and id 0 never matches; the
        // fallback warning fires once per GUID.
        try
        {
            foreach (var officer in PoliceOfficer.Officers)
            {
                if (officer == null) continue;
                if (OfficerId(officer) == objectId && objectId != 0) return officer;
            }
            if (!string.IsNullOrEmpty(guid))
            {
                foreach (var officer in PoliceOfficer.Officers)
                {
                    if (officer == null) continue;
                    if (OfficerGuid(officer) != guid) continue;
                    if (_guidFallbackWarned.Add(guid))
                    {
                        // The wording differs by side: on the host the id came from its own table,
                        // on a client from a host message.
                        if (IsServer)
                        {
                            // The id came from this machine's own unit table.
                            Logger.Warning($"K9 resolved officer {guid} by GUID because ObjectId {objectId} is not in this scene. " +
                                "This id came from THIS machine's own unit table, so it is stale local state, not a cross-machine disagreement - the table should have been cleared on the scene change.");
                        }
                        else
                        {
                            // The id came off the wire.
                            Logger.Warning($"K9 resolved officer {guid} by GUID because ObjectId {objectId} did not match anything here. " +
                                "This id came off the wire, so NetworkObject.ObjectId IS NOT CONSISTENT ACROSS MACHINES and the design's section 2.2 is wrong - please report this line, it settles a question no session could test.");
                        }
                    }
                    return officer;
                }
            }
        }
        catch { }
        return null;
    }

    private static Player FindPlayer(string playerCode)
    {
        // An empty code never matches a player.
        if (string.IsNullOrEmpty(playerCode)) return null;
        try
        {
            foreach (var player in K9Manager.PlayerCache)
            {
                if (player != null && K9ContrabandRegistry.PlayerCodeOf(player) == playerCode) return player;
            }
        }
        catch { }
        return null;
    }

    private readonly struct UnitState
    {
        internal readonly string OfficerGuid;
        internal readonly K9NetState State;
        internal readonly string TargetPlayerCode;

        internal UnitState(string guid, K9NetState state, string target)
        {
            OfficerGuid = guid;
            State = state;
            // A null target is stored as empty so ServerState's comparison against an empty code
            // sees them as equal.
            TargetPlayerCode = target ?? string.Empty;
        }
    }
}
