// Stand-in for the game's own types that the plug-in uses: campfires, status emitters, the map
// handler, characters and their afflictions. Plain state with the few rules the plug-in relies on;
// not the game.
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace Peak.Afflictions
{
    public class Affliction_NoHunger
    {
        public float totalTime;
    }
}

public class Campfire : MonoBehaviour
{
    public float moraleBoostRadius;

    /// <summary>
    /// The part that is switched on only while the campfire burns.
    /// </summary>
    public GameObject? enableWhenLit;

    public bool Lit;
}

public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;

    public float amount;

    public float radius;

    public float outerFade;
}

public class MapHandler : MonoBehaviour
{
    public static MapHandler? Instance { get; private set; }

    public static Campfire? CurrentCampfire { get; set; }

    public static Campfire? PreviousCampfire { get; set; }

    private void Awake()
    {
        Instance = this;
    }
}

public static class CharacterStats
{
    public static float unitsToMeters = 1.6f;
}

public class Character : MonoBehaviourPun
{
    public static Character? localCharacter;

    public bool isBot;

    public CharacterRefs refs = new();

    public CharacterData data = new();

    public static List<Character> AllCharacters => Live(false);

    public static List<Character> AllBotCharacters => Live(true);

    public bool IsLocal => localCharacter != null && localCharacter == this;

    public Vector3 Center => transform.position;

    private static List<Character> Live(bool bots) =>
        FindObjectsByType<Character>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Where(c => c.isBot == bots)
            .ToList();

    /// <summary>
    /// Lets go of the grabbed player.
    /// </summary>
    public void RPCA_GrabUnattach()
    {
        data.grabJoint = null;
    }

    public class CharacterRefs
    {
        public CharacterAfflictions afflictions = null!;

        public PhotonView view = null!;
    }

    public class CharacterData
    {
        public bool dead;

        public bool isScoutmaster;

        /// <summary>
        /// What holds a grabbed player; null when nothing is grabbed.
        /// </summary>
        public object? grabJoint;

        public float sinceAddedCold;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury = 0,
        Hunger = 1,
        Cold = 2,
    }

    public float[] currentStatuses = new float[3];

    public float hungerPerSecond;

    private float _noHungerUntil;

    public bool canGetHungry => Time.time >= _noHungerUntil;

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRpc, bool decreasedNaturally)
    {
        Change((int)statusType, -amount);
    }

    public void AddAffliction(Affliction_NoHunger affliction, bool fromRpc)
    {
        _noHungerUntil = Time.time + affliction.totalTime;
    }

    public void RPC_ApplyStatusesFromFloatArray(float[] deltas)
    {
        for (var i = 0; i < deltas.Length; i++)
        {
            Change(i, deltas[i]);
        }
    }

    private void Update()
    {
        if (canGetHungry)
        {
            Change((int)STATUSTYPE.Hunger, hungerPerSecond * Time.deltaTime);
        }
    }

    private void Change(int index, float delta)
    {
        currentStatuses[index] = System.Math.Max(0f, currentStatuses[index] + delta);
    }
}
