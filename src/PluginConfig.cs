/*
 * Binds the BepInEx config into static entries and converts radii given in meters into world
 * units. The entries stay null until Bind runs. Active treats an unbound state as enabled, but the
 * other entries are read through .Value without null checks, so Bind must run first, as the
 * plugin's Awake does.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CampfireHaven;

internal static class PluginConfig
{
    internal static ConfigEntry<bool>? Enabled;

    internal static ConfigEntry<bool>? DebugLog;

    internal static ConfigEntry<bool>? ClientFallback;

    internal static ConfigEntry<bool>? ProtectFromHunger;

    internal static ConfigEntry<bool>? ProtectFromCold;

    internal static ConfigEntry<float>? ProtectionRadius;

    internal static ConfigEntry<float>? WarmthRadius;

    internal static ConfigEntry<bool>? EvictScoutmaster;

    internal static ConfigEntry<float>? EvictionRadius;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("General", "Enabled", true,
            "总开关，关闭后插件不产生任何效果");
        DebugLog = config.Bind("General", "DebugLog", false,
            "输出详细诊断日志。仅在排查问题时打开，正常游玩建议关闭");
        ClientFallback = config.Bind("General", "ClientFallback", true,
            "主机已经装了本模组时，非主机客户端自动让位。" +
            "主机没装时，非主机是否只保护自己（关闭则非主机完全不工作）");

        ProtectFromHunger = config.Bind("Campfire", "ProtectFromHunger", true,
            "未点燃的篝火是否阻止饥饿");
        ProtectFromCold = config.Bind("Campfire", "ProtectFromCold", true,
            "未点燃的篝火是否消除寒冷");
        // According to the description, 19.2 m equals 12 world units, which implies 1.6 meters per
        // unit.
        ProtectionRadius = config.Bind("Campfire", "ProtectionRadius", 19.2f,
            "防饥饿半径，单位是游戏内提示显示的米。19.2 米等于原版篝火的 12 世界单位。" +
            "填 0 表示沿用每座篝火自己的数值");
        WarmthRadius = config.Bind("Campfire", "WarmthRadius", 6.4f,
            "取暖半径，单位是游戏内提示显示的米。6.4 米等于原版篝火点燃时的 4 世界单位。" +
            "填 0 表示沿用每座篝火自己的数值");

        EvictScoutmaster = config.Bind("Scoutmaster", "Enabled", true,
            "童子军领队进入篝火范围时是否让其消失");
        EvictionRadius = config.Bind("Scoutmaster", "EvictionRadius", 19.2f,
            "驱逐半径，单位是游戏内提示显示的米。19.2 米等于原版篝火的 12 世界单位。" +
            "填 0 表示沿用每座篝火自己的数值");
    }

    /// <summary>
    /// True when Enabled is unbound or switched on.
    /// </summary>
    internal static bool Active => Enabled == null || Enabled.Value;

    /// <summary>
    /// A value of 0 or less returns the fallback, which is already in world units. Otherwise the
    /// meters are divided by unitsToMeters; for example, 19.2 m at 1.6 gives 12 units.
    /// </summary>
    internal static float ToWorldUnits(float meters, float fallbackUnits)
    {
        if (meters <= 0f)
        {
            return fallbackUnits;
        }
        var unitsToMeters = CharacterStats.unitsToMeters;
        // The negated comparison also catches NaN; the meters are then returned unconverted.
        if (!(unitsToMeters > 0f))
        {
            return meters;
        }
        return meters / unitsToMeters;
    }
}
