/*
 * BepInEx entry point. On Awake it routes logging to the plugin logger, binds the config and
 * applies the DebugLog setting. It then creates a persistent GameObject carrying HostLoop, which
 * drives all per-tick work.
 */
using BepInEx;
using UnityEngine;

namespace CampfireHaven;

[BepInPlugin(Guid, Name, Version)]
public sealed class CampfireHavenPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid and Version also serve as the Photon player-property key and value that ModPresence
    /// announces.
    /// </summary>
    public const string Guid = "campfirehaven.host";

    public const string Name = "Campfire Haven";

    public const string Version = "1.1.0";

    private void Awake()
    {
        Diagnostics.Sink = Logger;
        PluginConfig.Bind(Config);
        // HostLoop re-reads this on every tick, so this only covers logging until the first tick.
        Diagnostics.Verbose = PluginConfig.DebugLog.Value;

        var host = new GameObject(Name);
        // Keeps HostLoop alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<HostLoop>();

        Diagnostics.Info($"{Name} {Version} 已加载：" +
                         $"防饥饿={PluginConfig.ProtectFromHunger.Value} " +
                         $"取暖={PluginConfig.ProtectFromCold.Value} " +
                         $"驱逐领队={PluginConfig.EvictScoutmaster.Value} " +
                         $"半径(防饥饿/取暖/驱逐)={PluginConfig.ProtectionRadius.Value}/" +
                         $"{PluginConfig.WarmthRadius.Value}/{PluginConfig.EvictionRadius.Value} 米 " +
                         $"调试日志={Diagnostics.Verbose}");
    }
}
