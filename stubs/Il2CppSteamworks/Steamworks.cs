// Stand-in for Steam (Il2CppSteamworks, Steamworks.NET as the game ships it): an in-process
// Steam with one lobby (members, lobby data, per-member data) and a P2P packet queue per member
// and channel. The local user is one member; a test or the example can add another member and
// act for it: send packets as it, read what it was sent, set its data.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSteamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => !(a == b);
        public bool Equals(CSteamID other) => this == other;
        public override bool Equals(object obj) => obj is CSteamID other && this == other;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendReliable = 2 }

    public static class SteamAPI
    {
        public static bool IsRunning { get; private set; }
        public static CSteamID LocalUser { get; private set; }

        /// <summary>Starts Steam for the local user.</summary>
        public static void Start(ulong steamId, string name) { LocalUser = new CSteamID(steamId); IsRunning = true; }
    }

    /// <summary>The one lobby of the in-process Steam.</summary>
    public static class SteamMatchmaking
    {
        private static readonly Dictionary<CSteamID, string> _members = new();
        private static readonly Dictionary<CSteamID, Dictionary<string, string>> _memberData = new();
        private static int _lobbyCount;

        public static ulong LobbyId { get; private set; }
        public static CSteamID Owner { get; private set; }
        public static Dictionary<string, string> LobbyData { get; } = new();
        public static IReadOnlyDictionary<CSteamID, string> Members => _members;
        public static bool IsMember(CSteamID id) => LobbyId != 0 && _members.ContainsKey(id);

        /// <summary>Opens a new lobby owned by the given member.</summary>
        public static void CreateLobby(CSteamID owner, string name)
        {
            Close();
            LobbyId = 109775240000000000UL + (ulong)++_lobbyCount;
            Owner = owner;
            Join(owner, name);
        }

        public static void Join(CSteamID member, string name) { _members[member] = name; _memberData[member] = new(); }

        public static void Leave(CSteamID member)
        {
            _members.Remove(member);
            _memberData.Remove(member);
            if (member == Owner) Close();
        }

        public static void Close()
        {
            LobbyId = 0;
            _members.Clear();
            _memberData.Clear();
            LobbyData.Clear();
        }

        public static void SetMemberData(CSteamID member, string key, string value)
        {
            if (_memberData.TryGetValue(member, out var data)) data[key] = value;
        }

        public static string GetMemberData(CSteamID member, string key) =>
            _memberData.TryGetValue(member, out var data) && data.TryGetValue(key, out var v) ? v : string.Empty;
    }

    public static class SteamNetworking
    {
        private static readonly Dictionary<(CSteamID To, int Channel), Queue<(CSteamID From, byte[] Data)>> _queues = new();

        private static Queue<(CSteamID From, byte[] Data)> QueueOf(CSteamID to, int channel)
        {
            if (!_queues.TryGetValue((to, channel), out var q)) _queues[(to, channel)] = q = new();
            return q;
        }

        /// <summary>Sends a packet from one member to another; only members of the lobby can be reached.</summary>
        public static bool SendP2PPacketFrom(CSteamID from, CSteamID to, byte[] data, EP2PSend sendType, int channel)
        {
            if (!SteamMatchmaking.IsMember(to) || !SteamMatchmaking.IsMember(from)) return false;
            if (sendType != EP2PSend.k_EP2PSendReliable && data.Length > 1200) return false;
            QueueOf(to, channel).Enqueue((from, (byte[])data.Clone()));
            return true;
        }

        public static bool SendP2PPacket(CSteamID to, byte[] data, uint size, EP2PSend sendType, int channel) =>
            SendP2PPacketFrom(SteamAPI.LocalUser, to, data.Take((int)size).ToArray(), sendType, channel);

        /// <summary>Takes the next packet a member was sent on a channel, or null.</summary>
        public static byte[] ReadP2PPacketFor(CSteamID member, int channel, out CSteamID sender)
        {
            sender = default;
            var q = QueueOf(member, channel);
            if (q.Count == 0) return null;
            var (from, data) = q.Dequeue();
            sender = from;
            return data;
        }

        public static bool IsP2PPacketAvailable(out uint size, int channel)
        {
            var q = QueueOf(SteamAPI.LocalUser, channel);
            size = q.Count > 0 ? (uint)q.Peek().Data.Length : 0;
            return q.Count > 0;
        }

        public static bool ReadP2PPacket(Il2CppStructArray<byte> dest, uint cubDest, out uint bytesRead, out CSteamID remote, int channel)
        {
            byte[] data = ReadP2PPacketFor(SteamAPI.LocalUser, channel, out remote);
            bytesRead = 0;
            if (data == null) return false;
            bytesRead = (uint)Math.Min(data.Length, Math.Min(cubDest, dest.Length));
            data.AsSpan(0, (int)bytesRead).CopyTo(dest.AsSpan());
            return true;
        }
    }
}
