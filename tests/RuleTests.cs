/*
 * Rule tests for the campfire plug-in, one sealed class per area: which campfires are tracked,
 * hunger holds, radii, eviction, client roles and config switches. Each test inherits the reset
 * from PluginTest, builds a scene from text lines, optionally writes cfg lines, advances time with
 * Play or Engine.Step and then asserts on statuses, tracked campfires or the console log. Tests
 * run one at a time because the plug-in's static state, such as CampfireAura.Tracked, carries over
 * between scenes.
 */
using CampfireHaven.Example;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace CampfireHaven.Tests;

public sealed class TrackingRules : PluginTest
{
    [Fact]
    public void ANewMapHandlerEmptiesTheList()
    {
        var scene = Start("campfire A 0 0 0 12");
        scene.Play(1);
        // Once tracked, A stays; only the reset lets the scan see its radius is now zero.
        Fire("A").moraleBoostRadius = 0f;
        scene.Play(1);
        Assert.Single(CampfireAura.Tracked);
        // A new MapHandler is expected to clear the tracked list, so the next scan drops A because
        // its radius is now zero.
        new GameObject("Map 2").AddComponent<MapHandler>();
        scene.Play(1);
        Assert.Empty(CampfireAura.Tracked);
    }

    [Fact]
    public void DestroyedCampfiresAreDroppedAndTheRescanFindsNewOnesEvery120Seconds()
    {
        var scene = Start("campfire A 0 0 0 12");
        scene.Play(1);
        Object.Destroy(Fire("A").gameObject);
        new GameObject("B").AddComponent<Campfire>().moraleBoostRadius = 12f;
        // After 60 s nothing has been rescanned yet; A is gone and B is not found until the
        // rescan.
        scene.Play(60);
        Assert.Empty(CampfireAura.Tracked);
        // 60 + 61 = 121 s passes the 120 s rescan interval, so B is expected to be picked up.
        scene.Play(61);
        Assert.Equal("B", Assert.Single(CampfireAura.Tracked).name);
    }

    [Fact]
    public void OnlyAColdEmitterThatRemovesColdCountsAndTheLitOnlyOneWins()
    {
        var scene = Start("""
            campfire A 0 0 0 12 warmth -0.5 3 1
            campfire B 50 0 0 12
            """);
        // This root emitter removes cold and is not lit-only, so the assertion below expects A's
        // own -0.5 warmth to win over it.
        Emit(Fire("A").gameObject, CharacterAfflictions.STATUSTYPE.Cold, -0.1f);
        foreach (var campfire in new[] { Fire("A"), Fire("B") })
        {
            // The lit-only emitters either touch hunger or add cold, so none of them removes cold;
            // B has nothing else and is expected to get no warmth.
            Emit(campfire.enableWhenLit!, CharacterAfflictions.STATUSTYPE.Hunger, -0.9f);
            Emit(campfire.enableWhenLit!, CharacterAfflictions.STATUSTYPE.Cold, 0.9f);
        }
        scene.Play(1);
        Assert.Equal(-0.5f, Fire("A").GetComponentsInChildren<CampfireContext>(false)[0].WarmthPerSecond);
        Assert.False(Fire("B").GetComponentsInChildren<CampfireContext>(false)[0].HasWarmth);
    }

    private static void Emit(GameObject on, CharacterAfflictions.STATUSTYPE statusType, float amount)
    {
        // Each call adds a separate emitter with a 3 unit radius, so one GameObject can carry
        // several.
        var emitter = on.AddComponent<StatusEmitter>();
        emitter.statusType = statusType;
        emitter.amount = amount;
        emitter.radius = 3f;
    }
}

public sealed class HungerRules : PluginTest
{
    [Fact]
    public void TheBuffIsNotAddedAgainWithinOneAndAHalfSecondsWhileItHolds()
    {
        // Scene.Read without LoadPlugin leaves the plug-in unloaded, so the test installs the
        // context and applies hunger by hand.
        var scene = Scene.Read(new[] { "campfire A 0 0 0 12", "player Me 1 0 0 0 0 0 local" });
        var context = CampfireContext.Install(Fire("A"))!;
        var me = scene["Me"];
        CampfireProtection.ApplyLocalHunger(context, me);
        Engine.Step(1f);
        // This second call comes 1 s after the first, inside the 1.5 s window, so it is expected
        // to add nothing.
        CampfireProtection.ApplyLocalHunger(context, me);
        // The 3 s buff from time 0 has run out; one added again at 1 s would still hold.
        Engine.Step(2.1f);
        Assert.True(me.refs.afflictions.canGetHungry);
    }

    [Fact]
    public void ARemotePlayersHoldFollowsEatingSendsNothingUnchangedAndEndsOnLeaving()
    {
        var scene = Start("""
            network host
            campfire A 0 0 0 12
            player R 1 0 0 1 0 0
            """);
        var remote = scene["R"];
        // The hold reads a copy that the relayed changes do not reach, so every change sent shows
        // on the original: no send is undone before the next tick.
        var read = new GameObject("R read").AddComponent<CharacterAfflictions>();
        remote.refs.afflictions = read;
        var sent = remote.GetComponentsInChildren<CharacterAfflictions>(false)[0];
        void Tick(float hunger)
        {
            read.currentStatuses[1] = hunger;
            scene.Play(0.5f);
        }

        // The first tick at read hunger 0.3 starts the hold; the asserts then expect the sent
        // value to stay 0.9 while read hunger holds at 0.4.
        Tick(0.3f);
        Tick(0.4f);
        Assert.Equal(0.9f, sent.currentStatuses[1], 4);
        Tick(0.4f);
        Assert.Equal(0.9f, sent.currentStatuses[1], 4);
        // Read hunger falls to 0.2 and then rises to 0.25; the asserts then expect 0.85 to be
        // sent.
        Tick(0.2f);
        Tick(0.25f);
        Assert.Equal(0.85f, sent.currentStatuses[1], 4);
        // Moving R to x 50 puts it out of range; after moving back, the sent value is expected to
        // stay 0.85, so leaving ends the hold.
        remote.transform.position = new Vector3(50f, 0f, 0f);
        Tick(0.5f);
        remote.transform.position = new Vector3(1f, 0f, 0f);
        Tick(0.5f);
        Assert.Equal(0.85f, sent.currentStatuses[1], 4);
    }

    [Fact]
    public void ALitCampfireProtectsNoOne()
    {
        var scene = Start("""
            network host
            campfire A 0 0 0 12 lit
            player Me 1 0 0 0 0 0.01 local
            player R 1 0 0 0 0 0.01
            """);
        // Hunger of 0.02 after 2 s means both players' hunger rose unchecked.
        scene.Play(2);
        Assert.True(scene["Me"].refs.afflictions.canGetHungry);
        Assert.Equal(0.02f, Hunger(scene["Me"]), 3);
        Assert.Equal(0.02f, Hunger(scene["R"]), 3);
    }
}

public sealed class RadiusRules : PluginTest
{
    [Theory]
    [InlineData("ProtectionRadius = 0\nWarmthRadius = 0\n[Scoutmaster]\nEvictionRadius = 0", "5 warmth -0.5 2 1")]
    [InlineData("ProtectionRadius = 8\nWarmthRadius = 4.8\n[Scoutmaster]\nEvictionRadius = 8", "12 warmth -0.5 10 0")]
    public void RadiiInMetresOrZeroForTheCampfiresOwn(string radii, string campfire)
    {
        // Either way hunger and eviction reach 5 units and warmth 3.
        var scene = Start($"""
            network host
            campfire A 0 0 0 {campfire}
            player Warm 2.9 0 0 0 1 0.01
            player Held 3.5 0 0 0 1 0.01
            player Out 6 0 0 0 1 0.01
            scoutmaster G 6 0 0
            """, "[Campfire]\n" + radii);
        scene.Play(2);
        Assert.True(Cold(scene["Warm"]) < 1f);
        Assert.Equal(1f, Cold(scene["Held"]));
        Assert.True(Hunger(scene["Held"]) < 0.012f);
        Assert.Equal(0.02f, Hunger(scene["Out"]), 3);
        Assert.True(scene["G"] != null);
    }
}

public sealed class EvictionRules : PluginTest
{
    [Theory]
    [InlineData("host", 30f, false)]
    [InlineData("client", 5f, false)]
    [InlineData("offline", 5f, false)]
    [InlineData("host", 5f, true)]
    public void NothingIsDestroyedOutsideTheRadiusOffTheHostOrWithoutOwningTheView(
        string network, float x, bool ownedByAnother)
    {
        var scene = Start($"""
            network {network}
            campfire A 0 0 0 12
            scoutmaster G {x} 0 0
            """);
        if (ownedByAnother)
        {
            // Player 9 stands for an owner other than this host, so the plug-in must not destroy
            // G.
            scene["G"].refs.view.Owner = new Player(9);
        }
        scene.Play(1);
        Assert.True(scene["G"] != null);
    }
}

public sealed class RoleRules : PluginTest
{
    [Theory]
    [InlineData("yes", "", "主机已安装本模组，本客户端自动让位")]
    [InlineData("no", "[General]\nClientFallback = false", "客户端回退已关闭，本客户端不工作")]
    public void AClientStandsDownWhenTheMasterRunsThePlugInOrFallbackIsOff(string hostmod, string config, string message)
    {
        // Both rows expect the client to stand down, log the given message and leave the local
        // player's hunger unprotected.
        var scene = Start($"""
            network client
            hostmod {hostmod}
            campfire A 0 0 0 12
            player Me 1 0 0 0 0 0.01 local
            """, config);
        scene.Play(2);
        Assert.Contains(message, Log);
        Assert.True(scene["Me"].refs.afflictions.canGetHungry);
    }

    [Fact]
    public void AFallbackClientProtectsOnlyItsOwnPlayer()
    {
        var scene = Start("""
            network client
            hostmod no
            campfire A 0 0 0 12 warmth -0.5 3 1
            player Me 1 0 0 0 1 0.01 local
            player R 1 0 0 0 1 0.01
            """);
        // On a fallback client, Me is expected to be warmed and held from hunger while R's hunger
        // and cold keep their unprotected values.
        scene.Play(2);
        Assert.False(scene["Me"].refs.afflictions.canGetHungry);
        Assert.True(Cold(scene["Me"]) < 1f);
        Assert.Equal(0.02f, Hunger(scene["R"]), 3);
        Assert.Equal(1f, Cold(scene["R"]));
    }
}

public sealed class SettingRules : PluginTest
{
    [Fact]
    public void EachJobHasItsOwnSwitch()
    {
        // Hunger, cold and eviction are all switched off, so every value stays as if there were no
        // plug-in.
        var scene = Start("""
            network host
            campfire A 0 0 0 12 warmth -0.5 3 1
            player Me 1 0 0 0 1 0.01 local
            scoutmaster G 5 0 0
            """, "[Campfire]\nProtectFromHunger = false\nProtectFromCold = false\n[Scoutmaster]\nEnabled = false");
        scene.Play(2);
        Assert.True(scene["Me"].refs.afflictions.canGetHungry);
        Assert.Equal(1f, Cold(scene["Me"]));
        Assert.True(scene["G"] != null);
    }
}
