/*
 * Checks how a patrol unit picks a suspect from contraband reports, chases it, has the officer
 * search and then lets go. Suspect places a player straight ahead of the officer at the origin and
 * submits a report through K9ContrabandRegistry.Submit, with sequence 0, carrying set when the
 * scent is positive, and minimum stealth 0. After the unit's recheck, the target shows in
 * _pursuitTarget on both the controller and the dog. Each case asserts on the target, the
 * officer's move speed, the search state or the log.
 */
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Networking;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests;

public class PursuitTests : GameTest
{
    private static (World, K9UnitController, Player) Suspect(float distance, float scent)
    {
        var world = new World();
        var unit = world.Patrol();
        var player = world.AddPlayer(World.NewCode(), new Vector3(0f, 0f, distance));
        Report(player, scent);
        return (world, unit, player);
    }

    private static void Report(Player player, float scent) =>
        K9ContrabandRegistry.Submit(player.PlayerCode, 0, scent > 0f, 0, scent);

    private static float Speed(World world) => world.Officer.Movement.SpeedController.MoveSpeed;

    [Fact]
    public void A_carrying_player_in_range_becomes_the_target_and_the_officer_gives_chase()
    {
        var (world, unit, player) = Suspect(7f, 5f);
        Game.Run(1.2f);
        Assert.Same(player, unit._pursuitTarget);
        Assert.Same(player, unit.K9DogNPC._pursuitTarget);
        Assert.Equal("TheyHaveDrugs", unit.Dog.GetComponent<AudioSource>().clip?.name);
        // Chase speed is the officer's default walk speed times PursuitSpeedMultiplier.
        Assert.Equal(world.Officer.Movement.DefaultWalkSpeed * K9Config.PursuitSpeedMultiplier.Value, Speed(world), 3);
        Game.Run(1f);
        Assert.True(world.Officer.transform.position.z > 2f);
    }

    [Fact]
    public void The_officer_searches_the_target_the_outcome_is_logged_and_the_unit_goes_back_to_following()
    {
        var (world, unit, player) = Suspect(6f, 5f);
        // A coca leaf in a bag parented to the player is what the search finds, so the outcome is
        // ItemsFound.
        var bag = new GameObject("Bag").AddComponent<StorageEntity>();
        bag.transform.SetParent(player.transform);
        bag.ItemSlots.Add(World.Item(world.CocaLeaf, 1));
        int mark = Game.LogMark;
        Game.Run(5f);
        Assert.True(world.Officer.BodySearchBehaviour.Active);
        Game.Run(5f);
        Assert.False(world.Officer.BodySearchBehaviour.Active);
        Assert.Contains("Search complete (outcome: ItemsFound)", Game.LogSince(mark));
        Assert.Null(unit._pursuitTarget);
        Assert.Null(unit.K9DogNPC._pursuitTarget);
        // Ending the search also removes the chase speed boost.
        Assert.Equal(world.Officer.Movement.DefaultWalkSpeed, Speed(world));

        // A fresh report right after the search is not acted on within three seconds.
        Report(player, 5f);
        Game.Run(3f);
        Assert.Null(unit._pursuitTarget);
    }

    [Fact]
    public void Detection_scales_with_scent_and_is_cut_by_a_wall()
    {
        // Scent 2.5 at 7 m isn't detected while scent 5 at 7 m is in the first test, so reach
        // grows with scent.
        var (_, unit, player) = Suspect(7f, 2.5f);
        Game.Run(2f);
        Assert.Null(unit._pursuitTarget);

        player.transform.position = new Vector3(0f, 0f, 5f);
        Report(player, 5f);
        // The wall stands between the officer at the origin and the player at 5 m.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0f, 1.5f, 2f);
        wall.size = new Vector3(4f, 3f, 0.3f);
        Game.Run(2f);
        Assert.Null(unit._pursuitTarget);

        // Moved to 3 m, the player is taken as the target.
        player.transform.position = new Vector3(0f, 0f, 3f);
        Game.Run(1.1f);
        Assert.Same(player, unit._pursuitTarget);
    }

    [Fact]
    public void Detection_picks_the_nearest_and_ignores_stale_reports_and_pending_searches()
    {
        var (world, unit, far) = Suspect(7f, 5f);
        var near = world.AddPlayer(World.NewCode(), new Vector3(0f, 0f, -4f));
        Report(near, 5f);
        // A pending body search keeps the nearer player from being targeted, and no one becomes
        // the target while it holds.
        near.CrimeData.BodySearchPending = true;
        Game.Run(1.2f);
        Assert.Null(unit._pursuitTarget);
        near.CrimeData.BodySearchPending = false;
        Game.Run(1.1f);
        Assert.Same(near, unit._pursuitTarget);

        (world, unit, far) = Suspect(40f, 5f);
        // The far player's report is 16 seconds old when they move to 5 m, so the fresh report at
        // 7 m wins even though it is farther away.
        Game.Run(16f);
        far.transform.position = new Vector3(0f, 0f, 5f);
        near = world.AddPlayer(World.NewCode(), new Vector3(0f, 0f, -7f));
        Report(near, 5f);
        Game.Run(1.2f);
        Assert.Same(near, unit._pursuitTarget);
    }

    [Fact]
    public void The_target_is_dropped_past_1_35_times_the_acquire_radius_and_the_speed_boost_removed()
    {
        var (world, unit, player) = Suspect(8f, 5f);
        Game.Run(1.2f);
        Assert.Same(player, unit._pursuitTarget);
        // The acquire radius is SniffRadius, 9.5 from the edited config, so the drop line is 1.35
        // * 9.5 = 12.825: at 12.35 the target stays, at 13.3 it is dropped.
        float acquire = K9Config.SniffRadius.Value;

        player.transform.position = world.Officer.transform.position + new Vector3(0f, 0f, acquire * 1.3f);
        Game.Run(0.1f);
        Assert.Same(player, unit._pursuitTarget);
        player.transform.position = world.Officer.transform.position + new Vector3(0f, 0f, acquire * 1.4f);
        Game.Run(0.1f);
        Assert.Null(unit._pursuitTarget);
        Assert.Equal(world.Officer.Movement.DefaultWalkSpeed, Speed(world));
    }

    [Fact]
    public void A_search_that_never_starts_is_released_after_20_seconds_and_a_vanished_target_ends_it()
    {
        var (world, unit, player) = Suspect(4f, 5f);
        // With the search behaviour disabled, no search ever starts, so only the 20-second release
        // ends the pursuit: it holds at 18 seconds and is gone by 22.
        world.Officer.BodySearchBehaviour.enabled = false;
        Game.Run(18f);
        Assert.Same(player, unit._pursuitTarget);
        Game.Run(4f);
        Assert.Null(unit._pursuitTarget);

        (world, unit, player) = Suspect(4f, 5f);
        Game.Run(4f);
        Assert.True(world.Officer.BodySearchBehaviour.Active);
        // Destroying the player mid-search ends the pursuit within 0.2 seconds.
        Object.Destroy(player.gameObject);
        Game.Run(0.2f);
        Assert.Null(unit._pursuitTarget);
    }
}
