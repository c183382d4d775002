// Small working replacement for SteamNetworkLib (a Steam lobby and P2P messaging library not
// served by any registry), over the Steamworks stand-in: the client with its lobby events (raised
// when ProcessIncomingMessages sees the lobby change), lobby and member data, typed message
// handlers, the P2P manager, and a serializer whose header carries the message type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Il2CppSteamworks;
using SteamNetworkLib.Core;
using SteamNetworkLib.Events;
using SteamNetworkLib.Models;
using SteamNetworkLib.Utilities;

namespace SteamNetworkLib.Core
{
    public class NetworkRules
    {
        public int MinReceiveChannel { get; set; }
        public int MaxReceiveChannel { get; set; }
        public EP2PSend DefaultSendType { get; set; } = EP2PSend.k_EP2PSendReliable;
    }

    public class P2PManager
    {
        public int GetMaxPacketSize(EP2PSend sendType) => sendType == EP2PSend.k_EP2PSendReliable ? 1024 * 1024 : 1200;

        public Task<bool> SendMessageAsync(CSteamID target, P2PMessage message, int channel, EP2PSend sendType)
        {
            byte[] data = MessageSerializer.Serialize(message);
            return Task.FromResult(SteamNetworking.SendP2PPacket(target, data, (uint)data.Length, sendType, channel));
        }

        public void BroadcastMessage(P2PMessage message, int channel, EP2PSend sendType)
        {
            byte[] data = MessageSerializer.Serialize(message);
            foreach (var member in SteamMatchmaking.Members.Keys.Where(m => m != SteamAPI.LocalUser).ToList())
                SteamNetworking.SendP2PPacket(member, data, (uint)data.Length, sendType, channel);
        }
    }
}

namespace SteamNetworkLib.Models
{
    public abstract class P2PMessage
    {
        public abstract string MessageType { get; }
        public abstract byte[] Serialize();
        public abstract void Deserialize(byte[] data);
    }

    public class MemberInfo
    {
        public CSteamID SteamId { get; set; }
        public ulong SteamId64 => SteamId.m_SteamID;
        public string DisplayName { get; set; }
    }
}

namespace SteamNetworkLib.Events
{
    public class LobbyJoinedEventArgs : EventArgs { }
    public class LobbyCreatedEventArgs : EventArgs { }
    public class LobbyLeftEventArgs : EventArgs { }
    public class LobbyDataChangedEventArgs : EventArgs
    {
        public string Key { get; set; }
        public string NewValue { get; set; }
    }
    public class MemberJoinedEventArgs : EventArgs
    {
        public MemberInfo Member { get; set; }
    }
}

namespace SteamNetworkLib.Utilities
{
    /// <summary>Wire form: "SNL1", one byte of type length, the type in UTF-8, then the message's own bytes.</summary>
    public static class MessageSerializer
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SNL1");

        public static byte[] Serialize(P2PMessage message)
        {
            byte[] type = Encoding.UTF8.GetBytes(message.MessageType);
            return Magic.Concat(new[] { (byte)type.Length }).Concat(type).Concat(message.Serialize()).ToArray();
        }

        public static bool IsValidMessage(byte[] data) =>
            data != null && data.Length > Magic.Length && data.Take(Magic.Length).SequenceEqual(Magic)
            && data.Length >= Magic.Length + 1 + data[Magic.Length];

        public static string GetMessageType(byte[] data) => Encoding.UTF8.GetString(data, Magic.Length + 1, data[Magic.Length]);

        public static T CreateMessage<T>(byte[] data) where T : P2PMessage, new()
        {
            var message = new T();
            message.Deserialize(data.Skip(Magic.Length + 1 + data[Magic.Length]).ToArray());
            return message;
        }
    }
}

namespace SteamNetworkLib
{
    public class SteamNetworkClient : IDisposable
    {
        private readonly NetworkRules _rules;
        private readonly Dictionary<string, Action<byte[], CSteamID>> _handlers = new();
        private ulong _seenLobby;
        private readonly Dictionary<string, string> _seenData = new();
        private readonly HashSet<CSteamID> _seenMembers = new();

        public SteamNetworkClient(NetworkRules rules) { _rules = rules; }

        public P2PManager P2PManager { get; } = new();
        public event EventHandler<LobbyJoinedEventArgs> OnLobbyJoined;
        public event EventHandler<LobbyCreatedEventArgs> OnLobbyCreated;
        public event EventHandler<LobbyLeftEventArgs> OnLobbyLeft;
        public event EventHandler<LobbyDataChangedEventArgs> OnLobbyDataChanged;
        public event EventHandler<MemberJoinedEventArgs> OnMemberJoined;

        public ulong LocalPlayerId64 => SteamAPI.LocalUser.m_SteamID;
        public bool IsInLobby => SteamMatchmaking.IsMember(SteamAPI.LocalUser);
        public bool IsHost => IsInLobby && SteamMatchmaking.Owner == SteamAPI.LocalUser;

        public bool Initialize()
        {
            if (!SteamAPI.IsRunning) return false;
            _seenLobby = IsInLobby ? SteamMatchmaking.LobbyId : 0;
            if (_seenLobby != 0) Remember();
            return true;
        }

        public string GetLobbyData(string key) =>
            IsInLobby && SteamMatchmaking.LobbyData.TryGetValue(key, out var v) ? v : string.Empty;

        public void SetLobbyData(string key, string value)
        {
            if (IsHost) SteamMatchmaking.LobbyData[key] = value;
        }

        public void SetMyData(string key, string value) => SteamMatchmaking.SetMemberData(SteamAPI.LocalUser, key, value);

        public Dictionary<CSteamID, string> GetDataForAllPlayers(string key) =>
            SteamMatchmaking.Members.Keys.ToDictionary(m => m, m => SteamMatchmaking.GetMemberData(m, key));

        public List<MemberInfo> GetLobbyMembers() =>
            SteamMatchmaking.Members.Select(m => new MemberInfo { SteamId = m.Key, DisplayName = m.Value }).ToList();

        public MemberInfo GetHostMember() =>
            IsInLobby ? GetLobbyMembers().FirstOrDefault(m => m.SteamId == SteamMatchmaking.Owner) : null;

        public void RegisterMessageHandler<T>(Action<T, CSteamID> handler) where T : P2PMessage, new() =>
            _handlers[new T().MessageType] = (data, sender) => handler(MessageSerializer.CreateMessage<T>(data), sender);

        /// <summary>Raises the lobby events for what changed since the last call, then dispatches the
        /// packets waiting on the rules' channels to the registered handlers.</summary>
        public void ProcessIncomingMessages()
        {
            RaiseLobbyEvents();
            for (int channel = _rules.MinReceiveChannel; channel <= _rules.MaxReceiveChannel; channel++)
            {
                byte[] data;
                while ((data = SteamNetworking.ReadP2PPacketFor(SteamAPI.LocalUser, channel, out var sender)) != null)
                {
                    if (MessageSerializer.IsValidMessage(data) && _handlers.TryGetValue(MessageSerializer.GetMessageType(data), out var handle))
                        handle(data, sender);
                }
            }
        }

        private void RaiseLobbyEvents()
        {
            ulong lobby = IsInLobby ? SteamMatchmaking.LobbyId : 0;
            if (lobby != _seenLobby)
            {
                if (_seenLobby != 0) OnLobbyLeft?.Invoke(this, new LobbyLeftEventArgs());
                _seenLobby = lobby;
                _seenData.Clear();
                _seenMembers.Clear();
                if (lobby == 0) return;
                Remember();
                if (IsHost) OnLobbyCreated?.Invoke(this, new LobbyCreatedEventArgs());
                else OnLobbyJoined?.Invoke(this, new LobbyJoinedEventArgs());
                return;
            }
            if (lobby == 0) return;
            foreach (var pair in SteamMatchmaking.LobbyData.ToList())
            {
                if (_seenData.TryGetValue(pair.Key, out var old) && old == pair.Value) continue;
                _seenData[pair.Key] = pair.Value;
                OnLobbyDataChanged?.Invoke(this, new LobbyDataChangedEventArgs { Key = pair.Key, NewValue = pair.Value });
            }
            foreach (var member in GetLobbyMembers().Where(m => _seenMembers.Add(m.SteamId)))
                OnMemberJoined?.Invoke(this, new MemberJoinedEventArgs { Member = member });
        }

        private void Remember()
        {
            foreach (var pair in SteamMatchmaking.LobbyData) _seenData[pair.Key] = pair.Value;
            foreach (var member in SteamMatchmaking.Members.Keys) _seenMembers.Add(member);
        }

        public void Dispose() => _handlers.Clear();
    }
}
