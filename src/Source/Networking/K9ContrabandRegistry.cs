using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Storage;
using K9_Patrol.Source.Utils;

namespace K9_Patrol.Source.Networking
{
    /// <summary>
    /// What a K9 has been told about a player carrying, and how long ago.
    /// </summary>
    internal static class K9ContrabandRegistry
    {
        /// <summary>
        /// Keyed by player code. The local player without a code of his own is stored under
        /// LOCAL_SENTINEL, and "0" is never stored.
        /// </summary>
        private static readonly Dictionary<string, Report> _byPlayerCode = new Dictionary<string, Report>();
        // Players we have already warned about going silent, so that a silent player costs one line in
        // the log rather than one per check.
        private static readonly HashSet<string> _staleWarned = new HashSet<string>();

        internal struct Report
        {
            internal bool Carrying;
            // 255 when he is not carrying anything.
            internal byte MinStealth;
            internal float Scent;
            internal uint Seq;
            internal float ReceivedAt;
        }

        // Seconds of silence after which a player's report is treated as carrying nothing.
        private const float STALE_AFTER = 15f;

        /// <summary>
        /// The code used for the local player, whose PlayerCode is "0" or unassigned.
        /// </summary>
        internal const string LOCAL_SENTINEL = "@local";

        // The byte sent when the player is not carrying anything.
        internal const byte NO_STEALTH = 255;

        /// <summary>Record one player's report. A sequence that has not moved forward is refused unless
        /// the previous report has gone stale, in which case the sender is taken to have restarted.</summary>
        internal static void Submit(string playerCode, uint seq, bool carrying, byte minStealth, float scent)
        {
            if (string.IsNullOrEmpty(playerCode) || playerCode == "0") return;
            // Seq == 0 is never compared, so such a report is always accepted.
            if (_byPlayerCode.TryGetValue(playerCode, out Report prev) && seq != 0 && prev.Seq != 0 && seq <= prev.Seq)
            {
                // A publisher that resets counts again from 1. For example, prev.Seq 40 followed
                // by seq 1 is refused for 15 seconds, and after that it is taken as a new sender.
                bool stale = Time.unscaledTime - prev.ReceivedAt > STALE_AFTER;
                if (!stale) return;
                Logger.Debug($"K9 contraband {playerCode} restarted its sequence ({prev.Seq} -> {seq}) " +
                             $"after {Time.unscaledTime - prev.ReceivedAt:0}s of silence; accepting it as a new sender.");
            }
            _byPlayerCode[playerCode] = new Report
            {
                Carrying = carrying,
                MinStealth = minStealth,
                Scent = scent,
                Seq = seq,
                ReceivedAt = Time.unscaledTime
            };
            // A fresh report ends the silence, so the next silence warns again.
            _staleWarned.Remove(playerCode);
            // When there was no earlier entry, prev is the default with Carrying false, so a first
            // report is logged only if it says carrying.
            if (prev.Carrying != carrying)
                Logger.Debug($"K9 contraband {playerCode} -> {carrying} (seq={seq}, minStealth={minStealth}, scent={scent:0.00})");
        }

        internal static void Forget(string playerCode)
        {
            if (string.IsNullOrEmpty(playerCode)) return;
            _byPlayerCode.Remove(playerCode);
            _staleWarned.Remove(playerCode);
        }

        internal static void Clear()
        {
            _byPlayerCode.Clear();
            _staleWarned.Clear();
        }

        /// <summary>
        /// A stale report counts as carrying nothing. Only the report's Carrying flag is consulted
        /// here.
        /// </summary>
        internal static bool HasContraband(Player player, PoliceOfficer officer)
        {
            if (player == null) return false;
            string code = PlayerCodeOf(player);
            if (string.IsNullOrEmpty(code)) return false;
            if (!_byPlayerCode.TryGetValue(code, out Report r)) return false;
            if (Time.unscaledTime - r.ReceivedAt > STALE_AFTER)
            {
                // Add returns false when the code is already present, which gives one warning per
                // silent spell.
                if (_staleWarned.Add(code))
                    Logger.Warning($"K9 has heard nothing from player {code} for over {STALE_AFTER:0}s. " +
                                   $"They are being treated as carrying nothing. If they are in the lobby and playing, " +
                                   $"either their K9 Patrol is not running or its packets are not arriving.");
                return false;
            }
            return r.Carrying;
        }

        /// <summary>
        /// How far K9's nose reaches for this player right now, as a multiplier of its sniff radius;
        /// 0 when there is no fresh report.
        /// </summary>
        internal static float SniffRadiusFactor(Player player)
        {
            if (player == null) return 0f;
            string code = PlayerCodeOf(player);
            if (string.IsNullOrEmpty(code)) return 0f;
            if (!_byPlayerCode.TryGetValue(code, out Report r)) return 0f;
            if (Time.unscaledTime - r.ReceivedAt > STALE_AFTER) return 0f;
            return K9ScentTable.RadiusMultiplier(r.Scent);
        }

        /// <summary>What this player's last report said about how strong a trail he leaves; 0 when K9 has
        /// heard nothing from him.</summary>
        internal static float ScentOf(Player player)
        {
            if (player == null) return 0f;
            string code = PlayerCodeOf(player);
            // Unlike SniffRadiusFactor, this does not check age, so a stale report still gives its
            // last scent.
            return !string.IsNullOrEmpty(code) && _byPlayerCode.TryGetValue(code, out Report r) ? r.Scent : 0f;
        }

        /// <summary>
        /// Empty means no usable code: missing and not local, or reading the player threw. Every
        /// caller treats empty as unknown.
        /// </summary>
        internal static string PlayerCodeOf(Player p)
        {
            if (p == null) return string.Empty;
            try
            {
                var code = p.PlayerCode;
                if (!string.IsNullOrEmpty(code) && code != "0") return code;
                // The local player without a code of its own is keyed by the sentinel.
                if (IsLocal(p)) return LOCAL_SENTINEL;
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        private static bool IsLocal(Player p)
        {
            try
            {
                return p != null && p == Player.Local;
            }
            catch { return false; }
        }
    }

    // ---- Publishing what this machine's own player is carrying ---------

    /// <summary>
    /// Publishes this machine's own player's contraband: recorded locally, and sent to the host
    /// when this machine is a client in a lobby.
    /// </summary>
    internal static class K9ContrabandPublisher
    {
        // Evaluated twice a second; a report is sent on change, and a report of the same values
        // every five seconds.
        private const float EVAL_INTERVAL = 0.5f;
        private const float HEARTBEAT_INTERVAL = 5f;

        private static float _nextEval;
        private static float _nextHeartbeat;
        private static uint _seq;

        private static bool _lastCarrying;
        private static byte _lastMinStealth = K9ContrabandRegistry.NO_STEALTH;
        private static float _lastScent;
        // The first report is always sent, even when it says the default.
        private static bool _everPublished;

        internal static void Reset()
        {
            _nextEval = 0f;
            _nextHeartbeat = 0f;
            _seq = 0;
            _lastCarrying = false;
            _lastMinStealth = K9ContrabandRegistry.NO_STEALTH;
            _lastScent = 0f;
            _everPublished = false;
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // After Reset, _nextEval is 0, so the first Tick evaluates at once.
            if (now < _nextEval) return;
            _nextEval = now + EVAL_INTERVAL;

            Player local = SafeLocalPlayer();
            if (local == null) return;
            string code = K9ContrabandRegistry.PlayerCodeOf(local);
            if (string.IsNullOrEmpty(code)) return;

            Scan(out bool carrying, out byte minStealth, out float scent);

            bool changed = !_everPublished
                || carrying != _lastCarrying
                || minStealth != _lastMinStealth
                // A threshold rather than equality: the total is a float sum.
                || Mathf.Abs(scent - _lastScent) > 0.05f;
            // A 5 s heartbeat against the registry's 15 s staleness lets two heartbeats go missing
            // before the host treats this player as carrying nothing.
            bool heartbeat = now >= _nextHeartbeat;
            if (!changed && !heartbeat) return;

            _lastCarrying = carrying;
            _lastMinStealth = minStealth;
            _lastScent = scent;
            _everPublished = true;
            // Any send, changed or not, pushes the next heartbeat 5 s away.
            _nextHeartbeat = now + HEARTBEAT_INTERVAL;
            // Incremented before use, so the first report after Reset is seq 1. If it wraps to 0,
            // Submit accepts it because seq 0 skips the order check.
            _seq++;

            // Recorded locally even on a client, so this machine's own K9 logic sees its player.
            K9ContrabandRegistry.Submit(code, _seq, carrying, minStealth, scent);
            // A client also tells the host.
            if (!K9Net.IsServer() && K9SteamLink.Available && K9SteamLink.IsInLobby)
            {
                byte carry = (byte)(carrying ? 1 : 0);
                K9SteamLink.SendContrabandToHost(_seq, carry, minStealth, scent);
            }
            if (changed)
                Logger.Debug($"K9 local contraband {(carrying ? "YES" : "no")} minStealth={minStealth} scent={scent:0.###} seq={_seq}");
        }

        private struct ScanTotals
        {
            internal bool Carrying;
            internal byte MinStealth;
            internal float Scent;
        }

        /// <summary>
        /// Each slot line goes under the summary line, indented.
        /// </summary>
        private static readonly string SlotLinePrefix = Environment.NewLine + "    ";

        private static void ScoreSlot(ItemSlot slot, ref ScanTotals totals, float weight, string where, int index, StringBuilder log)
        {
            var instance = slot?.ItemInstance;
            if (instance == null) return;

            // A quantity below 1 is still scored as one.
            int quantity = Mathf.Max(1, instance.Quantity);
            string suffix = weight < 1f ? $" x {weight:0.##} contained" : "";

            var product = K9Cast.AsProduct(instance);
            if (product != null)
            {
                totals.Carrying = true;
                var applied = product.AppliedPackaging;
                // No packaging counts as stealth 0.
                byte stealth = applied == null ? (byte)0 : (byte)applied.StealthLevel;
                // The lowest stealth across all products wins, starting from NO_STEALTH.
                if (stealth < totals.MinStealth) totals.MinStealth = stealth;

                string packagingId = applied == null ? K9ScentTable.UnpackagedKey : applied.ID;
                int units = applied == null ? 1 : Mathf.Max(1, applied.Quantity);
                int totalUnits = quantity * units;
                float unitSmell = K9ScentTable.SmellOf(product.ID, true);
                // For example, 3 packs of 5 units is 15 units. With unitSmell 0.2, multiplier 0.5
                // and weight 0.5, that gives 0.2 × 15 × 0.5 × 0.5 = 0.75.
                float smell = unitSmell * totalUnits * K9ScentTable.PackagingMultiplier(packagingId) * weight;
                totals.Scent += smell;

                if (log != null) log.Append(SlotLinePrefix).Append($"{where} {index}: {product.ID} x{quantity} in '{packagingId}' " +
                    $"({units}/pack = {totalUnits} units) smell {unitSmell:0.###} x {K9ScentTable.PackagingMultiplier(packagingId):0.##} hidden{suffix} -> {smell:0.###}");
                // A product is scored once and never also as a loose item.
                return;
            }

            // A loose item that is not legal.
            var def = instance.Definition;
            // Items with no definition, or legal ones, add nothing.
            if (def == null || def.legalStatus == ELegalStatus.Legal) return;

            totals.Carrying = true;
            // An unpackaged illegal item means the player has no stealth at all.
            totals.MinStealth = 0;

            float looseSmell = K9ScentTable.SmellOf(def.ID, false);
            float looseTotal = looseSmell * quantity * weight;
            totals.Scent += looseTotal;

            if (log != null) log.Append(SlotLinePrefix).Append($"{where} {index}: {def.ID} x{quantity} (illegal, unpackaged) " +
                $"smell {looseSmell:0.###}{suffix} -> {looseTotal:0.###}");
        }

        private static void Scan(out bool carrying, out byte minStealth, out float scent)
        {
            // With nothing found, minStealth stays at NO_STEALTH and carrying stays false,
            // matching the "not carrying" byte.
            var totals = new ScanTotals { Carrying = false, MinStealth = K9ContrabandRegistry.NO_STEALTH, Scent = 0f };
            K9ScentTable.DiscoverOnce();
            bool verbose = K9Config.DebugLogging.Value;
            // The per-slot log is built only when debug logging is on. ScoreSlot skips logging on
            // a null builder.
            StringBuilder log = verbose ? new StringBuilder() : null;

            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv != null && inv.hotbarSlots != null)
                {
                    int i = -1;
                    foreach (var slot in inv.hotbarSlots)
                    {
                        i++;
                        ScoreSlot(slot, ref totals, 1f, "slot", i, log);
                    }
                }
                ScanContainers(ref totals, log);
            }
            catch (Exception ex)
            {
                // What was scored before the throw is still published.
                Logger.Debug($"K9 contraband scan threw ({ex.Message}); reporting what it had scored before that point.");
            }

            carrying = totals.Carrying;
            minStealth = totals.MinStealth;
            scent = totals.Scent;

            if (verbose && log != null && log.Length > 0)
                Logger.Debug($"K9 scent scan: total {scent:0.###} " +
                    $"(full radius at {K9Config.ScentFullRadiusScore.Value:0.##}, " +
                    $"so x{K9ScentTable.RadiusMultiplier(scent):0.##} of SniffRadius)" + log);
        }

        // The containers the local player carries, weighted by K9ScentTable.BackpackWeight.
        private static void ScanContainers(ref ScanTotals totals, StringBuilder log)
        {
            float backpackWeight = K9ScentTable.BackpackWeight;
            // A weight of 0 or less leaves containers out of the scent entirely.
            if (backpackWeight <= 0f) return;

            var local = SafeLocalPlayer();
            if (local == null) return;

            foreach (var c in Containers(local))
            {
                if (c == null || c.ItemSlots == null) continue;
                string where = string.IsNullOrEmpty(c.StorageEntityName) ? "container" : c.StorageEntityName;

                int i = -1;
                foreach (var slot in c.ItemSlots)
                {
                    i++;
                    ScoreSlot(slot, ref totals, backpackWeight, where, i, log);
                }
            }
        }

        // Every StorageEntity in the local player's object tree, cached for five seconds.
        private const float CONTAINER_RESCAN_INTERVAL = 5f;
        private static StorageEntity[] _containers;
        private static Player _containersFor;
        private static float _containersFreshUntil;

        private static StorageEntity[] Containers(Player local)
        {
            // The cache holds only for the same player and until the interval passes on Time.time.
            bool fresh = _containers != null && _containersFor == local && Time.time < _containersFreshUntil;
            if (fresh && _containers != null)
            {
                foreach (var cached in _containers)
                {
                    // A destroyed Unity object compares equal to null, so a container that went
                    // away forces a rescan.
                    if (cached == null) { fresh = false; break; }
                }
            }
            if (!fresh)
            {
                try
                {
                    // Inactive children are included, so a container that is switched off still
                    // counts.
                    _containers = local == null
                        ? Array.Empty<StorageEntity>()
                        : (StorageEntity[])local.GetComponentsInChildren<StorageEntity>(true);
                }
                catch { _containers = Array.Empty<StorageEntity>(); }
                // A null result is treated as empty.
                if (_containers == null) _containers = Array.Empty<StorageEntity>();
                _containersFor = local;
                _containersFreshUntil = Time.time + CONTAINER_RESCAN_INTERVAL;
            }
            return _containers;
        }

        private static Player SafeLocalPlayer()
        {
            try { return Player.Local; }
            catch { return null; }
        }
    }
}
