/*
 * Covers the lobby from both sides. As host, the mod publishes its lobby keys, sends unit spawns
 * and snapshots, and acts on a contraband report from a guest. Join builds a client world in a
 * lobby hosted by Other, with fixed config and scent payloads and a third member present. The
 * tests then check that only the host's messages are obeyed, that the local report uses the host's
 * scent table, that leaving goes back to local values, and that a protocol mismatch or a malformed
 * packet is logged.
 */
using System.Linq;
using System.Text;
using Il2CppSteamworks;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using SteamNetworkLib.Utilities;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests;

public class LobbyTests : GameTest
{
    private static readonly CSteamID Third = new(76561190000000003UL);

    [Fact]
    public void Hosting_publishes_the_keys_sends_units_and_snapshots_and_takes_clients_reports()
    {
        var world = new World();
        world.AddPlayer(Game.Me.m_SteamID.ToString(), new Vector3(60f, 0f, 60f), local: true);
        SteamMatchmaking.CreateLobby(Game.Me, "Me");
        SteamMatchmaking.Join(Game.Other, "Other");
        // Six seconds gives the host time to publish its keys and run its first scan.
        Game.Run(6f);
        Assert.Equal(Game.Me.m_SteamID.ToString(), SteamMatchmaking.LobbyData["k9p.host"]);
        Assert.Equal("2", SteamMatchmaking.LobbyData["k9p.proto"]);
        Assert.Equal(K9DogTuning.BuildHostPayload(), SteamMatchmaking.LobbyData["k9p.cfg"]);
        // The scent payload lists smell rows by kind after the S marker, here Growing 0.5 and Weed
        // 1, matching the default file.
        Assert.StartsWith("1|1|1|0.5|S~Growing=0.5~Weed=1|", SteamMatchmaking.LobbyData["k9p.scents"]);
        // Clears the startup messages so the next Drain holds only patrol traffic.
        Game.Drain(Game.Other);

        var unit = world.Patrol();
        Game.Run(3f);
        var sent = Game.Drain(Game.Other);
        var spawn = MessageSerializer.CreateMessage<K9UnitMessage>(sent.First(m => m.Type == K9UnitMessage.TypeName).Packet);
        // The first unit message is a spawn carrying the officer's network object ID.
        Assert.Equal(((byte)K9UnitMessage.Op.Spawn, world.Officer.NetworkObject.ObjectId), (spawn.OpCode, spawn.OfficerId));
        var snapshot = MessageSerializer.CreateMessage<K9SnapshotMessage>(sent.Last(m => m.Type == K9SnapshotMessage.TypeName).Packet);
        // The latest snapshot lists exactly the one live unit.
        Assert.Equal(world.Officer.NetworkObject.ObjectId, Assert.Single(snapshot.Entries).OfficerId);

        var guest = world.AddPlayer(Game.Other.m_SteamID.ToString(), new Vector3(0f, 0f, 6f));
        // The guest reports that it carries contraband with scent 5; 6 m from the officer is
        // inside the 9.5 sniff radius, so the unit targets the guest.
        Game.Send(Game.Other, new K9ContrabandMessage(1, 1, 0, 5f));
        Game.Run(1.2f);
        Assert.True(K9ContrabandRegistry.HasContraband(guest, null));
        Assert.Same(guest, unit._pursuitTarget);
    }

    private static World Join(string proto = "2")
    {
        var world = new World(server: false);
        SteamMatchmaking.CreateLobby(Game.Other, "Host");
        SteamMatchmaking.LobbyData["k9p.proto"] = proto;
        // The host's payloads, with base speed 4.5 and baggie weight 0.3; the test below checks
        // that both are applied.
        SteamMatchmaking.LobbyData["k9p.cfg"] = "1|4.5|12|720|5|2.2|25|4|3";
        SteamMatchmaking.LobbyData["k9p.scents"] = "1|0.5|1|0.5|S~Weed=2|P~baggie=0.3|I";
        SteamMatchmaking.Join(Game.Me, "Me");
        // A third member lets the tests check that messages from anyone but the host are ignored.
        SteamMatchmaking.Join(Third, "Third");
        Game.Run(0.2f);
        return world;
    }

    [Fact]
    public void Joining_applies_the_hosts_values_mirrors_its_units_reports_to_it_and_resets_on_leaving()
    {
        var world = Join();
        Assert.Equal(4.5f, K9DogTuning.BaseSpeed);
        Assert.Equal(0.3f, K9ScentTable.PackagingMultiplier("baggie"));

        var me = world.AddPlayer(Game.Me.m_SteamID.ToString(), new Vector3(5f, 0f, 5f), local: true);
        me.GetComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>().hotbarSlots.Add(world.Product(5, world.Baggie));
        int id = world.Officer.NetworkObject.ObjectId;
        string guid = world.Officer.GUID.ToString();

        // Third isn't the host, so its spawn makes no dog.
        Game.Send(Third, new K9UnitMessage(K9UnitMessage.Op.Spawn, id, guid, 1, ""));
        Game.Run(1.2f);
        Assert.Empty(K9NPC.Live);

        Game.Send(Game.Other, new K9UnitMessage(K9UnitMessage.Op.Spawn, id, guid, 1, ""));
        // A state message naming the local player's code sets the mirrored dog's pursuit target.
        Game.Send(Game.Other, new K9UnitMessage(K9UnitMessage.Op.State, id, guid, 2, me.PlayerCode));
        Game.Run(0.2f);
        var dog = Assert.Single(K9NPC.Live);
        Assert.Same(world.Officer, dog._officer);
        Assert.Same(me, dog._pursuitTarget);
        Assert.Equal("TheyHaveDrugs", dog.GetComponent<AudioSource>().clip?.name);

        var report = MessageSerializer.CreateMessage<K9ContrabandMessage>(Game.Drain(Game.Other).Last(m => m.Type == K9ContrabandMessage.TypeName).Packet);
        Assert.True(report.Carrying);
        // Five baggie units with the host's Weed 2 and baggie 0.3 give 5 * 2 * 0.3 = 3.
        Assert.Equal(5 * 2 * 0.3f, report.Scent, 2);

        Game.Run(2f);
        Game.Send(Game.Other, new K9EventMessage(K9EventMessage.Kind.Yelp, id, guid));
        Game.Run(0.1f);
        Assert.Equal("ow", dog.GetComponent<AudioSource>().clip?.name);

        // An empty snapshot from Third changes nothing, but the same one from the host removes
        // every mirrored unit.
        Game.Send(Third, new K9SnapshotMessage(new()));
        Game.Run(0.1f);
        Assert.Single(K9NPC.Live);
        Game.Send(Game.Other, new K9SnapshotMessage(new()));
        Game.Run(0.1f);
        Assert.Empty(K9NPC.Live);

        Game.Send(Game.Other, new K9UnitMessage(K9UnitMessage.Op.Spawn, id, guid, 1, ""));
        Game.Run(0.1f);
        Assert.Single(K9NPC.Live);
        // Leaving removes the mirrored dogs and puts tuning and the scent table back to local
        // values.
        SteamMatchmaking.Leave(Game.Me);
        Game.Run(0.1f);
        Assert.Empty(K9NPC.Live);
        Assert.False(K9DogTuning.UsingHostValues);
        Assert.False(K9ScentTable.UsingHostValues);
    }

    [Fact]
    public void A_protocol_mismatch_is_warned_about_and_a_malformed_message_refused()
    {
        int mark = Game.LogMark;
        // The host advertises protocol 1 while this build uses 2.
        var world = Join(proto: "1");
        Assert.Contains("K9 PROTOCOL MISMATCH", Game.LogSince(mark));

        var packet = MessageSerializer.Serialize(new K9UnitMessage(K9UnitMessage.Op.Spawn, world.Officer.NetworkObject.ObjectId, "", 1, ""));
        // Cuts the last three bytes and appends extra fields, so the packet keeps its type but
        // fails to parse; it is logged with the sender's ID and no dog appears.
        var broken = packet.Take(packet.Length - 3).Concat(Encoding.UTF8.GetBytes("|x|y|z")).ToArray();
        SteamNetworking.SendP2PPacketFrom(Game.Other, Game.Me, broken, EP2PSend.k_EP2PSendReliable, 77);
        Game.Run(0.2f);
        Assert.Empty(K9NPC.Live);
        Assert.Contains($"K9 rejected a 'k9p.unit' message from {Game.Other.m_SteamID}", Game.LogSince(mark));
    }
}
