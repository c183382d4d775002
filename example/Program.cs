// The host's part, played as a console program: MelonLoader loads K9 Patrol, the game builds a
// small world (a police station with an officer, the local player carrying product, a Steam
// lobby with a second member), and a few simulated minutes of frames run. What the mod does
// shows in its log; lines starting with "world:" are what the world itself shows.
using System;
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
using Il2CppScheduleOne.Storage;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;

var host = new CSteamID(76561190000000001UL);
var guest = new CSteamID(76561190000000002UL);
SteamAPI.Start(host.m_SteamID, "Host");
MelonHost.Start("K9_Patrol", Path.Combine(Environment.CurrentDirectory, "UserData"));
// The world is built after this call, so it is not touched by the tables that K9NetSync and
// K9Manager clear on scene initialisation.
MelonHost.LoadScene(1, "Main");

// The game's items.
var registry = new GameObject("Registry").AddComponent<Registry>();
var weed = new ProductDefinition { ID = "ogkush", Category = EItemCategory.Product, legalStatus = ELegalStatus.ControlledSubstance };
weed.DrugTypes.Add(EDrugType.Weed);
var baggie = new PackagingDefinition { ID = "baggie", Category = EItemCategory.Packaging, StealthLevel = EStealthLevel.None, Quantity = 1 };
var jar = new PackagingDefinition { ID = "jar", Category = EItemCategory.Packaging, StealthLevel = EStealthLevel.Low, Quantity = 5 };
var cocaLeaf = new ItemDefinition { ID = "cocaleaf", Category = EItemCategory.Growing, legalStatus = ELegalStatus.ControlledSubstance };
var banana = new ItemDefinition { ID = "banana", Category = EItemCategory.Ingredient };
foreach (var item in new ItemDefinition[] { weed, baggie, jar, cocaLeaf, banana }) registry.AddToRegistry(item);

// The server, the combat manager and a police station with one officer inside.
new GameObject("NetworkManager").AddComponent<NetworkManager>().IsServer = true;
new GameObject("CombatManager").AddComponent<CombatManager>();
var station = new GameObject("PoliceStation").AddComponent<PoliceStation>();
var officer = new GameObject("Officer Hale").AddComponent<PoliceOfficer>();
// While the officer is in this pool, K9Manager.IsOfficerInStation returns true and no unit is
// spawned for him.
station.OfficerPool.Add(officer);

// The local player stands beside the officer's route with weed in baggies and a backpack.
var player = new GameObject("Player").AddComponent<Player>();
player.PlayerCode = host.m_SteamID.ToString();
player.transform.position = new Vector3(3f, 0f, 40f);
Player.Local = player;
var inventory = player.gameObject.AddComponent<PlayerInventory>();
inventory.hotbarSlots.Add(new ItemSlot { ItemInstance = new ProductItemInstance { Definition = weed, Quantity = 5, AppliedPackaging = baggie } });
inventory.hotbarSlots.Add(new ItemSlot { ItemInstance = new ItemInstance { Definition = banana } });
var backpack = new GameObject("Backpack").AddComponent<StorageEntity>();
backpack.StorageEntityName = "Backpack";
backpack.transform.SetParent(player.transform);
backpack.ItemSlots.Add(new ItemSlot { ItemInstance = new ItemInstance { Definition = cocaLeaf, Quantity = 3 } });

// Uses the same time column as MelonLogger's console lines, so world lines and the mod's log lines
// read as one timeline; at Time.time 3.5 it prints "[   3.50] world: ...".
void World(string what) => Console.WriteLine($"[{Time.time,7:0.00}] world: {what}");
void Where()
{
    // FindObjectOfType gives null until a unit exists, which is printed as "no dog".
    var dog = GameObject.FindObjectOfType<K9_Patrol.Source.NPCs.K9NPC>();
    World($"officer at {officer.transform.position}" + (dog == null ? ", no dog"
        : $", dog at {dog.transform.position}, {Vector3.Distance(dog.transform.position, officer.transform.position):0.0} m from its officer"));
}

MelonHost.Run(1f);
SteamMatchmaking.CreateLobby(host, "Host");
World("lobby created; the officer leaves the station on foot");
// Once he is outside every pool, a later one-second sweep can spawn his unit, provided his health
// is present and not dead and fewer units than MaxUnits exist.
station.OfficerPool.Remove(officer);
officer.Movement.SetDestination(new Vector3(0f, 0f, 60f));
MelonHost.Run(0.5f);
Where();
MelonHost.Run(2.5f);
// Join gives the guest an empty member-data dictionary, so it carries none of the keys the mod may
// set.
SteamMatchmaking.Join(guest, "Guest without the mod");
World("'Guest without the mod' joins the lobby");
for (int i = 0; i < 4; i++) { MelonHost.Run(5f); Where(); }
MelonHost.Run(25f);
Where();

// Needs a dog to exist by now; with none, FindObjectOfType gives null and GetComponent throws.
var dogHit = GameObject.FindObjectOfType<K9_Patrol.Source.NPCs.K9NPC>().GetComponent<PhysicsDamageable>();
World("the player punches the dog");
// The player is the impact's source, so the LastAttacker line below shows whether the hit was
// credited to the player's code.
dogHit.ReceiveImpact(new Impact(EImpactType.Punch, 10f, 40f, player));
World($"dog's audio playing '{dogHit.GetComponent<AudioSource>().clip?.name}': {dogHit.GetComponent<AudioSource>().isPlaying}; " +
      $"officer's last attacker: {officer.Responses.LastAttacker?.PlayerCode ?? "none"}");

MelonHost.Run(15f);
World("the officer walks back to the station");
officer.Movement.SetDestination(Vector3.zero);
// Runs in five-second steps until the movement reports no destination, printing positions after
// each step.
while (officer.Movement.HasDestination) { MelonHost.Run(5f); Where(); }
station.OfficerPool.Add(officer);
World("the officer is back inside the station");
MelonHost.Run(3f);
Where();

int received = 0;
// Each read dequeues, and the pattern fails once ReadP2PPacketFor returns null, so the loop ends
// with the guest's channel-77 queue empty.
while (SteamNetworking.ReadP2PPacketFor(guest, 77, out _) is byte[] packet)
{
    received++;
    // Only the first twelve packets are listed, but the count covers all of them.
    if (received <= 12) World($"guest received {SteamNetworkLib.Utilities.MessageSerializer.GetMessageType(packet)} ({packet.Length} bytes)");
}
World($"guest received {received} K9 packets in all; lobby data: {string.Join(", ", SteamMatchmaking.LobbyData.Keys)}");
MelonHost.Quit();
