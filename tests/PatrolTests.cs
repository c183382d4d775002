/*
 * Checks the life of a patrol unit and the dog's heel rules. A unit appears when an officer leaves
 * the station pool, and it ends when the officer returns, dies, or never leaves a station within
 * 45 seconds. Dog() builds a bare dog with K9DogFactory, without the unit manager, so distances to
 * heel, catch-up speed, warps and ambient barks can be tested against an officer standing still.
 * Destroyed objects are checked with == null, because Unity's overloaded equality reports a
 * destroyed object as null while the reference is not.
 */
using Il2CppScheduleOne.Police;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.NPCs;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace K9_Patrol.Tests;

public class PatrolTests : GameTest
{
    [Fact]
    public void A_unit_goes_out_with_an_officer_arms_and_ends_when_the_officer_returns()
    {
        var world = new World();
        // While the officer is still in the pool, no unit exists.
        Game.Run(2f);
        Assert.Null(World.Find<K9UnitController>());

        var unit = world.Patrol();
        Assert.NotNull(unit);
        Assert.Same(world.Officer, unit.Officer);
        Assert.True(Vector3.Distance(unit.Dog.transform.position, world.Officer.transform.position) < 1.5f);
        Assert.Single(K9NPC.Live);

        Game.Run(11f);
        world.Station.OfficerPool.Add(world.Officer);
        Game.Run(1f);
        Assert.True(unit == null);
        Assert.Empty(K9NPC.Live);
        Assert.Null(World.Find<K9NPC>());
    }

    [Fact]
    public void A_unit_whose_officer_never_leaves_a_station_is_released_after_45_seconds()
    {
        var world = new World();
        var unit = world.Patrol();
        // Returning the officer at once keeps the unit alive at 40 seconds, and it is gone by 46.
        world.Station.OfficerPool.Add(world.Officer);
        Game.Run(40f);
        Assert.True(unit != null);
        Game.Run(6f);
        Assert.True(unit == null);
        Assert.Empty(K9NPC.Live);
    }

    [Fact]
    public void A_dead_officers_unit_goes()
    {
        var world = new World();
        var unit = world.Patrol();
        // Death alone ends the unit within the 1.1-second wait.
        world.Officer.Health.IsDead = true;
        Game.Run(1.1f);
        Assert.True(unit == null);
        Assert.Empty(K9NPC.Live);
    }

    [Fact]
    public void The_dog_follows_a_walking_officer_and_closes_the_gap()
    {
        var world = new World();
        var unit = world.Patrol();
        world.Officer.Movement.SetDestination(new Vector3(0f, 0f, 20f));
        Game.Run(4f);
        // After 4 seconds the dog has followed the officer past z 3 toward z 20, and after 10 more
        // it is within 2.6 m.
        Assert.True(unit.Dog.transform.position.z > 3f);
        Game.Run(10f);
        Assert.True(Vector3.Distance(unit.Dog.transform.position, world.Officer.transform.position) < 2.6f);
    }

    private static (World, PoliceOfficer, K9NPC, NavMeshAgent) Dog()
    {
        var world = new World();
        var dog = K9DogFactory.Build(world.Officer, "K9_TestDog");
        // Three seconds lets the dog settle beside the officer before the tests move it.
        Game.Run(3f);
        return (world, world.Officer, dog, dog.GetComponent<NavMeshAgent>());
    }

    [Fact]
    public void Heel_rules_idle_follow_and_catch_up()
    {
        var (_, officer, dog, agent) = Dog();
        // At 1 m the dog idles, with no path and a speed near zero.
        dog.transform.position = officer.transform.position + new Vector3(1f, 0f, 0f);
        Game.Run(1f);
        Assert.False(agent.hasPath);
        Assert.True(agent.speed < 0.1f);

        // At 2.2 m it still idles; at 3 m it starts pathing and has arrived within two seconds.
        dog.transform.position = officer.transform.position + new Vector3(2.2f, 0f, 0f);
        Game.Run(0.2f);
        Assert.False(agent.hasPath);

        dog.transform.position = officer.transform.position + new Vector3(3f, 0f, 0f);
        Game.Run(0.1f);
        Assert.True(agent.hasPath);
        Game.Run(2f);
        Assert.False(agent.hasPath);

        // A walking officer gives the dog a path even from close by.
        officer.Movement.SetDestination(officer.transform.position + new Vector3(0f, 0f, 10f));
        Game.Run(0.5f);
        Assert.True(agent.hasPath);
        Game.Run(8f);

        // At 12 m the speed rises above the configured base speed, which is the catch-up
        // behaviour.
        dog.transform.position = officer.transform.position + new Vector3(12f, 0f, 0f);
        Game.Run(0.6f);
        Assert.True(agent.speed > K9Config.DogBaseSpeed.Value);
    }

    [Fact]
    public void Heel_rules_hard_warp_past_the_limit_then_wait_for_the_cooldown()
    {
        var (_, officer, dog, _) = Dog();
        // At 40 m, past the hard-warp distance, the dog is warped to within 1 m in one tick.
        dog.transform.position = officer.transform.position + new Vector3(40f, 0f, 0f);
        Game.Run(0.1f);
        Assert.True(Vector3.Distance(dog.transform.position, officer.transform.position) < 1f);

        // A second far jump during the warp cooldown is left as it is for a second, then warped
        // within 2.5 seconds more.
        dog.transform.position = officer.transform.position + new Vector3(80f, 0f, 0f);
        Game.Run(1f);
        Assert.True(Vector3.Distance(dog.transform.position, officer.transform.position) > K9Config.HardWarpDistance.Value);
        Game.Run(2.5f);
        Assert.True(Vector3.Distance(dog.transform.position, officer.transform.position) < 1f);
    }

    [Fact]
    public void Heel_rules_ambient_barks_only_with_a_player_in_earshot()
    {
        // With both intervals at one second a bark is always due, so silence can only come from
        // distance.
        K9Config.AmbientBarkMinInterval.Value = K9Config.AmbientBarkMaxInterval.Value = 1f;
        try
        {
            var (world, officer, dog, _) = Dog();
            var audio = dog.GetComponent<AudioSource>();
            // Places the player 5 m beyond the bark radius, out of earshot.
            var player = world.AddPlayer(World.NewCode(), officer.transform.position + new Vector3(0f, 0f, K9Config.AmbientBarkRadius.Value + 5f));
            Game.Run(6f);
            Assert.Null(audio.clip);

            player.transform.position = officer.transform.position + new Vector3(0f, 0f, 3f);
            Game.Run(2.5f);
            Assert.Equal("Woof", audio.clip?.name);
        }
        finally
        {
            // Config is static and shared by every test, so the intervals are set back to 20 and
            // 60 seconds.
            K9Config.AmbientBarkMinInterval.Value = 20f;
            K9Config.AmbientBarkMaxInterval.Value = 60f;
        }
    }
}
