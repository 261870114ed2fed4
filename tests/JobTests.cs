/*
 * Runs the plug-in against example scenes written inline. Each test builds a scene with Start from
 * scene text, in some tests with a second text in the config file's format. It then plays for some
 * seconds and checks statuses, tracked campfires, player properties, the config file or Log.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CampfireHaven.Tests;

/// <summary>
/// One test for each job in the job list, through the plug-in as the loader and the host join it.
/// </summary>
public sealed class JobTests : PluginTest
{
    /// <summary>
    /// An offline scene with one unlit campfire of radius 12 at the origin, and the local player 3
    /// units away with hunger 0.3 rising 0.01 per second.
    /// </summary>
    private const string OneCampfire = """
        network offline
        campfire A 0 0 0 12
        player Me 3 0 0 0.3 0 0.01 local
        """;

    [Fact]
    public void Load_WritesTheNineDefaultsAndUsesAnEditedValue()
    {
        var scene = Start(OneCampfire);
        var settings = File.ReadAllLines(ConfigPath).Where(l => l.Contains(" = ")).ToArray();
        Assert.Equal(9, settings.Length);
        // 19.2 metres is 12 world units at 1.6 metres per unit, the campfire's own radius.
        Assert.Contains("ProtectionRadius = 19.2", settings);
        Assert.Single(UnityEngine.Object.FindObjectsByType<HostLoop>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        Assert.Contains("[Info   :Campfire Haven] Campfire Haven 1.1.0 已加载", Log);
        scene.Play(2);
        Assert.False(scene["Me"].refs.afflictions.canGetHungry);

        // 3.2 m is 2 world units, so the player 3 units away is no longer covered.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("19.2", "3.2"));
        // Engine.Clear destroys every object and zeroes the clock, so the second Start begins
        // fresh but reads the edited file.
        Engine.Clear();
        scene = Start(OneCampfire);
        scene.Play(2);
        Assert.Contains("半径(防饥饿/取暖/驱逐)=3.2/6.4/3.2 米", Log);
        Assert.True(scene["Me"].refs.afflictions.canGetHungry);
        // Unprotected, hunger rises from 0.3 by 0.01 a second for 2 seconds, reaching 0.32.
        Assert.Equal(0.32f, Hunger(scene["Me"]), 3);
    }

    [Fact]
    public void Warmth_CoolsEachPlayerAtTheRateOfItsOwnCampfire()
    {
        var scene = Start("""
            network host
            campfire A 0 0 0 12 warmth -0.2 3 1
            campfire B 100 0 0 12 warmth -0.5 3 1
            player Me 1 0 0 0 2 0 local
            player Ra 1 0 0 0 2 0
            player Rb 101 0 0 0 2 0
            """);
        scene.Play(2);
        // Me and Ra share campfire A, while Rb is by B, whose -0.5 is 2.5 times A's -0.2; all
        // three start at cold 2.
        var fallA = 2 - Cold(scene["Ra"]);
        Assert.True(fallA > 0);
        Assert.Equal(fallA, 2 - Cold(scene["Me"]), 4);
        Assert.Equal(2.5f * fallA, 2 - Cold(scene["Rb"]), 4);
    }

    [Fact]
    public void Tracking_FindsEachCampfireOnceInactiveIncludedButNoneOfRadiusZero()
    {
        var scene = Start("""
            network offline
            campfire A 0 0 0 12 warmth -0.2 3 1
            campfire L 50 0 0 12 lit
            campfire Z 100 0 0 0
            """);
        // L is switched off after the scene is read and must still be tracked; Z, with radius 0,
        // must not be.
        Fire("L").gameObject.SetActive(false);
        scene.Play(2);
        Assert.Equal(new[] { "A", "L" }, CampfireAura.Tracked.Select(c => c.name).OrderBy(n => n));
        Assert.True(Fire("A").TryGetComponent<CampfireContext>(out var context));
        Assert.Equal(-0.2f, context.WarmthPerSecond);
    }

    [Fact]
    public void Hunger_ProtectsTheLocalPlayerAndHoldsRemotePlayersInsideTheAura()
    {
        var scene = Start("""
            network host
            campfire A 0 0 0 12
            player Me 1 0 0 0.3 0 0.01 local
            player Near 2 0 0 0.3 0 0.01
            player Far 50 0 0 0.3 0 0.01
            """);
        scene.Play(5);
        Assert.False(scene["Me"].refs.afflictions.canGetHungry);
        // Far, 50 units away, gains the full 5 × 0.01 and ends at 0.35; Me may gain at most 0.002
        // and Near at most 0.012.
        Assert.InRange(Hunger(scene["Me"]), 0.3f, 0.302f);
        Assert.InRange(Hunger(scene["Near"]), 0.3f, 0.312f);
        Assert.Equal(0.35f, Hunger(scene["Far"]), 3);
    }

    [Fact]
    public void Eviction_MakesAGrabbingScoutmasterLetGoAndDestroysIt()
    {
        var scene = Start("""
            network host
            campfire A 0 0 0 12 lit
            scoutmaster G 5 0 0 grabbing
            """);
        var scoutmaster = scene["G"];
        scene.Play(1);
        // Once destroyed, the scoutmaster equals null under the engine's equality, but its data
        // can still be read, so a null grabJoint shows it was let go. 8.0 metres is its 5 units at
        // 1.6 metres each.
        Assert.True(scoutmaster == null);
        Assert.Null(scoutmaster.data.grabJoint);
        Assert.Contains("童子军领队进入保护范围（8.0 米），已移除", Log);
    }

    [Fact]
    public void Roles_AnnounceThePlugInInARoomAndWithdrawItWhenSwitchedOff()
    {
        var scene = Start("network host");
        scene.Play(1);
        Assert.Equal(CampfireHavenPlugin.Version, PhotonNetwork.LocalPlayer!.CustomProperties[CampfireHavenPlugin.Guid]);
        // Enabled is switched off while the scene runs, and the next second must withdraw the
        // property.
        PluginConfig.Enabled!.Value = false;
        scene.Play(1);
        Assert.Empty(PhotonNetwork.LocalPlayer.CustomProperties);
    }

    [Fact]
    public void Settings_EnabledFalseHasNoEffect()
    {
        var scene = Start("""
            network host
            campfire A 0 0 0 12 warmth -0.5 3 1
            player Me 1 0 0 0.3 1 0.01 local
            scoutmaster G 5 0 0
            """, "[General]\nEnabled = false");
        scene.Play(2);
        // With the plug-in off, hunger runs freely to 0.32, cold stays at 1, the scoutmaster
        // survives and Log holds a single line.
        Assert.Equal(0.32f, Hunger(scene["Me"]), 3);
        Assert.Equal(1f, Cold(scene["Me"]));
        Assert.True(scene["G"] != null);
        Assert.Empty(PhotonNetwork.LocalPlayer!.CustomProperties);
        Assert.Single(Log.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Diagnostics_DebugLogAddsRegistrationAuraChangesAndState(bool debugLog)
    {
        var scene = Start("""
            network offline
            campfire A 0 0 0 12
            player Me 1 0 0 0.3 0 0.01 local
            move 1 Me 50 0 0
            """, "[General]\nDebugLog = " + debugLog);
        // 350 frames; the move at 1 second carries Me 50 units away from A, well past its radius
        // of 12.
        scene.Play(35);
        Assert.Contains("本地玩家已进入未点燃篝火的保护范围", Log);
        Assert.Equal(debugLog, Log.Contains("已登记 A"));
        Assert.Equal(debugLog, Log.Contains("进入 A 防饥饿范围"));
        Assert.Equal(debugLog, Log.Contains("离开 A 防饥饿范围"));
        Assert.Equal(debugLog, Log.Contains("[状态]"));
        Assert.Equal(debugLog, Log.Contains("[状态] 角色=单机"));
    }
}
