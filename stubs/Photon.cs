// Stand-in for the Photon network library (PUN 2, Realtime and its Hashtable): one machine's view of
// a room, with only the members that src/ and the example host call. No messages leave the process.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object?>
    {
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }

        public Hashtable CustomProperties { get; } = new();

        /// <summary>
        /// Merges the given properties into CustomProperties; a null value removes its key.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null)
                {
                    CustomProperties.Remove(pair.Key);
                }
                else
                {
                    CustomProperties[pair.Key] = pair.Value;
                }
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
    }

    /// <summary>
    /// The room as this machine sees it, set by the host. This machine is the master when the
    /// master player is its local one.
    /// </summary>
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }

        public static Player? LocalPlayer { get; set; }

        public static Player? MasterClient { get; set; }

        public static bool IsMasterClient => InRoom && LocalPlayer != null && LocalPlayer == MasterClient;

        public static void Destroy(PhotonView targetView)
        {
            Object.Destroy(targetView.gameObject);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player? Owner { get; set; }

        public bool IsMine => Owner != null && Owner == PhotonNetwork.LocalPlayer;

        /// <summary>
        /// Invokes the method on the components of this view's object; RpcTarget.All reaches this
        /// client too, at once.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var component in gameObject._components.ToArray())
            {
                Engine.Call(component, methodName, parameters);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => TryGetComponent<PhotonView>(out var view) ? view : null!;
    }
}
