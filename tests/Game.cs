/*
 * Starts one mod host per test run and builds a fresh scene for each test. Game's static
 * constructor runs on first use, which the GameTest base constructor forces. It makes a temporary
 * UserData folder holding an edited K9Patrol.cfg, sends console output to an in-memory log, starts
 * Steam as Me and starts the host. World closes any lobby, loads the Main scene, registers a fixed
 * item set and adds a station, an officer and the network and combat managers; its helpers add
 * officers and players, make item slots and send an officer out on patrol. Because the host and
 * the mod keep static state, tests in the assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppSteamworks;
using K9_Patrol.Source.Controllers;
using MelonLoader;
using SteamNetworkLib.Models;
using SteamNetworkLib.Utilities;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace K9_Patrol.Tests;

/// <summary>
/// The host, started once per test run as MelonLoader would (the mod keeps static state), with
/// a temporary UserData folder holding a K9Patrol.cfg that a user has edited.
/// </summary>
internal static class Game
{
    /// <summary>
    /// Fixed Steam IDs for this machine and for a second lobby member, used by the lobby and hit
    /// tests.
    /// </summary>
    internal static readonly CSteamID Me = new(76561190000000001UL);
    internal static readonly CSteamID Other = new(76561190000000002UL);
    /// <summary>
    /// The folder where the tests read and write the mod's config and scent files.
    /// </summary>
    internal static readonly string ModFolder;
    /// <summary>
    /// Collects all console output once Console.SetOut has run, so LogMark and LogSince can look at
    /// the messages from one test alone.
    /// </summary>
    private static readonly StringWriter Log = new();

    static Game()
    {
        // A GUID in the path gives each run its own folder, so files left by earlier runs never
        // leak in.
        string userData = Path.Combine(Path.GetTempPath(), "k9patrol-tests-" + Guid.NewGuid().ToString("N"), "UserData");
        ModFolder = Path.Combine(userData, "NormeTo-K9Patrol");
        Directory.CreateDirectory(ModFolder);
        // SniffRadius 9.5 is a user edit that tests check is kept in the file and used as the
        // sniff radius.
        File.WriteAllText(Path.Combine(ModFolder, "K9Patrol.cfg"), "[K9Patrol]\nSniffRadius = 9.5\nDebugLogging = true\n");
        // Redirecting before the host starts captures the mod's startup messages as well.
        Console.SetOut(Log);
        SteamAPI.Start(Me.m_SteamID, "Me");
        MelonHost.Start("K9_Patrol", userData);
    }

    internal static void Run(float seconds) => MelonHost.Run(seconds);

    /// <summary>The log written since the given mark (a length of the log).</summary>
    internal static string LogSince(int mark) => Log.ToString()[mark..];
    /// <summary>
    /// The current log length; a later LogSince with this mark returns only what was written after
    /// it.
    /// </summary>
    internal static int LogMark => Log.ToString().Length;

    /// <summary>Takes every K9 message a lobby member was sent, with its type.</summary>
    internal static List<(string Type, byte[] Packet)> Drain(CSteamID member)
    {
        var messages = new List<(string, byte[])>();
        // Reads channel 77 until no packet is left, so each call also empties the queue for the
        // next Drain; GetMessageType labels each packet.
        while (SteamNetworking.ReadP2PPacketFor(member, 77, out _) is byte[] packet)
            messages.Add((MessageSerializer.GetMessageType(packet), packet));
        return messages;
    }

    /// <summary>Sends a K9 message to this machine as another lobby member.</summary>
    internal static void Send(CSteamID from, P2PMessage message) =>
        SteamNetworking.SendP2PPacketFrom(from, Me, MessageSerializer.Serialize(message), EP2PSend.k_EP2PSendReliable, 77);
}

/// <summary>A fresh scene: the game's items, a police station with one officer inside, the combat manager.</summary>
internal sealed class World
{
    internal readonly Registry Registry;
    internal readonly PoliceStation Station;
    internal readonly PoliceOfficer Officer;
    /// <summary>
    /// Weed is a controlled product; the constructor adds EDrugType.Weed to its DrugTypes, which
    /// gives the "Weed" kind row in the scent table.
    /// </summary>
    internal readonly ProductDefinition Weed = new() { ID = "ogkush", Category = EItemCategory.Product, legalStatus = ELegalStatus.ControlledSubstance };
    internal readonly PackagingDefinition Baggie = new() { ID = "baggie", Category = EItemCategory.Packaging, Quantity = 1 };
    /// <summary>
    /// The jar's Quantity of 5 is the number of units per pack, which scoring multiplies by the
    /// slot count.
    /// </summary>
    internal readonly PackagingDefinition Jar = new() { ID = "jar", Category = EItemCategory.Packaging, StealthLevel = EStealthLevel.Low, Quantity = 5 };
    /// <summary>
    /// A controlled item in the Growing category, scored loose with the Growing weight.
    /// </summary>
    internal readonly ItemDefinition CocaLeaf = new() { ID = "cocaleaf", Category = EItemCategory.Growing, legalStatus = ELegalStatus.ControlledSubstance };
    /// <summary>
    /// No legal status is set on it, and scoring ignores it.
    /// </summary>
    internal readonly ItemDefinition Banana = new() { ID = "banana", Category = EItemCategory.Ingredient };

    /// <summary>
    /// server false builds a client-side scene for tests that join another member's lobby.
    /// </summary>
    internal World(bool server = true)
    {
        // Closing the lobby and running a short tick first clears lobby state left by the previous
        // test before the new scene loads.
        SteamMatchmaking.Close();
        Game.Run(0.1f);
        MelonHost.LoadScene(1, "Main");
        Weed.DrugTypes.Add(EDrugType.Weed);
        Registry = new GameObject("Registry").AddComponent<Registry>();
        foreach (var item in new ItemDefinition[] { Weed, Baggie, Jar, CocaLeaf, Banana }) Registry.AddToRegistry(item);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().IsServer = server;
        new GameObject("CombatManager").AddComponent<CombatManager>();
        Station = new GameObject("Station").AddComponent<PoliceStation>();
        // The officer starts in the station's pool, which means inside the station; Patrol takes
        // it out.
        Officer = AddOfficer("Officer A", Vector3.zero);
        // Waits the same 1.1 seconds that Patrol allows for a manager sweep, so the mod sees the
        // new scene before a test acts.
        Game.Run(1.1f);
    }

    internal PoliceOfficer AddOfficer(string name, Vector3 position)
    {
        var officer = new GameObject(name).AddComponent<PoliceOfficer>();
        officer.transform.position = position;
        // Joining the pool counts the officer as inside the station.
        Station.OfficerPool.Add(officer);
        return officer;
    }

    internal Player AddPlayer(string code, Vector3 position, bool local = false)
    {
        var player = new GameObject("Player " + code).AddComponent<Player>();
        player.PlayerCode = code;
        player.transform.position = position;
        if (local)
        {
            // Player.Local plus a PlayerInventory make this the player whose hotbar the publisher
            // scans.
            Player.Local = player;
            player.gameObject.AddComponent<PlayerInventory>();
        }
        return player;
    }

    /// <summary>
    /// Packaging may be null for unpackaged product, which is scored with the "(none)" row.
    /// </summary>
    internal ItemSlot Product(int quantity, PackagingDefinition packaging) =>
        new() { ItemInstance = new ProductItemInstance { Definition = Weed, Quantity = quantity, AppliedPackaging = packaging } };

    internal static ItemSlot Item(ItemDefinition definition, int quantity) =>
        new() { ItemInstance = new ItemInstance { Definition = definition, Quantity = quantity } };

    /// <summary>Sends the officer out of the station and waits for the manager's sweep to give it a unit.</summary>
    internal K9UnitController Patrol(PoliceOfficer officer = null)
    {
        // Leaving the pool counts the officer as out on patrol; the wait covers one manager sweep.
        Station.OfficerPool.Remove(officer ?? Officer);
        Game.Run(1.1f);
        // Returns null if the sweep made no unit.
        return UnityEngine.Object.FindObjectOfType<K9UnitController>();
    }

    /// <summary>
    /// The pre-increment makes the first code base + 1, and the static counter keeps codes unique
    /// for the whole run, even across fresh Worlds.
    /// </summary>
    internal static string NewCode() => (76561190000001000UL + (ulong)++_codes).ToString();
    private static int _codes;

    internal static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();
}

/// <summary>Every test runs with the host started.</summary>
public abstract class GameTest
{
    /// <summary>
    /// Running zero seconds touches Game, which forces its static constructor to run before any
    /// test body.
    /// </summary>
    protected GameTest() => Game.Run(0f);
}
