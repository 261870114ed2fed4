/*
 * A component attached to each tracked campfire. It finds the campfire's cold-removing
 * StatusEmitter and exposes that emitter's position, reach and rate. It also holds per-campfire
 * state: the local player's last logged aura flags and a throttle for the no-hunger buff. Install
 * reuses an existing component and resolves it if needed, so repeated calls from CampfireAura and
 * HostLoop share one instance. Resolve searches under enableWhenLit first and then the whole
 * campfire.
 */
using System;
using UnityEngine;

namespace CampfireHaven;

internal sealed class CampfireContext : MonoBehaviour
{
    private const float BuffRefreshInterval = 1.5f;

    private StatusEmitter? _emitter;

    private float _lastBuffApplied;

    private bool _resolved;

    /// <summary>
    /// Last aura state that HostLoop.LogLocalTransition recorded for the local player; updated only
    /// while verbose logging is on.
    /// </summary>
    internal bool LocalInProtectionAura;

    internal bool LocalInWarmthAura;

    internal bool HasWarmth => _emitter != null;

    internal Vector3 WarmthOrigin => _emitter != null ? _emitter.transform.position : transform.position;

    /// <summary>
    /// Full reach of the emitter, including its fade band. For example, radius 4 plus outerFade 1
    /// gives 5; the value is 0 when no emitter was found.
    /// </summary>
    internal float WarmthRadius => _emitter != null ? _emitter.radius + _emitter.outerFade : 0f;

    internal float WarmthPerSecond => _emitter != null ? _emitter.amount : 0f;

    /// <summary>
    /// Returns true whenever the character can still get hungry, meaning the buff is absent.
    /// Otherwise it returns true only when more than 1.5 s have passed since the last grant from
    /// this campfire. With the buff's 3 s lifetime, this keeps it renewed before it lapses.
    /// </summary>
    internal bool TryRefreshBuff(CharacterAfflictions afflictions)
    {
        if (!afflictions.canGetHungry && Time.time - _lastBuffApplied <= BuffRefreshInterval)
        {
            return false;
        }
        _lastBuffApplied = Time.time;
        return true;
    }

    internal static CampfireContext? Install(Campfire campfire)
    {
        if (campfire == null)
        {
            return null;
        }
        if (campfire.TryGetComponent<CampfireContext>(out var existing))
        {
            // An existing component that was never resolved, for example one added by other code,
            // gets its emitter search now.
            if (!existing._resolved)
            {
                existing.Resolve(campfire);
            }
            return existing;
        }
        var created = campfire.gameObject.AddComponent<CampfireContext>();
        created.Resolve(campfire);
        return created;
    }

    private void Resolve(Campfire campfire)
    {
        try
        {
            _emitter = FindWarmthEmitter(campfire);
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 取暖组件解析失败 {campfire.name}：{ex.GetType().Name}: {ex.Message}");
        }
        // Marked resolved even when the search threw, so it is not repeated; HasWarmth then stays
        // false.
        _resolved = true;
        Diagnostics.Trace(
            $"[篝火] 已登记 {campfire.name}：防饥饿半径 {campfire.moraleBoostRadius:F1} 世界单位，" +
            (HasWarmth ? $"取暖 {WarmthPerSecond:F3}/s 半径 {WarmthRadius:F1} 世界单位" : "未找到取暖组件"));
    }

    private static StatusEmitter? FindWarmthEmitter(Campfire campfire)
    {
        if (campfire.enableWhenLit != null)
        {
            // Passing true includes inactive children, so emitters under a disabled object are
            // still found.
            var lit = PickColdEmitter(campfire.enableWhenLit.GetComponentsInChildren<StatusEmitter>(true));
            if (lit != null)
            {
                return lit;
            }
        }
        return PickColdEmitter(campfire.GetComponentsInChildren<StatusEmitter>(true));
    }

    private static StatusEmitter? PickColdEmitter(StatusEmitter[] emitters)
    {
        foreach (var emitter in emitters)
        {
            // Only an emitter that lowers Cold qualifies, and the first match in hierarchy order
            // wins.
            if (emitter.statusType == CharacterAfflictions.STATUSTYPE.Cold && emitter.amount < 0f)
            {
                return emitter;
            }
        }
        return null;
    }
}
