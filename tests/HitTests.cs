/*
 * Checks that a hit on the patrol dog reaches its officer and plays a yelp, while a hit on any
 * other damageable does not reach the officer. Also checks that the yelp sound and its lobby
 * broadcast are each limited to one in two seconds, while every hit still reaches the officer.
 */
using System.Linq;
using Il2CppScheduleOne.Combat;
using Il2CppSteamworks;
using K9_Patrol.Source.Networking;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests;

public class HitTests : GameTest
{
    [Fact]
    public void A_hit_on_the_dog_reaches_its_officer_and_a_hit_elsewhere_does_not()
    {
        var world = new World();
        var unit = world.Patrol();
        var player = world.AddPlayer(World.NewCode(), new Vector3(2f, 0f, 2f));
        // The dog sits on the NPCTrigger layer with a trigger box collider.
        Assert.Equal(LayerMask.NameToLayer("NPCTrigger"), unit.Dog.layer);
        Assert.True(unit.Dog.GetComponent<BoxCollider>().isTrigger);

        // A damageable that isn't the dog shows that only impacts on the dog are forwarded.
        var crate = new GameObject("Crate").AddComponent<PhysicsDamageable>();
        crate.ReceiveImpact(new Impact(EImpactType.Punch, 10f, 30f, player));
        Assert.Empty(world.Officer.Responses.ImpactsReceived);

        unit.Dog.GetComponent<PhysicsDamageable>().ReceiveImpact(new Impact(EImpactType.Punch, 10f, 30f, player));
        Assert.Same(player, world.Officer.Responses.LastAttacker);
        Assert.Equal("ow", unit.Dog.GetComponent<AudioSource>().clip?.name);
    }

    [Fact]
    public void The_yelp_and_its_broadcast_are_each_throttled_to_one_in_two_seconds()
    {
        var world = new World();
        var unit = world.Patrol();
        SteamMatchmaking.CreateLobby(Game.Me, "Me");
        SteamMatchmaking.Join(Game.Other, "Other");
        Game.Run(0.5f);
        // Drops the messages sent while the lobby formed, so only yelp events are counted below.
        Game.Drain(Game.Other);
        var dog = unit.Dog.GetComponent<PhysicsDamageable>();
        var audio = unit.Dog.GetComponent<AudioSource>();
        var impact = new Impact(EImpactType.Punch, 10f, 30f, null);

        // The first hit plays, a hit one second later is silent, and one 2.1 seconds after that
        // plays again.
        dog.ReceiveImpact(impact);
        Assert.True(audio.isPlaying);
        Game.Run(1f);
        dog.ReceiveImpact(impact);
        Assert.False(audio.isPlaying);
        Game.Run(1.1f);
        dog.ReceiveImpact(impact);
        Assert.True(audio.isPlaying);
        // Two broadcasts match the two yelps that played, while the officer got all three impacts.
        Assert.Equal(2, Game.Drain(Game.Other).Count(m => m.Type == K9EventMessage.TypeName));
        Assert.Equal(3, world.Officer.Responses.ImpactsReceived.Count);
    }
}
