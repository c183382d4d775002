/*
 * Checks the mod's startup and the formats of its host payloads. Starting writes every setting to
 * K9Patrol.cfg while keeping the user's SniffRadius edit, loads the dog prefab, and adds a Harmony
 * postfix to PhysicsDamageable.ReceiveImpact. K9DogTuning and K9ScentTable take host payloads that
 * stay in use until cleared. Each of the four network messages sets Accepted by whether the wire
 * text had the right version and shape. The tests clear host values at the end, since they are
 * static.
 */
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Il2CppScheduleOne.Combat;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.Utils;
using Xunit;

namespace K9_Patrol.Tests;

public class StartTests : GameTest
{
    [Fact]
    public void Start_writes_every_setting_keeps_the_users_edit_loads_the_bundle_and_patches_the_hit()
    {
        _ = new World();
        string cfg = File.ReadAllText(Path.Combine(Game.ModFolder, "K9Patrol.cfg"));
        string[] names =
        {
            "DogBaseSpeed", "DogAcceleration", "DogAngularSpeed", "CatchupStartDistance", "CatchupMaxMultiplier",
            "HardWarpDistance", "HardWarpVerticalDelta", "WarpCooldown", "DogAnimationSpeedScale", "DebugLogging",
            "AmbientBarkEnabled", "AmbientBarkMinInterval", "AmbientBarkMaxInterval", "AmbientBarkRadius",
            "BodySearchStartDistance", "RecheckInterval", "SniffRadius", "ScentMaxRadiusMultiplier",
            "ScentFullRadiusScore", "SearchCooldown", "PursuitSpeedMultiplier", "MaxUnits",
        };
        // The "\n" prefix makes each name match only at the start of a line.
        Assert.All(names, n => Assert.Contains("\n" + n + " = ", cfg));
        Assert.Contains("SniffRadius = 9.5", cfg);
        // The loaded value follows the file, not a default.
        Assert.Equal(9.5f, K9Config.SniffRadius.Value);

        Assert.NotNull(K9Assets.LoadPrefab());
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PhysicsDamageable), "ReceiveImpact"));
        Assert.Contains(patches.Postfixes, p => p.PatchMethod.DeclaringType!.Name == "K9DogHit");
    }

    [Fact]
    public void Tuning_payload_round_trips_and_a_bad_one_leaves_local_values()
    {
        string payload = K9DogTuning.BuildHostPayload();
        // The built payload holds the local base speed as 3.5, so this swap changes only that
        // field; BaseSpeed reads 4.25 while fields such as HardWarpDistance keep their local
        // values.
        K9DogTuning.ApplyHostPayload(payload.Replace("|3.5|", "|4.25|"));
        Assert.True(K9DogTuning.UsingHostValues);
        Assert.Equal(4.25f, K9DogTuning.BaseSpeed);
        Assert.Equal(K9Config.HardWarpDistance.Value, K9DogTuning.HardWarpDistance);
        K9DogTuning.Clear();

        // The three refused payloads have too few fields, a leading version changed to 2
        // (payload[1..] keeps all but the first character), and a non-numeric speed; each leaves
        // the local values.
        foreach (string bad in new[] { "1|2|3", "2" + payload[1..], payload.Replace("|3.5|", "|fast|") })
        {
            K9DogTuning.ApplyHostPayload(bad);
            Assert.False(K9DogTuning.UsingHostValues);
            Assert.Equal(K9Config.DogBaseSpeed.Value, K9DogTuning.BaseSpeed);
        }

        // Out-of-range fields end up at their bounds: speed 999 to 50, acceleration 0 to 0.1,
        // angular 1 to 10, catch-up start 0 to 0.5, catch-up max 50 to 10, hard warp 9999 to 500,
        // vertical 0 to 0.5, cooldown -5 to 0.
        K9DogTuning.ApplyHostPayload("1|999|0|1|0|50|9999|0|-5");
        Assert.Equal((50f, 0.1f, 10f, 0.5f, 10f, 500f, 0.5f, 0f),
            (K9DogTuning.BaseSpeed, K9DogTuning.Acceleration, K9DogTuning.AngularSpeed, K9DogTuning.CatchupStart,
             K9DogTuning.CatchupMax, K9DogTuning.HardWarpDistance, K9DogTuning.HardWarpVertical, K9DogTuning.WarpCooldown));
        K9DogTuning.Clear();
    }

    [Fact]
    public void The_four_messages_round_trip_and_refuse_a_wrong_version_or_shape()
    {
        var snapshot = new K9SnapshotMessage();
        // A snapshot with two entries, one with an empty target code, comes back unchanged after a
        // round trip.
        snapshot.Deserialize(new K9SnapshotMessage(new() { new() { OfficerId = 7, OfficerGuid = "g", State = 2, TargetPlayerCode = "42" }, new() { OfficerId = 8, OfficerGuid = "h", State = 1, TargetPlayerCode = "" } }).Serialize());
        Assert.True(snapshot.Accepted);
        Assert.Equal(new[] { (7, "g", (byte)2, "42"), (8, "h", (byte)1, "") }, snapshot.Entries.Select(e => (e.OfficerId, e.OfficerGuid, e.State, e.TargetPlayerCode)));

        var contraband = new K9ContrabandMessage();
        contraband.Deserialize(new K9ContrabandMessage(5, 1, 2, 3.25f).Serialize());
        Assert.Equal((true, 5u, true, (byte)2, 3.25f), (contraband.Accepted, contraband.Seq, contraband.Carrying, contraband.MinStealth, contraband.Scent));

        var unit = new K9UnitMessage();
        unit.Deserialize(new K9UnitMessage(K9UnitMessage.Op.State, 9, "g", 3, "42").Serialize());
        Assert.Equal((true, (byte)2, 9, "g", (byte)3, "42"), (unit.Accepted, unit.OpCode, unit.OfficerId, unit.OfficerGuid, unit.State, unit.TargetPlayerCode));

        var ev = new K9EventMessage();
        ev.Deserialize(new K9EventMessage(K9EventMessage.Kind.Yelp, 9, "g").Serialize());
        Assert.Equal((true, (byte)1, 9, "g"), (ev.Accepted, ev.KindCode, ev.OfficerId, ev.OfficerGuid));

        // Each wire text starts with a version field; the refused ones have a wrong version, a
        // missing field, or a non-numeric ID.
        foreach (var (message, wire) in new (SteamNetworkLib.Models.P2PMessage, string)[]
        {
            (new K9SnapshotMessage(), "1|7~g~2~42"), (new K9SnapshotMessage(), "2|7~g~2"), (new K9SnapshotMessage(), "2|x~g~2~"),
            (new K9ContrabandMessage(), "1|5|1|2|3.25"), (new K9ContrabandMessage(), "2|5|1|2"),
            (new K9UnitMessage(), "3|2|9|g|3|42"), (new K9UnitMessage(), "2|2|nine|g|3|42"),
            (new K9EventMessage(), "1|1|9|g"), (new K9EventMessage(), "2|1|9"),
        })
        {
            message.Deserialize(Encoding.UTF8.GetBytes(wire));
            // The wire text is passed as the assertion message, so a failure names its case.
            Assert.False((bool)message.GetType().GetProperty("Accepted")!.GetValue(message), wire);
        }
    }

    [Fact]
    public void Scent_payload_from_the_host_is_applied_and_a_bad_one_ignored()
    {
        K9ScentTable.ApplyHostPayload("1|0.5|1|0.5|S|P~baggie=0.2|I~ogkush=3");
        Assert.True(K9ScentTable.UsingHostValues);
        Assert.Equal((0.5f, 0.2f, 3f), (K9ScentTable.BackpackWeight, K9ScentTable.PackagingMultiplier("baggie"), K9ScentTable.SmellOf("ogkush", true)));

        foreach (string bad in new[] { "1|0.5|1|0.5|S|P", "2|0.5|1|0.5|S|P|I", "1|0.5|1|0.5|P|S|I", "1|0.5|1|0.5|S~Weed=x|P|I" })
        {
            K9ScentTable.ApplyHostPayload(bad);
            Assert.Equal(0.2f, K9ScentTable.PackagingMultiplier("baggie"));
        }
        K9ScentTable.ClearHostTable();
        Assert.False(K9ScentTable.UsingHostValues);
    }
}
