/*
 * Connects the mod to Steam lobbies and peer-to-peer packets for multiplayer. Init builds the
 * client, subscribes to lobby events and registers typed message handlers; Pump must then be
 * called repeatedly to run the library's incoming queue and to drain channel 77 itself, handing
 * each packet to Dispatch and on to the same handlers. The host writes lobby-wide keys (host,
 * protocol, tuning, scents), and clients apply the tuning and scent values once per distinct
 * string. On clients, unit and snapshot messages are accepted only from the lobby host. Every
 * message is pipe-separated UTF-8 text that starts with the protocol version, and Accepted is set
 * only when every field parses and the version matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
using K9_Patrol.Source.Utils;
using SteamNetworkLib;
using SteamNetworkLib.Core;
using SteamNetworkLib.Events;
using SteamNetworkLib.Models;
using SteamNetworkLib.Utilities;

namespace K9_Patrol.Source.Networking
{
    /// <summary>
    /// Every public send, publish and query method returns without effect while _client is null
    /// (Init failed, or after Dispose) or while not in a lobby. Warnings and faults are logged once
    /// per key through the three HashSets.
    /// </summary>
    internal sealed class K9SteamLinkImpl : IK9SteamLink
    {
        /// <summary>
        /// The one Steam P2P channel this class sends on, accepts through the receive rules and
        /// drains directly in DrainOurChannel.
        /// </summary>
        private const int CHANNEL = 77;
        /// <summary>
        /// KEY_HOST, KEY_PROTO, KEY_CFG and KEY_SCENTS are lobby-wide data written only by the host
        /// in PublishHostKeys. KEY_MOD is per-member data written by each machine in
        /// PublishModBeacon.
        /// </summary>
        private const string KEY_HOST = "k9p.host";
        private const string KEY_PROTO = "k9p.proto";
        private const string KEY_CFG = "k9p.cfg";
        private const string KEY_SCENTS = "k9p.scents";
        private const string KEY_MOD = "k9p.mod";

        private SteamNetworkClient _client;
        private string _localPlayerCode = string.Empty;
        /// <summary>
        /// The last tuning and scent payloads applied or published. They let repeated
        /// LobbyDataChanged events and the re-read in ReadHostKeys skip identical strings, and they
        /// are cleared on leaving a lobby.
        /// </summary>
        private string _lastTuningSeen = string.Empty;
        private string _lastScentsSeen = string.Empty;
        /// <summary>
        /// Location names that PumpFault has already logged. Dispatch builds one name per message
        /// type, so each type gets its own first report.
        /// </summary>
        private readonly HashSet<string> _pumpFaultsReported = new HashSet<string>();
        /// <summary>
        /// Steam IDs already warned for sending host-only messages while not being the host.
        /// </summary>
        private readonly HashSet<ulong> _impostorWarned = new HashSet<ulong>();
        /// <summary>
        /// "steamId:type" keys already warned for rejected or malformed messages.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();
        private bool _firstPacketLogged;

        /// <summary>
        /// 512 * 1024 = 524,288 bytes. Larger packets are read into a buffer of this size and
        /// dropped.
        /// </summary>
        private const uint MAX_PACKET_BYTES = 512 * 1024;
        /// <summary>
        /// Bounds the work of one Pump call. Packets still queued wait for the next call.
        /// </summary>
        private const int MAX_PACKETS_PER_PUMP = 64;

        public bool IsInLobby => _client != null && _client.IsInLobby;
        public string LocalPlayerCode => _localPlayerCode;

        public bool Init()
        {
            // Receive only K9's own channel. The default send type is reliable
            // so an ordinary send is never silently downgraded.
            var rules = new NetworkRules
            {
                MinReceiveChannel = CHANNEL,
                MaxReceiveChannel = CHANNEL,
                DefaultSendType = EP2PSend.k_EP2PSendReliable
            };
            // If Initialize fails, _client is reset to null so that every other member stays
            // inert, and Init reports false.
            _client = new SteamNetworkClient(rules);
            if (!_client.Initialize())
            {
                _client = null;
                return false;
            }

            // The player code is the local SteamID64 written as invariant text. If this throws,
            // the code stays empty until OnJoinedAnyLobby tries again.
            try { _localPlayerCode = _client.LocalPlayerId64.ToString(K9Proto.Inv); }
            catch { }

            // Each subscription here is removed again in Dispose.
            _client.OnLobbyJoined += HandleLobbyJoined;
            _client.OnLobbyCreated += HandleLobbyCreated;
            _client.OnLobbyLeft += HandleLobbyLeft;
            _client.OnLobbyDataChanged += HandleLobbyDataChanged;
            _client.OnMemberJoined += HandleMemberJoined;

            // These same four handlers are also called by Dispatch for packets that
            // DrainOurChannel reads itself.
            _client.RegisterMessageHandler<K9ContrabandMessage>(HandleContraband);
            _client.RegisterMessageHandler<K9UnitMessage>(HandleUnit);
            _client.RegisterMessageHandler<K9SnapshotMessage>(HandleSnapshot);
            _client.RegisterMessageHandler<K9EventMessage>(HandleEvent);

            Logger.Msg($"K9 Steam client initialised on channel {CHANNEL}. " +
                       $"localPlayerCode={_localPlayerCode} inLobby={_client.IsInLobby} " +
                       $"steamSaysHost={SafeIsHost()} fishNetSaysServer={K9Net.IsServer()}");

            // When Init runs while already inside a lobby, the join work runs here directly
            // instead of waiting for a join or create event.
            if (_client.IsInLobby) OnJoinedAnyLobby();
            return true;
        }

        /// <summary>
        /// The library's queue is processed first, then channel 77. Each step has its own fault
        /// handling, so a throw in the first still lets the second run.
        /// </summary>
        public void Pump()
        {
            if (_client == null) return;
            try { _client.ProcessIncomingMessages(); }
            catch (Exception ex) { PumpFault("ProcessIncomingMessages", ex); }
            DrainOurChannel();
        }

        /// <summary>
        /// K9's own reader for its own channel. Reads at most
        /// <see cref="MAX_PACKETS_PER_PUMP"/> packets per call and hands each
        /// one to <see cref="Dispatch"/>.
        /// </summary>
        private void DrainOurChannel()
        {
            // A throw anywhere ends draining for this call and is reported once under
            // "DrainOurChannel".
            try
            {
                int budget = MAX_PACKETS_PER_PUMP;
                // The post-decrement allows exactly 64 iterations: with 70 packets queued, 64 are
                // handled now and 6 wait. Discarded packets also use up budget.
                while (budget-- > 0)
                {
                    uint size;
                    // An empty queue ends the loop before the budget runs out.
                    if (!SteamNetworking.IsP2PPacketAvailable(out size, CHANNEL)) return;

                    // Read our own channel and nothing else.
                    if (size == 0 || size > MAX_PACKET_BYTES)
                    {
                        // Empty or oversized: read it and drop it.
                        ReadAndDiscard(size);
                        // The discarded packet has been read off the queue, so the loop moves on
                        // to the next packet.
                        continue;
                    }

                    uint bytesRead;
                    CSteamID sender;
                    // The buffer is sized to the size Steam announced, which is between 1 and
                    // 524,288 bytes at this point.
                    var buffer = new Il2CppStructArray<byte>(size);
                    // A failed read stops draining for this call instead of retrying the same
                    // packet.
                    if (!SteamNetworking.ReadP2PPacket(buffer, size, out bytesRead, out sender, CHANNEL)) return;
                    if (bytesRead == 0) continue;

                    // Only the bytes actually read are copied into a managed array, so the
                    // serializer never sees trailing buffer bytes.
                    byte[] payload = new byte[(int)bytesRead];
                    buffer.AsSpan().Slice(0, (int)bytesRead).CopyTo(payload);

                    // Logged only once for the lifetime of this instance, as proof that packets
                    // arrive in this direction.
                    if (!_firstPacketLogged)
                    {
                        _firstPacketLogged = true;
                        Logger.Msg($"K9 first P2P packet received on channel {CHANNEL} " +
                                   $"from {sender.m_SteamID} ({bytesRead} bytes). The wire is live in this direction.");
                    }

                    Dispatch(payload, sender);
                }
            }
            catch (Exception ex) { PumpFault("DrainOurChannel", ex); }
        }

        /// <summary>
        /// Packets that fail the header check, or that have no type, are dropped without logging.
        /// Type names other than the four known ones fall through the chain with no action. Each
        /// handler gets a fresh message from CreateMessage and judges it by its Accepted flag.
        /// </summary>
        private void Dispatch(byte[] payload, CSteamID sender)
        {
            string type;
            try
            {
                if (!MessageSerializer.IsValidMessage(payload)) return;
                type = MessageSerializer.GetMessageType(payload);
            }
            catch (Exception ex) { PumpFault("Dispatch/header", ex); return; }

            if (string.IsNullOrEmpty(type)) return;
            try
            {
                if (type == K9ContrabandMessage.TypeName)
                    HandleContraband(MessageSerializer.CreateMessage<K9ContrabandMessage>(payload), sender);
                else if (type == K9UnitMessage.TypeName)
                    HandleUnit(MessageSerializer.CreateMessage<K9UnitMessage>(payload), sender);
                else if (type == K9SnapshotMessage.TypeName)
                    HandleSnapshot(MessageSerializer.CreateMessage<K9SnapshotMessage>(payload), sender);
                else if (type == K9EventMessage.TypeName)
                    HandleEvent(MessageSerializer.CreateMessage<K9EventMessage>(payload), sender);
            }
            catch (Exception ex) { PumpFault("Dispatch/" + type, ex); }
        }

        /// <summary>
        /// Reads one packet only to remove it from the queue. The result and any exception are
        /// ignored.
        /// </summary>
        private void ReadAndDiscard(uint size)
        {
            try
            {
                uint n;
                CSteamID s;
                // The buffer size is clamped. An announced size of 0 gets a 1-byte buffer, 600,000
                // gets 524,288, and 1,000 gets 1,000.
                uint cap = size == 0 ? 1 : size > MAX_PACKET_BYTES ? MAX_PACKET_BYTES : size;
                var sink = new Il2CppStructArray<byte>(cap);
                SteamNetworking.ReadP2PPacket(sink, cap, out n, out s, CHANNEL);
            }
            catch { }
        }

        // Logs only the first fault at each location.
        private void PumpFault(string where, Exception ex)
        {
            // HashSet.Add returns false for a location already seen, so a second fault at
            // "DrainOurChannel" returns here without logging.
            if (!_pumpFaultsReported.Add(where)) return;
            Logger.Error($"K9 pump fault in {where}: {ex.GetType().Name}: {ex.Message}. " +
                         "Further faults here will be silent.");
        }

        /// <summary>
        /// Unsubscribing, disposing and clearing are each guarded, so a throw in one step does not
        /// skip the next. Calling it again returns at the null check.
        /// </summary>
        public void Dispose()
        {
            if (_client == null) return;
            try
            {
                _client.OnLobbyJoined -= HandleLobbyJoined;
                _client.OnLobbyCreated -= HandleLobbyCreated;
                _client.OnLobbyLeft -= HandleLobbyLeft;
                _client.OnLobbyDataChanged -= HandleLobbyDataChanged;
                _client.OnMemberJoined -= HandleMemberJoined;
            }
            catch { }
            try { _client.Dispose(); }
            catch { }
            _client = null;
        }

        /// <summary>
        /// Creating a lobby and joining one both run the same join work.
        /// </summary>
        private void HandleLobbyJoined(object s, LobbyJoinedEventArgs e) => OnJoinedAnyLobby();
        private void HandleLobbyCreated(object s, LobbyCreatedEventArgs e) => OnJoinedAnyLobby();

        /// <summary>
        /// Clears host-supplied tuning and scents, and also the seen-caches, so rejoining a lobby
        /// with the same payloads applies them again instead of skipping them as duplicates.
        /// </summary>
        private void HandleLobbyLeft(object s, LobbyLeftEventArgs e)
        {
            K9DogTuning.Clear();
            // The scent table belongs to the lobby that set it.
            K9ScentTable.ClearHostTable();
            _lastTuningSeen = string.Empty;
            _lastScentsSeen = string.Empty;
            Logger.Debug("K9 left the lobby; dog tuning and scent table reset to local values.");
        }

        /// <summary>
        /// Steps run in this order: refresh the player code, publish the beacon, read the host
        /// keys, then compare the two host opinions.
        /// </summary>
        private void OnJoinedAnyLobby()
        {
            try { _localPlayerCode = _client.LocalPlayerId64.ToString(K9Proto.Inv); }
            catch { }

            // Announce that this machine runs K9.
            PublishModBeacon();

            ReadHostKeys();
            bool steam = SafeIsHost();
            bool fish = K9Net.IsServer();
            Logger.Msg($"K9 lobby ready. localPlayerCode={_localPlayerCode} steamSaysHost={steam} fishNetSaysServer={fish}");
            // Only a disagreement is warned about. FishNet's K9Net.IsServer decides host-only
            // behaviour everywhere else in this class.
            if (steam != fish)
                Logger.Warning($"K9: Steam and FishNet disagree about who is the host (steam={steam}, fishnet={fish}). " +
                               "FishNet's answer is the one being used. If K9 behaves oddly in this session, start here.");
        }

        private void HandleMemberJoined(object s, MemberJoinedEventArgs e)
        {
            // Clients ignore member joins. On the host, K9NetSync takes over the re-publishing.
            if (!K9Net.IsServer()) return;
            Logger.Debug("K9: member joined (" + SafeName(e) + "); host will re-publish keys and snapshot.");
            K9NetSync.OnMemberJoinedServerSide();
        }

        /// <summary>
        /// Only the tuning and scent keys are acted on; other keys are ignored. Failures are logged
        /// at debug level only.
        /// </summary>
        private void HandleLobbyDataChanged(object s, LobbyDataChangedEventArgs e)
        {
            try
            {
                if (e == null) return;
                if (e.Key == KEY_CFG) ApplyTuningIfNew(e.NewValue);
                else if (e.Key == KEY_SCENTS) ApplyScentsIfNew(e.NewValue);
            }
            catch (Exception ex)
            {
                Logger.Debug("K9 lobby data change: " + ex.Message);
            }
        }

        /// <summary>
        /// Lobby data can arrive after the join event, so this read may find empty keys.
        /// ApplyTuningIfNew and ApplyScentsIfNew skip empty values, and HandleLobbyDataChanged
        /// applies them once they arrive.
        /// </summary>
        private void ReadHostKeys()
        {
            try
            {
                // Data can lag the join event, so the tuning and scent keys are
                // applied again on LobbyDataChanged as well.
                string proto = _client.GetLobbyData(KEY_PROTO);
                // The mismatch warning needs the key to be present, to parse as an integer and to
                // differ from Version. A missing or unparsable key produces no warning.
                if (!string.IsNullOrEmpty(proto) && K9Proto.TryVersion(proto, out int remote) && remote != K9Proto.Version)
                {
                    Logger.Warning($"K9 PROTOCOL MISMATCH: this machine speaks {K9Proto.Version}, the host speaks {remote}. " +
                                   "K9 multiplayer will not work in this lobby until both machines run the same mod version.");
                }

                ApplyTuningIfNew(_client.GetLobbyData(KEY_CFG));
                ApplyScentsIfNew(_client.GetLobbyData(KEY_SCENTS));
            }
            catch (Exception ex)
            {
                Logger.Debug("K9 could not read host keys: " + ex.Message);
            }
        }

        /// <summary>
        /// Empty payloads and the last seen payload are skipped. The payload is recorded before the
        /// server check, so the host notes its own value but never applies it.
        /// </summary>
        private void ApplyTuningIfNew(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            if (payload == _lastTuningSeen) return;
            _lastTuningSeen = payload;
            if (K9Net.IsServer()) return;
            K9DogTuning.ApplyHostPayload(payload);
        }

        /// <summary>
        /// Same rule as ApplyTuningIfNew, for the scent table.
        /// </summary>
        private void ApplyScentsIfNew(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            if (payload == _lastScentsSeen) return;
            _lastScentsSeen = payload;
            if (K9Net.IsServer()) return;
            K9ScentTable.ApplyHostPayload(payload);
        }

        /// <summary>
        /// Only a host inside a lobby writes. Null payloads are written as empty strings, and the
        /// seen-caches are set to the written values so a data-change event with the same strings
        /// is skipped.
        /// </summary>
        public void PublishHostKeys(string tuningPayload, string scentsPayload)
        {
            if (_client == null || !_client.IsInLobby) return;
            if (!K9Net.IsServer()) return;

            _client.SetLobbyData(KEY_HOST, _localPlayerCode);
            _client.SetLobbyData(KEY_PROTO, K9Proto.Version.ToString(K9Proto.Inv));
            _client.SetLobbyData(KEY_CFG, tuningPayload ?? string.Empty);
            _lastTuningSeen = tuningPayload ?? string.Empty;
            string scents = scentsPayload ?? string.Empty;
            _client.SetLobbyData(KEY_SCENTS, scents);
            _lastScentsSeen = scents;

            Logger.Msg($"K9 host keys published. host={_localPlayerCode} proto={K9Proto.Version} " +
                       $"cfg={tuningPayload} scents={DescribeScents(scents)}");
        }

        /// <summary>
        /// Used only for logging. It expects exactly seven '|' fields and reports the '~' counts of
        /// fields 4 to 6 plus the UTF-8 size. For example, "a|b|c|d|x~y|z|~~" gives "1/0/2 (16
        /// bytes)".
        /// </summary>
        private static string DescribeScents(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return "(none - clients stay on their own files)";
            try
            {
                var parts = payload.Split('|');
                if (parts.Length != 7) return $"(unrecognised, {payload.Length} chars)";
                // Counts of '~' in the last three fields.
                return $"{ CountOf(parts[4]) }/{ CountOf(parts[5]) }/{ CountOf(parts[6]) } " +
                       $"({Encoding.UTF8.GetByteCount(payload)} bytes)";
            }
            catch { return "(undescribable)"; }
        }

        /// <summary>
        /// Counts '~' characters, for example "a~b~" gives 2 and "" gives 0.
        /// </summary>
        internal static int CountOf(string field)
        {
            int count = 0;
            for (int i = 0; i < field.Length; i++)
                if (field[i] == '~') count++;
            return count;
        }

        /// <summary>Announce that this machine runs K9.</summary>
        public void PublishModBeacon()
        {
            if (_client == null || !_client.IsInLobby) return;
            // The value is BuildVersion.Value, a slash, then the protocol number.
            // GetMembersWithoutMod only checks that it is present and non-empty.
            _client.SetMyData(KEY_MOD, $"{BuildVersion.Value}/{K9Proto.Version}");
            Logger.Debug($"K9 mod beacon published: {BuildVersion.Value}/{K9Proto.Version}");
        }

        /// <summary>
        /// Members of this lobby, other than this machine, that have not
        /// published the mod beacon, each as "name (SteamID64)".
        /// </summary>
        public List<string> GetMembersWithoutMod()
        {
            var absent = new List<string>();
            if (_client == null || !_client.IsInLobby) return absent;
            // Beacons are fetched once for all players, keyed by SteamId. A member with no entry
            // or an empty value counts as lacking the mod.
            var allData = _client.GetDataForAllPlayers(KEY_MOD);
            foreach (var m in _client.GetLobbyMembers())
            {
                if (m == null) continue;
                if (m.SteamId64 == _client.LocalPlayerId64) continue; // skip this machine
                if (!allData.TryGetValue(m.SteamId, out string beacon) || string.IsNullOrEmpty(beacon))
                    absent.Add($"{m.DisplayName} ({m.SteamId64})");
            }
            return absent;
        }
        
        /// <summary>
        /// Sends reliably to the host member only. Send faults are logged by the continuation, and
        /// the final debug line runs as soon as the send starts, not when it completes.
        /// </summary>
        public void SendContrabandToHost(uint seq, byte flags, byte minStealth, float scent)
        {
            if (_client == null || !_client.IsInLobby) return;
            var host = _client.GetHostMember();
            if (host == null) { Logger.Debug("K9 contraband: no host member yet."); return; }
            var msg = new K9ContrabandMessage(seq, flags, minStealth, scent);
            Task<bool> task = _client.P2PManager.SendMessageAsync(host.SteamId, msg, CHANNEL, EP2PSend.k_EP2PSendReliable);
            if (task != null)
                task.ContinueWith(x => { if (x.IsFaulted) Logger.Debug("K9 contraband send faulted: " + x.Exception?.GetBaseException().Message); },
                                  TaskContinuationOptions.OnlyOnFaulted);
            Logger.Debug($"K9 contraband published seq={seq} flags={flags} minStealth={minStealth} scent={scent:0.###} -> host {host.SteamId64}");
        }

        public void BroadcastEvent(byte kind, int officerId, string officerGuid)
        {
            if (_client == null || !_client.IsInLobby) return;
            // The kind byte is carried as Kind and serialized back as the same byte value.
            var ev = new K9EventMessage((K9EventMessage.Kind)kind, officerId, officerGuid);
            _client.P2PManager.BroadcastMessage(ev, CHANNEL, EP2PSend.k_EP2PSendReliable);
            Logger.Debug($"K9 event broadcast kind={kind} officer={officerId}");
        }

        public void BroadcastUnit(byte op, int officerId, string officerGuid, byte state, string targetPlayerCode)
        {
            if (_client == null || !_client.IsInLobby) return;
            // A null guid or target becomes an empty string in the K9UnitMessage constructor.
            var msg = new K9UnitMessage((K9UnitMessage.Op)op, officerId, officerGuid, state, targetPlayerCode);
            _client.P2PManager.BroadcastMessage(msg, CHANNEL, EP2PSend.k_EP2PSendReliable);
            Logger.Debug($"K9 unit broadcast op={op} officer={officerId} state={state} target='{targetPlayerCode}'");
        }

        public void BroadcastSnapshot(List<K9SnapshotEntry> entries)
        {
            if (_client == null || !_client.IsInLobby) return;
            // A null entries list produces a snapshot with no entries.
            var wire = new List<K9SnapshotMessage.Entry>(entries?.Count ?? 0);
            if (entries != null) foreach (var e in entries)
                wire.Add(new K9SnapshotMessage.Entry { OfficerId = e.OfficerId, OfficerGuid = e.OfficerGuid, State = e.State, TargetPlayerCode = e.TargetPlayerCode });
            var msg = new K9SnapshotMessage(wire);

            // Snapshots go unreliable unless they exceed the unreliable packet
            // limit, in which case they go reliable.
            try
            {
                // If the limit is 1,200 bytes and the snapshot serializes to 1,500, it is sent
                // reliable and the method returns. If measuring throws, the snapshot falls through
                // to the unreliable send below.
                int limit = _client.P2PManager.GetMaxPacketSize(EP2PSend.k_EP2PSendUnreliable);
                int actual = msg.Serialize()?.Length ?? 0;
                if (actual > limit)
                {
                    Logger.Warning($"K9 snapshot is {actual} bytes against a {limit}-byte limit for {wire.Count} units - " +
                                   "sending reliable instead. If this appears, the snapshot needs splitting.");
                    _client.P2PManager.BroadcastMessage(msg, CHANNEL, EP2PSend.k_EP2PSendReliable);
                    return;
                }
            }
            catch { }
            _client.P2PManager.BroadcastMessage(msg, CHANNEL, EP2PSend.k_EP2PSendUnreliable);
        }

        /// <summary>
        /// Rejected messages are warned once per sender and type. Only the server raises
        /// OnContraband, keyed by the sender's player code, and there is no host check here because
        /// clients send this message to the host.
        /// </summary>
        private void HandleContraband(K9ContrabandMessage msg, CSteamID sender)
        {
            try
            {
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9ContrabandMessage.TypeName); return; }
                if (!K9Net.IsServer()) return;     // host judges; clients have nothing to do
                string code = K9SteamLink.SteamIdToPlayerCode(sender.m_SteamID);
                K9SteamLink.OnContraband?.Invoke(code, msg.Seq, msg.Flags, msg.MinStealth, msg.Scent);
            }
            catch (Exception ex) { Logger.Debug("K9 contraband handler: " + ex.Message); }
        }

        // Only the host may announce units; anyone in the lobby could otherwise
        // announce a dog and own its commands.
        private bool IsFromHost(CSteamID sender)
        {
            try
            {
                // A missing host member or any exception counts as not-from-host, so the message
                // is dropped.
                var host = _client?.GetHostMember();
                if (host == null) return false;
                return host.SteamId == sender;
            }
            catch { return false; }
        }

        private void WarnImpostorOnce(CSteamID sender, string type)
        {
            // Keyed by sender only, so one warning covers both unit and snapshot messages from
            // that peer.
            if (!_impostorWarned.Add(sender.m_SteamID)) return;
            Logger.Warning($"K9 ignored a '{type}' message from {sender.m_SteamID}, which is not the host of this lobby. " +
                           "Only the host may tell this machine what K9 units exist. Further messages from this peer will be dropped silently.");
        }

        /// <summary>
        /// Checks run in order: parse result, then the host skips the message, then clients require
        /// it to come from the host, and only then is OnUnit raised.
        /// </summary>
        private void HandleUnit(K9UnitMessage msg, CSteamID sender)
        {
            try
            {
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9UnitMessage.TypeName); return; }
                if (K9Net.IsServer()) return;
                if (!IsFromHost(sender)) { WarnImpostorOnce(sender, K9UnitMessage.TypeName); return; }
                K9SteamLink.OnUnit?.Invoke(msg.OpCode, msg.OfficerId, msg.OfficerGuid, msg.State, msg.TargetPlayerCode);
            }
            catch (Exception ex) { Logger.Debug("K9 unit handler: " + ex.Message); }
        }

        /// <summary>
        /// No server or host check: a well-formed event from any peer is raised on every machine,
        /// host included.
        /// </summary>
        private void HandleEvent(K9EventMessage msg, CSteamID sender)
        {
            try
            {
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9EventMessage.TypeName); return; }
                K9SteamLink.OnEvent?.Invoke(msg.KindCode, msg.OfficerId, msg.OfficerGuid);
            }
            catch (Exception ex) { Logger.Debug("K9 event handler: " + ex.Message); }
        }

        /// <summary>
        /// Same checks as HandleUnit. Wire entries are copied field by field into K9SnapshotEntry
        /// objects before OnSnapshot is raised.
        /// </summary>
        private void HandleSnapshot(K9SnapshotMessage msg, CSteamID sender)
        {
            try
            {
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9SnapshotMessage.TypeName); return; }
                if (K9Net.IsServer()) return;
                if (!IsFromHost(sender)) { WarnImpostorOnce(sender, K9SnapshotMessage.TypeName); return; }
                var list = new List<K9SnapshotEntry>(msg.Entries.Count);
                foreach (var w in msg.Entries)
                    list.Add(new K9SnapshotEntry { OfficerId = w.OfficerId, OfficerGuid = w.OfficerGuid, State = w.State, TargetPlayerCode = w.TargetPlayerCode });
                K9SteamLink.OnSnapshot?.Invoke(list);
            }
            catch (Exception ex) { Logger.Debug("K9 snapshot handler: " + ex.Message); }
        }

        private void WarnProtoOnce(CSteamID sender, string type)
        {
            // Combining sender and type gives each peer one warning per message type.
            string key = sender.m_SteamID + ":" + type;
            if (!_warned.Add(key)) return;
            Logger.Warning($"K9 rejected a '{type}' message from {sender.m_SteamID} - wrong protocol version or malformed payload. " +
                           $"This machine speaks protocol {K9Proto.Version}. Further rejections from this peer will be silent.");
        }

        private bool SafeIsHost()
        {
            // Any exception from the client is treated as not host.
            try { return _client != null && _client.IsHost; }
            catch { return false; }
        }

        private static string SafeName(MemberJoinedEventArgs e)
        {
            try { return e?.Member?.DisplayName ?? "?"; }
            catch { return "?"; }
        }
    }

    /// <summary>
    /// Version is the first field of every message and the value published under KEY_PROTO, and
    /// every Deserialize rejects any other version. All numbers use the invariant culture, so 0.5
    /// is always written as "0.5" whatever the local culture.
    /// </summary>
    internal static class K9Proto
    {
        internal const int Version = 2;
        internal static bool TryVersion(string s, out int v) =>
            int.TryParse(s, NumberStyles.Integer, Inv, out v);
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
    
    /// <summary>
    /// Wire form is "version|seq|flags|minStealth|scent". For example, seq 12, flags 1, minStealth
    /// 3 and scent 0.25 give "2|12|1|3|0.25", and a scent of 0.12345 is written as "0.123".
    /// </summary>
    internal sealed class K9ContrabandMessage : P2PMessage
    {
        internal const string TypeName = "k9p.contraband";
        public override string MessageType => TypeName;

        /// <summary>
        /// Starts with Accepted false, which only a successful Deserialize changes.
        /// </summary>
        public K9ContrabandMessage() { }
        internal K9ContrabandMessage(uint seq, byte flags, byte minStealth, float scent)
        { Seq = seq; Flags = flags; MinStealth = minStealth; Scent = scent; Accepted = true; }

        public uint Seq;
        public byte Flags;
        public byte MinStealth;
        public float Scent;

        /// <summary>
        /// Bit 0 of Flags: Flags 3 gives true and Flags 2 gives false.
        /// </summary>
        internal bool Carrying => (Flags & 1) != 0;

        public bool Accepted { get; private set; }

        public override byte[] Serialize()
        {
            string s =
                K9Proto.Version.ToString(K9Proto.Inv) + '|' +
                Seq.ToString(K9Proto.Inv) + '|' +
                Flags.ToString(K9Proto.Inv) + '|' +
                MinStealth.ToString(K9Proto.Inv) + '|' +
                Scent.ToString("0.###", K9Proto.Inv);
            return Encoding.UTF8.GetBytes(s);
        }

        public override void Deserialize(byte[] data)
        {
            // Accepted is reset first, and the fields are assigned together only after every part
            // parses, so a failed parse changes nothing but Accepted.
            Accepted = false;
            try
            {
                string[] p = Encoding.UTF8.GetString(data).Split('|');
                // All five fields are numeric, so any other part count means a malformed payload.
                if (p.Length != 5) return;
                if (!K9Proto.TryVersion(p[0], out int v) || v != K9Proto.Version) return;
                if (!uint.TryParse(p[1], NumberStyles.Integer, K9Proto.Inv, out uint seq)) return;
                if (!byte.TryParse(p[2], NumberStyles.Integer, K9Proto.Inv, out byte fl)) return;
                if (!byte.TryParse(p[3], NumberStyles.Integer, K9Proto.Inv, out byte ms)) return;
                if (!float.TryParse(p[4], NumberStyles.Float, K9Proto.Inv, out float sc)) return;
                Seq = seq; Flags = fl; MinStealth = ms; Scent = sc; Accepted = true;
            }
            catch { }
        }
    }

    /// <summary>
    /// Wire form is "version|op|officerId|guid|state|target". A Spawn of officer 7 with guid "g",
    /// state 0 and an empty target is "2|1|7|g|0|", which still splits into six parts. A '|' inside
    /// guid or target changes the part count, and the receiver rejects the message.
    /// </summary>
    internal sealed class K9UnitMessage : P2PMessage
    {
        internal const string TypeName = "k9p.unit";
        public override string MessageType => TypeName;

        public byte OpCode;
        public int OfficerId;
        public string OfficerGuid = string.Empty;
        public byte State;
        public string TargetPlayerCode = string.Empty;

        public bool Accepted { get; private set; }

        public K9UnitMessage() { }
        internal K9UnitMessage(Op op, int officerId, string officerGuid, byte state, string targetPlayerCode)
        {
            OpCode = (byte)op; OfficerId = officerId; OfficerGuid = officerGuid ?? string.Empty;
            State = state; TargetPlayerCode = targetPlayerCode ?? string.Empty; Accepted = true;
        }

        /// <summary>
        /// Deserialize does not check the op byte against these values; any byte is passed on as
        /// OpCode.
        /// </summary>
        internal enum Op : byte { Spawn = 1, State = 2, Despawn = 3 }

        public override byte[] Serialize()
        {
            string s =
                K9Proto.Version.ToString(K9Proto.Inv) + '|' +
                OpCode.ToString(K9Proto.Inv) + '|' +
                OfficerId.ToString(K9Proto.Inv) + '|' +
                OfficerGuid + '|' +
                State.ToString(K9Proto.Inv) + '|' +
                TargetPlayerCode;
            return Encoding.UTF8.GetBytes(s);
        }

        public override void Deserialize(byte[] data)
        {
            Accepted = false;
            try
            {
                string[] p = Encoding.UTF8.GetString(data).Split('|');
                // The guid and target parts are taken as raw text, so only the three numeric parts
                // and the version are validated.
                if (p.Length != 6) return;
                if (!K9Proto.TryVersion(p[0], out int v) || v != K9Proto.Version) return;
                if (!byte.TryParse(p[1], NumberStyles.Integer, K9Proto.Inv, out byte op)) return;
                if (!int.TryParse(p[2], NumberStyles.Integer, K9Proto.Inv, out int oid)) return;
                if (!byte.TryParse(p[4], NumberStyles.Integer, K9Proto.Inv, out byte st)) return;
                OpCode = op; OfficerId = oid; OfficerGuid = p[3]; State = st; TargetPlayerCode = p[5]; Accepted = true;
            }
            catch { }
        }
    }

    /// <summary>
    /// Wire form is "version|kind|officerId|guid". For example, a Yelp for officer 4 with guid "g"
    /// is "2|1|4|g".
    /// </summary>
    internal sealed class K9EventMessage : P2PMessage
    {
        internal const string TypeName = "k9p.event";
        public override string MessageType => TypeName;

        public byte KindCode;
        public int OfficerId;
        public string OfficerGuid = string.Empty;

        public bool Accepted { get; private set; }

        public K9EventMessage() { }
        internal K9EventMessage(Kind kind, int officerId, string officerGuid)
        {
            KindCode = (byte)kind; OfficerId = officerId; OfficerGuid = officerGuid ?? string.Empty; Accepted = true;
        }

        internal enum Kind : byte { Yelp = 1 }

        public override byte[] Serialize()
        {
            string s =
                K9Proto.Version.ToString(K9Proto.Inv) + '|' +
                KindCode.ToString(K9Proto.Inv) + '|' +
                OfficerId.ToString(K9Proto.Inv) + '|' +
                OfficerGuid;
            return Encoding.UTF8.GetBytes(s);
        }

        public override void Deserialize(byte[] data)
        {
            Accepted = false;
            try
            {
                string[] p = Encoding.UTF8.GetString(data).Split('|');
                // The guid is the last part, so an empty guid still gives four parts, while a '|'
                // inside it gives more and the message is rejected.
                if (p.Length != 4) return;
                if (!K9Proto.TryVersion(p[0], out int v) || v != K9Proto.Version) return;
                if (!byte.TryParse(p[1], NumberStyles.Integer, K9Proto.Inv, out byte k)) return;
                if (!int.TryParse(p[2], NumberStyles.Integer, K9Proto.Inv, out int oid)) return;
                KindCode = k; OfficerId = oid; OfficerGuid = p[3]; Accepted = true;
            }
            catch { }
        }
    }
}
