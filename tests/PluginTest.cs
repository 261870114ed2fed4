using System;
using System.IO;
using System.Linq;
using CampfireHaven.Example;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CampfireHaven.Tests;

/// <summary>
/// Each test starts from an empty engine and no cfg file, and reads the plug-in's console log.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected static readonly string ConfigPath =
        Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", "campfirehaven.host.cfg");

    private readonly TextWriter _console = Console.Out;

    private readonly StringWriter _log = new();

    protected PluginTest()
    {
        Engine.Clear();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.Delete(ConfigPath);
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
    }

    protected string Log => _log.ToString();

    /// <summary>
    /// Builds the scene with the example's reader, writes the cfg lines when given, and loads the
    /// plug-in as the loader does.
    /// </summary>
    protected static Scene Start(string scene, string config = "")
    {
        var built = Scene.Read(scene.Split('\n'));
        if (config != "")
        {
            File.WriteAllText(ConfigPath, config);
        }
        Scene.LoadPlugin();
        return built;
    }

    protected static float Hunger(Character character) =>
        character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);

    protected static float Cold(Character character) =>
        character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);

    protected static Campfire Fire(string name) =>
        UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Single(c => c.name == name);
}
