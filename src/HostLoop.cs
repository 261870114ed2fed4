/*
 * Runs the mod's work every 0.5 s. Each tick syncs mod presence, then decides whether this client
 * acts: outside a room, as master, or as a non-master with fallback on while the host lacks the
 * mod. Acting ticks refresh tracked campfires and gather characters. They then find who stands
 * inside each active unlit campfire's hunger and warmth radii and apply the effects, for remote
 * players only as master. Finally they prune hunger holds, evict scoutmasters and log status. Each
 * stage has its own try, so a failure in one does not skip the rest. ApplyCampfireAuras resets and
 * fills the local and nearest fields, and the reports read them within the same tick.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace CampfireHaven;

internal sealed class HostLoop : MonoBehaviour
{
    private const float TickInterval = 0.5f;

    private const float ReportInterval = 30f;

    /// <summary>
    /// Rebuilt on every tick from both player and bot lists; bots are skipped by the aura code but
    /// still scanned for scoutmasters.
    /// </summary>
    private readonly List<Character> _characters = new();

    /// <summary>
    /// Remote characters inside some hunger radius on this tick.
    /// </summary>
    private readonly HashSet<Character> _hungerCovered = new();

    /// <summary>
    /// Remote character mapped to the warmth rate of the last campfire covering it on this tick.
    /// </summary>
    private readonly Dictionary<Character, float> _warmthCovered = new();

    private float _nextTick;

    private float _nextReport;

    /// <summary>
    /// Starts at 0, so the first tick's gap is clamped to 1 s.
    /// </summary>
    private float _lastTickTime;

    private bool _reportedStartup;

    private bool _reportedActivation;

    private bool _reportedStandDown;

    /// <summary>
    /// Remembers which stand-down message was logged, so each reason is logged once per stretch of
    /// standing down.
    /// </summary>
    private bool _reportedStandDownReasonIsHost;

    private bool _localInProtection;

    private bool _localInWarmth;

    private float _localWarmthPerSecond;

    /// <summary>
    /// The nearest active unlit campfire to the local player, by hunger distance, kept for the
    /// status report.
    /// </summary>
    private float _nearestDistance;

    private float _nearestRadius;

    private bool _nearestHasWarmth;

    private bool _hasNearest;

    private void Update()
    {
        if (Time.time < _nextTick)
        {
            return;
        }
        // The gap is clamped to 0.1–1 s. A 3 s hitch counts as 1 s, which limits the warmth step
        // to one or two emitter ticks.
        var delta = Mathf.Clamp(Time.time - _lastTickTime, 0.1f, 1f);
        _lastTickTime = Time.time;
        _nextTick = Time.time + TickInterval;

        var inRoom = PhotonNetwork.InRoom;
        // Outside a room the client is treated as master, covering single-player play.
        var isMaster = !inRoom || PhotonNetwork.IsMasterClient;

        try
        {
            // This runs before the Active check, so disabling the plugin also withdraws the
            // announcement.
            ModPresence.Sync(inRoom, PluginConfig.Active);
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 宣告状态同步异常：{ex.GetType().Name}: {ex.Message}");
        }

        if (!PluginConfig.Active)
        {
            return;
        }
        // Re-read on every tick so the DebugLog setting takes effect without a restart.
        Diagnostics.Verbose = PluginConfig.DebugLog.Value;
        ReportStartup();

        var hostOwnsAuthority = inRoom && ModPresence.HostHasMod;
        // A non-master stands down when fallback is off or the host announces the mod. Its holds
        // are cleared so that stale baselines are not reused if it later acts again.
        if (inRoom && !isMaster &&
            (!PluginConfig.ClientFallback.Value || hostOwnsAuthority))
        {
            CampfireProtection.ForgetAllHolds();
            ReportStandDown(hostOwnsAuthority);
            return;
        }
        // Cleared so that a later stand-down is logged again.
        _reportedStandDown = false;

        try
        {
            CampfireAura.Refresh();
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 注册表刷新异常：{ex.GetType().Name}: {ex.Message}");
        }

        CollectCharacters();
        try
        {
            ApplyCampfireAuras(delta, isMaster);
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 光环应用异常：{ex.GetType().Name}: {ex.Message}");
        }
        try
        {
            CampfireProtection.DropDestroyedHolds();
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 清理饥饿压制表异常：{ex.GetType().Name}: {ex.Message}");
        }

        // Eviction needs master authority in a room; Evict checks this again itself.
        if (PluginConfig.EvictScoutmaster.Value && inRoom && isMaster)
        {
            try
            {
                EvictScoutmasters();
            }
            catch (Exception ex)
            {
                Diagnostics.Warn($"[篝火] 驱逐领队异常：{ex.GetType().Name}: {ex.Message}");
            }
        }

        try
        {
            ReportPeriodic(isMaster, hostOwnsAuthority);
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 状态汇总异常：{ex.GetType().Name}");
        }
    }

    private void ReportStartup()
    {
        if (_reportedStartup)
        {
            return;
        }
        _reportedStartup = true;
        Diagnostics.Trace(
            $"[状态] HostLoop 已挂载 InRoom={PhotonNetwork.InRoom} " +
            $"IsMaster={PhotonNetwork.IsMasterClient} Actor={PhotonNetwork.LocalPlayer?.ActorNumber} " +
            $"游戏版本={Application.version}");
    }

    private void ReportStandDown(bool hostHasMod)
    {
        if (_reportedStandDown && _reportedStandDownReasonIsHost == hostHasMod)
        {
            return;
        }
        _reportedStandDown = true;
        _reportedStandDownReasonIsHost = hostHasMod;
        Diagnostics.Info(hostHasMod
            ? "[篝火] 主机已安装本模组，本客户端自动让位，不会重复生效"
            : "[篝火] 客户端回退已关闭，本客户端不工作");
    }

    private void ReportPeriodic(bool isMaster, bool hostOwnsAuthority)
    {
        if (Time.time < _nextReport)
        {
            return;
        }
        _nextReport = Time.time + ReportInterval;

        var role = !PhotonNetwork.InRoom
            ? "单机"
            : isMaster ? "主机" : hostOwnsAuthority ? "客户端(让位)" : "客户端(自保)";
        var local = Character.localCharacter;
        string localState;
        if (local == null)
        {
            localState = "本地角色未就绪";
        }
        else
        {
            localState =
                $"饥饿={local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger):F3} " +
                $"寒冷={local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold):F3} " +
                $"离受冻={local.data.sinceAddedCold:F1}s " +
                $"饥饿速率={local.refs.afflictions.hungerPerSecond:F4}/s " +
                $"免饥饿={!local.refs.afflictions.canGetHungry} " +
                $"在防饥饿圈={_localInProtection} " +
                (_hasNearest
                    ? $"最近篝火={_nearestDistance * CharacterStats.unitsToMeters:F1}m/" +
                      $"{_nearestRadius * CharacterStats.unitsToMeters:F1}m "
                    : "最近篝火=附近无未点燃篝火 ") +
                $"取暖组件={_nearestHasWarmth} " +
                $"在取暖圈={_localInWarmth}({Mathf.Abs(_localWarmthPerSecond):F3}/s)";
        }
        Diagnostics.Trace(
            $"[状态] 角色={role} 篝火={CampfireAura.Tracked.Count} 角色数={_characters.Count} " +
            $"远程饥饿={_hungerCovered.Count} 远程取暖={_warmthCovered.Count} | 本地 {localState}");
    }

    private void CollectCharacters()
    {
        _characters.Clear();
        // Bots are included so EvictScoutmasters can see them.
        _characters.AddRange(Character.AllCharacters);
        _characters.AddRange(Character.AllBotCharacters);
    }

    /// <summary>
    /// Effects come only from campfires that are active and not lit. A non-master considers only
    /// its own character.
    /// </summary>
    private void ApplyCampfireAuras(float deltaTime, bool isMaster)
    {
        var local = Character.localCharacter;
        var protect = PluginConfig.ProtectFromHunger.Value;
        var warm = PluginConfig.ProtectFromCold.Value;
        _hungerCovered.Clear();
        _warmthCovered.Clear();
        CampfireContext? localProtector = null;
        _localInProtection = false;
        _localInWarmth = false;
        _localWarmthPerSecond = 0f;
        _nearestDistance = float.MaxValue;
        _nearestRadius = 0f;
        _nearestHasWarmth = false;
        _hasNearest = false;

        foreach (var campfire in CampfireAura.Tracked)
        {
            if (campfire == null)
            {
                continue;
            }
            if (!campfire.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (campfire.Lit)
            {
                continue;
            }
            // Returns the campfire's existing context, or creates one if it is missing.
            var context = CampfireContext.Install(campfire);
            if (context == null)
            {
                continue;
            }
            // The configured meters become world units, and 0 falls back to the campfire's own
            // moraleBoostRadius.
            var hungerRadius = PluginConfig.ToWorldUnits(
                PluginConfig.ProtectionRadius.Value, campfire.moraleBoostRadius);
            var warmthActive = warm && context.HasWarmth;
            var warmthRadius = warmthActive
                ? PluginConfig.ToWorldUnits(PluginConfig.WarmthRadius.Value, context.WarmthRadius)
                : 0f;
            var firePosition = campfire.transform.position;
            // Warmth is measured from the emitter's position, while hunger is measured from the
            // campfire's own transform.
            var warmOrigin = context.WarmthOrigin;

            foreach (var other in _characters)
            {
                if (other == null || other.isBot)
                {
                    continue;
                }
                if (other.data.dead)
                {
                    continue;
                }
                if (!other.IsLocal && !isMaster)
                {
                    continue;
                }

                Vector3 point;
                try
                {
                    // Reading the centre can throw; that character is skipped for this campfire
                    // only.
                    point = other.Center;
                }
                catch (Exception ex)
                {
                    Diagnostics.Warn($"[篝火] 取角色坐标失败，已跳过：{ex.GetType().Name}");
                    continue;
                }
                var hungerDistance = Vector3.Distance(firePosition, point);
                var inHunger = protect && hungerDistance <= hungerRadius;
                var inWarmth = warmthActive && Vector3.Distance(warmOrigin, point) <= warmthRadius;

                if (other.IsLocal)
                {
                    // Tracks the nearest campfire even when the player is out of its range.
                    if (hungerDistance < _nearestDistance)
                    {
                        _nearestDistance = hungerDistance;
                        _nearestRadius = hungerRadius;
                        _nearestHasWarmth = context.HasWarmth;
                        _hasNearest = true;
                    }
                    if (inHunger)
                    {
                        _localInProtection = true;
                        // The first campfire that covers the local player supplies the buff
                        // throttle, and later ones are ignored.
                        localProtector ??= context;
                    }
                    if (inWarmth)
                    {
                        _localInWarmth = true;
                        // When several campfires overlap, the last one that matches sets the rate,
                        // which is not added up. The same goes for each remote player.
                        _localWarmthPerSecond = context.WarmthPerSecond;
                    }
                    // Called for every campfire, so each one keeps its own enter and leave flags.
                    LogLocalTransition(campfire, context, inHunger, inWarmth,
                        hungerDistance, hungerRadius);
                }
                else
                {
                    if (inHunger)
                    {
                        _hungerCovered.Add(other);
                    }
                    if (inWarmth)
                    {
                        // Each remote player gets the rate of the last campfire that covers it.
                        _warmthCovered[other] = context.WarmthPerSecond;
                    }
                }
            }
        }

        ApplyLocal(local, localProtector, deltaTime);
        if (isMaster)
        {
            // Only the master changes remote characters.
            ApplyRemote(deltaTime);
        }
        else
        {
            // Cleared so the periodic report shows no remote coverage on a non-master.
            _hungerCovered.Clear();
            _warmthCovered.Clear();
        }
        ReportFirstActivation();
    }

    private void ApplyLocal(Character? local, CampfireContext? protector, float deltaTime)
    {
        // Dead or missing local characters get nothing.
        if (local == null || local.data.dead)
        {
            return;
        }
        if (protector != null)
        {
            CampfireProtection.ApplyLocalHunger(protector, local);
        }
        if (_localInWarmth)
        {
            CampfireProtection.ApplyLocalWarmth(local, _localWarmthPerSecond, deltaTime);
        }
    }

    private void ApplyRemote(float deltaTime)
    {
        foreach (var character in _characters)
        {
            if (character == null || character.isBot || character.IsLocal)
            {
                continue;
            }
            // Called for every remote player, including those outside any aura, so leaving an aura
            // (or dying) drops their hold.
            CampfireProtection.HoldRemoteHunger(character, _hungerCovered.Contains(character));
            if (_warmthCovered.TryGetValue(character, out var warmthPerSecond))
            {
                CampfireProtection.WarmRemote(character, warmthPerSecond, deltaTime);
            }
        }
    }

    private void EvictScoutmasters()
    {
        foreach (var character in _characters)
        {
            if (character == null || !character.data.isScoutmaster)
            {
                continue;
            }
            // Runs for every character flagged as scoutmaster, bots included.
            ScoutmasterEviction.EvictInsideCampfires(character);
        }
    }

    private void ReportFirstActivation()
    {
        if (_reportedActivation)
        {
            return;
        }
        // Logs once per HostLoop lifetime, on the first tick the local player is inside either
        // aura.
        if (!_localInProtection && !_localInWarmth)
        {
            return;
        }
        _reportedActivation = true;
        Diagnostics.Info(
            $"[篝火] 本地玩家已进入未点燃篝火的保护范围，" +
            $"防饥饿={_localInProtection} 取暖={_localInWarmth}");
    }

    private static void LogLocalTransition(Campfire campfire, CampfireContext context,
        bool inProtection, bool inWarmth, float distance, float radius)
    {
        // The flags on the context change only while verbose logging is on.
        if (!Diagnostics.Verbose)
        {
            return;
        }
        if (inProtection != context.LocalInProtectionAura)
        {
            context.LocalInProtectionAura = inProtection;
            Diagnostics.Trace(inProtection
                ? $"[篝火] 进入 {campfire.name} 防饥饿范围，距离 {distance * CharacterStats.unitsToMeters:F1} 米 / {radius * CharacterStats.unitsToMeters:F1} 米"
                : $"[篝火] 离开 {campfire.name} 防饥饿范围");
        }
        if (inWarmth != context.LocalInWarmthAura)
        {
            context.LocalInWarmthAura = inWarmth;
            Diagnostics.Trace(inWarmth
                ? $"[篝火] 开始取暖 {campfire.name}，{context.WarmthPerSecond:F3}/s"
                : $"[篝火] 结束取暖 {campfire.name}");
        }
    }
}
