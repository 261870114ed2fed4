/*
 * Keeps a list of campfires that have a positive morale-boost radius, and gives each one a
 * CampfireContext when it is first tracked. Refresh runs on every host tick. It prunes destroyed
 * entries and resets the list whenever the MapHandler instance changes. It then scans the whole
 * scene once for that handler, adds the current and previous segment campfires, and rescans the
 * scene every 120 seconds. A campfire joins the list only after Install succeeds, so one that
 * fails to install is tried again on a later scan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CampfireHaven;

internal static class CampfireAura
{
    /// <summary>
    /// Seconds between full scene scans, counted from the first scan that succeeds.
    /// </summary>
    private const float RescanInterval = 120f;

    private static readonly List<Campfire> s_Tracked = new();

    /// <summary>
    /// The MapHandler the list was built for. It is held as object so the check in EnsureMapHandler
    /// is plain reference equality rather than Unity's overloaded ==.
    /// </summary>
    private static object? s_SeenMapHandler;

    /// <summary>
    /// Set only after a scan completes without throwing, so a failed first scan is repeated on the
    /// next Refresh.
    /// </summary>
    private static bool s_Seeded;

    private static float s_NextRescan;

    internal static List<Campfire> Tracked => s_Tracked;

    internal static void Refresh()
    {
        // Pruning runs before the MapHandler check, so destroyed campfires leave the list even on
        // ticks that return early.
        Prune();
        // With no MapHandler nothing new is tracked, but existing entries are kept.
        if (!EnsureMapHandler())
        {
            return;
        }

        SeedOnce();
        TrackSegmentCampfires();
        RescanIfDue();
    }

    private static bool EnsureMapHandler()
    {
        var mapHandler = MapHandler.Instance;
        if (mapHandler == null)
        {
            return false;
        }

        if ((object)mapHandler == s_SeenMapHandler)
        {
            return true;
        }

        s_SeenMapHandler = mapHandler;
        // A new map handler starts from an empty list and unseeded state, which forces a fresh
        // full scan.
        s_Tracked.Clear();
        s_Seeded = false;
        s_NextRescan = 0f;
        return true;
    }

    private static void SeedOnce()
    {
        if (s_Seeded)
        {
            return;
        }
        try
        {
            // If this throws partway, campfires tracked before the exception stay in the list, and
            // the Contains check skips them on the retry.
            ScanScene();
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 开局扫描异常，下一 tick 重试：{ex.GetType().Name}: {ex.Message}");
            return;
        }
        s_Seeded = true;
        s_NextRescan = Time.time + RescanInterval;
        Diagnostics.Trace($"[篝火] 开局扫描完成，共 {s_Tracked.Count} 个");
    }

    private static void TrackSegmentCampfires()
    {
        try
        {
            // Each lookup has its own swallowed try, so a failure reading one campfire does not
            // stop the other from being tracked.
            TryTrack(MapHandler.CurrentCampfire);
        }
        catch { }
        try
        {
            TryTrack(MapHandler.PreviousCampfire);
        }
        catch { }
    }

    private static void RescanIfDue()
    {
        if (Time.time < s_NextRescan)
        {
            return;
        }
        // The next scan is scheduled before scanning, so a scan that throws waits the full
        // interval instead of retrying every tick.
        s_NextRescan = Time.time + RescanInterval;
        try
        {
            ScanScene();
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"[篝火] 定期扫描异常：{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void ScanScene()
    {
        // Inactive campfires are included here; the aura and eviction loops skip them while they
        // stay inactive.
        var scene = UnityEngine.Object.FindObjectsByType<Campfire>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        foreach (var campfire in scene)
        {
            TryTrack(campfire);
        }
    }

    private static void TryTrack(Campfire? campfire)
    {
        if (campfire == null)
        {
            return;
        }
        // Linear lookup that keeps each campfire in the list at most once.
        if (s_Tracked.Contains(campfire))
        {
            return;
        }
        // Campfires with a zero or negative morale radius are never tracked. They therefore get no
        // hunger, warmth or eviction handling, even when a configured radius would apply.
        if (campfire.moraleBoostRadius <= 0f)
        {
            return;
        }
        try
        {
            CampfireContext.Install(campfire);
        }
        catch (Exception ex)
        {
            Diagnostics.Warn(
                $"[篝火] 登记失败 {campfire.name}，该篝火本次不生效：{ex.GetType().Name}: {ex.Message}");
            return;
        }
        s_Tracked.Add(campfire);
    }

    private static void Prune()
    {
        for (var i = s_Tracked.Count - 1; i >= 0; i--)
        {
            // Unity's == reports destroyed objects as null. The loop walks backwards so RemoveAt
            // does not skip the element after a removed one.
            if (s_Tracked[i] == null)
            {
                s_Tracked.RemoveAt(i);
            }
        }
    }
}
