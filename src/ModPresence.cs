/*
 * Announces that this client runs the mod by setting a Photon custom player property, keyed by the
 * plugin GUID with the version as its value. The property is withdrawn outside a room or when the
 * plugin is disabled. HostHasMod checks whether the master client's properties contain that key.
 * s_AnnouncedActor records the actor number that was announced, so a rejoin under a new number
 * announces again.
 */
using ExitGames.Client.Photon;
using Photon.Pun;

namespace CampfireHaven;

internal static class ModPresence
{
    private const string PropertyKey = CampfireHavenPlugin.Guid;

    private const string PropertyValue = CampfireHavenPlugin.Version;

    private static int s_AnnouncedActor = -1;

    internal static void Sync(bool inRoom, bool active)
    {
        var me = PhotonNetwork.LocalPlayer;
        if (me == null)
        {
            s_AnnouncedActor = -1;
            return;
        }
        var properties = me.CustomProperties;
        if (!inRoom || !active)
        {
            // Drops the key from the local copy; the networked removal below is sent only if an
            // announcement was made earlier.
            properties?.Remove(PropertyKey);
            if (inRoom && s_AnnouncedActor != -1)
            {
                // Setting a Photon custom property to null removes it for all clients.
                me.SetCustomProperties(new Hashtable { { PropertyKey, null } });
            }
            s_AnnouncedActor = -1;
            return;
        }
        // Nothing is resent while the same actor is announced and the key is still present.
        if (s_AnnouncedActor == me.ActorNumber && properties != null &&
            properties.ContainsKey(PropertyKey))
        {
            return;
        }
        var update = new Hashtable { { PropertyKey, PropertyValue } };
        var delivered = me.SetCustomProperties(update);
        // If the update was not sent, the next tick tries again.
        if (!delivered)
        {
            s_AnnouncedActor = -1;
            return;
        }
        s_AnnouncedActor = me.ActorNumber;
    }

    internal static bool HostHasMod
    {
        get
        {
            var master = PhotonNetwork.MasterClient;
            if (master == null)
            {
                return false;
            }
            var properties = master.CustomProperties;
            return properties != null && properties.ContainsKey(PropertyKey);
        }
    }
}
