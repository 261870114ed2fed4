/*
 * Reads the scene file given as the only argument, loads the plug-in, plays for the total run time
 * and prints one report line per character.
 */
using System;
using System.IO;
using CampfireHaven.Example;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- SCENE_FILE");
    return 2;
}
Scene scene;
try
{
    scene = Scene.Read(File.ReadAllLines(args[0]));
}
catch (FormatException ex)
{
    Console.Error.WriteLine($"{args[0]}: {ex.Message}");
    return 1;
}
Scene.LoadPlugin();
scene.Play(scene.Seconds);
foreach (var line in scene.Report())
{
    Console.WriteLine(line);
}
return 0;
