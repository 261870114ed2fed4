using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CampfireHaven;

internal static class StatusRelay
{
    internal static void PushHunger(Character character, float delta)
    {
        Push(character, (int)CharacterAfflictions.STATUSTYPE.Hunger, delta);
    }

    internal static void PushCold(Character character, float delta)
    {
        Push(character, (int)CharacterAfflictions.STATUSTYPE.Cold, delta);
    }

    private static void Push(Character character, int statusIndex, float delta)
    {
        // Only reductions are sent; zero and increases stop here.
        if (delta >= 0f)
        {
            return;
        }

        // Only the host in a room relays.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        // One entry per status, all zero except statusIndex, so only that status changes.
        var vector = new float[character.refs.afflictions.currentStatuses.Length];
        vector[statusIndex] = delta;
        character.photonView.RPC(
            nameof(CharacterAfflictions.RPC_ApplyStatusesFromFloatArray),
            RpcTarget.All,
            vector);
    }
}
