using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CampfireHaven.Tests;

/// <summary>
/// One test for each job in the job list, through the plug-in as the loader and the host join it.
/// </summary>
public sealed class JobTests : PluginTest
{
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
        Assert.Contains("ProtectionRadius = 19.2", settings);
        Assert.Single(Object.FindObjectsByType<HostLoop>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        Assert.Contains("[Info   :Campfire Haven] Campfire Haven 1.1.0 已加载", Log);
        scene.Play(2);
        Assert.False(scene["Me"].refs.afflictions.canGetHungry);

        // 3.2 m is 2 world units, so the player 3 units away is no longer covered.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("19.2", "3.2"));
        Engine.Clear();
        scene = Start(OneCampfire);
        scene.Play(2);
        Assert.Contains("半径(防饥饿/取暖/驱逐)=3.2/6.4/3.2 米", Log);
        Assert.True(scene["Me"].refs.afflictions.canGetHungry);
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
        var fallA = 2 - Cold(scene["Ra"]);
        Assert.True(fallA > 0);
        Assert.Equal(fallA, 2 - Cold(scene["Me"]), 4);
        Assert.Equal(2.5f * fallA, 2 - Cold(scene["Rb"]), 4);
    }
}
