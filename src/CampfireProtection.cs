/*
 * Applies unlit-campfire effects. For the local character it grants a shared no-hunger affliction
 * and subtracts cold directly. For remote characters it pushes status changes through StatusRelay.
 * Remote hunger is held at a per-character baseline in s_Holds: rises are pushed back down, drops
 * lower the baseline, and leaving the aura removes the entry. Entries live across ticks, so
 * HostLoop clears them all when it stands down and drops destroyed characters on each tick.
 */
using System.Collections.Generic;
using Peak.Afflictions;
using UnityEngine;

namespace CampfireHaven;

internal static class CampfireProtection
{
    /// <summary>
    /// Warmth is applied in whole 0.5 s steps.
    /// </summary>
    private const float EmitterTick = 0.5f;

    private static readonly Affliction_NoHunger s_Buff;

    private static readonly Dictionary<Character, HungerHold> s_Holds;

    private static readonly List<Character> s_Stale;

    static CampfireProtection()
    {
        // One instance is reused for every grant. Its 3 s lifetime is twice the 1.5 s refresh
        // interval in CampfireContext.
        s_Buff = new Affliction_NoHunger { totalTime = 3f };
        s_Holds = new Dictionary<Character, HungerHold>();
        s_Stale = new List<Character>();
    }

    internal static void ApplyLocalHunger(CampfireContext context, Character local)
    {
        if (context == null)
        {
            return;
        }
        if (!context.TryRefreshBuff(local.refs.afflictions))
        {
            return;
        }
        local.refs.afflictions.AddAffliction(s_Buff, false);
    }

    internal static void ApplyLocalWarmth(Character local, float warmthPerSecond, float deltaTime)
    {
        var step = WarmthStep(warmthPerSecond, deltaTime);
        if (step <= 0f)
        {
            return;
        }
        local.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, step, false, false);
    }

    internal static void WarmRemote(Character character, float warmthPerSecond, float deltaTime)
    {
        var step = WarmthStep(warmthPerSecond, deltaTime);
        if (step <= 0f)
        {
            return;
        }
        // The amount is negative so the remote character's cold goes down.
        StatusRelay.PushCold(character, -step);
    }

    private static float WarmthStep(float warmthPerSecond, float deltaTime)
    {
        // The tick gap is turned into a count of 0.5 s steps, with a minimum of one. For example,
        // a rate of −0.02/s over 0.6 s gives round(1.2)=1 step and removes 0.01 cold. HostLoop
        // clamps the gap to 0.1–1 s, so the count is 1 or 2.
        var frames = Mathf.Max(1, Mathf.RoundToInt(deltaTime / EmitterTick));
        return Mathf.Abs(warmthPerSecond) * EmitterTick * frames;
    }

    /// <summary>
    /// Anchor is the lowest hunger seen while inside the aura. Mirror is the value read right after
    /// the last push; it lets the method tell a fresh rise from one already being corrected.
    /// </summary>
    internal static void HoldRemoteHunger(Character character, bool insideAura)
    {
        if (!insideAura)
        {
            s_Holds.Remove(character);
            return;
        }
        var current = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
        if (!s_Holds.TryGetValue(character, out var hold))
        {
            // The first tick inside only records the baseline and pushes nothing.
            s_Holds[character] = new HungerHold { Anchor = current, Mirror = current };
            Diagnostics.Trace($"[篝火] 开始压制 {character.name} 的饥饿，基线 {current:F3}");
            return;
        }
        // Hunger at or below the baseline, for example after eating, lowers the baseline instead
        // of pushing.
        if (current <= hold.Anchor)
        {
            hold.Anchor = current;
            hold.Mirror = current;
            s_Holds[character] = hold;
            return;
        }
        // No change since the last push, so nothing new is sent.
        if (current == hold.Mirror)
        {
            s_Holds[character] = hold;
            return;
        }
        // Sends a negative change. With Anchor 0.30 and current 0.34 it pushes −0.04. While an
        // earlier correction is still in flight, hunger stays above the value read after it was
        // sent, so only the rise since then is pushed; once it lands, the rest of the way is.
        StatusRelay.PushHunger(character, (current > hold.Mirror ? hold.Mirror : hold.Anchor) - current);
        // Read again after the push, so the next tick can compare against it.
        hold.Mirror = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
        s_Holds[character] = hold;
    }

    internal static void ForgetAllHolds()
    {
        s_Holds.Clear();
    }

    internal static void DropDestroyedHolds()
    {
        if (s_Holds.Count == 0)
        {
            return;
        }
        // Keys are gathered first because removing entries while enumerating the dictionary would
        // throw. The Unity null check matches destroyed characters.
        s_Stale.Clear();
        foreach (var pair in s_Holds)
        {
            if (pair.Key == null)
            {
                s_Stale.Add(pair.Key);
            }
        }
        foreach (var character in s_Stale)
        {
            s_Holds.Remove(character);
        }
    }

    /// <summary>
    /// A struct, so every change must be written back into s_Holds.
    /// </summary>
    private struct HungerHold
    {
        internal float Anchor;

        internal float Mirror;
    }
}
