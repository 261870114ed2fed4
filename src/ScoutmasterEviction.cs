/*
 * Removes a scoutmaster standing within the eviction radius of any active tracked campfire by
 * destroying its networked object. Unlike the aura code, this does not check whether the campfire
 * is lit. Removal happens only as master in a room, and only for objects whose photon view is
 * owned by this client.
 */
using Photon.Pun;
using UnityEngine;

namespace CampfireHaven;

internal static class ScoutmasterEviction
{
    internal static void EvictInsideCampfires(Character scoutmaster)
    {
        Vector3 point;
        try
        {
            point = scoutmaster.Center;
        }
        catch
        {
            // If the position cannot be read, the character is left alone for this tick.
            return;
        }
        if (!TryFindContainingCampfire(point, out var nearestDistance))
        {
            return;
        }
        Evict(scoutmaster, nearestDistance);
    }

    private static bool TryFindContainingCampfire(Vector3 point, out float nearestDistance)
    {
        // The distance is used only in the log message.
        nearestDistance = float.MaxValue;
        var found = false;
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
            // A configured radius of 0 falls back to each campfire's moraleBoostRadius.
            var radius = PluginConfig.ToWorldUnits(
                PluginConfig.EvictionRadius.Value, campfire.moraleBoostRadius);
            var distance = Vector3.Distance(campfire.transform.position, point);
            if (distance > radius)
            {
                continue;
            }
            found = true;
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
            }
        }
        return found;
    }

    private static void Evict(Character scoutmaster, float distance)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        // Destruction goes ahead only when this client owns the view.
        if (scoutmaster.photonView == null || !scoutmaster.photonView.IsMine)
        {
            return;
        }
        if (scoutmaster.data.grabJoint != null)
        {
            // Releases any grab on all clients before the object is destroyed.
            scoutmaster.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
        }
        Diagnostics.Info($"[篝火] 童子军领队进入保护范围（{distance * CharacterStats.unitsToMeters:F1} 米），已移除");
        PhotonNetwork.Destroy(scoutmaster.photonView);
    }
}
