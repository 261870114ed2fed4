/*
 * Thin wrapper over the BepInEx log source: nothing is written until Sink is set, and Trace writes
 * only while Verbose is on.
 */
using BepInEx.Logging;

namespace CampfireHaven;

internal static class Diagnostics
{
    internal static ManualLogSource? Sink;

    internal static bool Verbose;

    internal static void Trace(string message)
    {
        if (!Verbose)
        {
            return;
        }
        Sink?.LogInfo(message);
    }

    internal static void Info(string message)
    {
        Sink?.LogInfo(message);
    }

    internal static void Warn(string message)
    {
        Sink?.LogWarning(message);
    }
}
