/*
 * Keeps the server's map from officers to K9 units in step with the officers in the world,
 * sweeping at most once a second from Core's per-frame tick. Each sweep first refreshes the player
 * cache on every peer. Then, on the server only, it drops units that are destroyed or whose
 * officer is gone or dead, re-registers the rest with the network sync, and spawns units for
 * officers outside every station pool until MaxUnits is reached.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.Utils;
using UnityEngine;

namespace K9_Patrol.Source.Managers;

/// <summary>
/// Owns the K9 units on the server (or in single player): gives a unit to an officer out on
/// patrol, drops units whose officer is gone or dead, and keeps the scene's players cached.
/// </summary>
internal static class K9Manager
{
    internal static readonly List<Player> PlayerCache = new();

    private static readonly Dictionary<PoliceOfficer, K9UnitController> _units = new();
    private static float _nextSweepAt;
    private const float SWEEP_INTERVAL = 1f;

    internal static void Reset()
    {
        _units.Clear();
        PlayerCache.Clear();
        // With zero, the first Tick after a reset sweeps at once instead of waiting a second.
        _nextSweepAt = 0f;
    }

    internal static void Tick()
    {
        if (Time.time < _nextSweepAt) return;
        _nextSweepAt = Time.time + SWEEP_INTERVAL;

        PlayerCache.Clear();
        PlayerCache.AddRange(Player.PlayerList.Where(p => p != null));
        if (!K9Net.IsServer()) return;

        // A copy is walked because entries are removed inside the loop.
        foreach (var pair in _units.ToList())
        {
            // A destroyed controller compares equal to null under Unity's equality, so its entry
            // is dropped with nothing else to clean up.
            if (pair.Value == null) { _units.Remove(pair.Key); continue; }
            if (pair.Key == null || pair.Key.Health == null || pair.Key.Health.IsDead)
            {
                Logger.Debug($"K9 unit {pair.Value.name} dropped: its officer is gone or dead.");
                Object.Destroy(pair.Value.gameObject);
                _units.Remove(pair.Key);
                continue;
            }
            // This runs on every sweep for each surviving unit, not only at spawn.
            K9NetSync.ServerEnsureRegistered(pair.Key);
        }

        foreach (var officer in PoliceOfficer.Officers)
        {
            if (_units.Count >= K9Config.MaxUnits.Value) break;
            if (officer == null || _units.ContainsKey(officer) || officer.Health == null || officer.Health.IsDead) continue;
            if (IsOfficerInStation(officer)) continue;

            var unit = new GameObject("K9Unit").AddComponent<K9UnitController>();
            unit.Initialize(officer);
            _units[officer] = unit;
            K9NetSync.ServerSpawn(officer);
            Logger.Msg($"K9 unit spawned for officer {officer.name}.");
        }
    }

    internal static bool IsOfficerInStation(PoliceOfficer officer)
    {
        foreach (var station in PoliceStation.PoliceStations)
            if (station != null && station.OfficerPool.Contains(officer)) return true;
        return false;
    }
}
