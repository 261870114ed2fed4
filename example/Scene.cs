using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CampfireHaven.Example;

/// <summary>
/// The host's part: builds the stand-in map that a scene file describes, loads the plug-in as the
/// loader does, and plays frames over the scene.
/// </summary>
public sealed class Scene
{
    /// <summary>
    /// Play divides seconds by this and rounds, so 2 seconds give 20 frames and 35 give 350.
    /// </summary>
    private const float FrameSeconds = 0.1f;

    /// <summary>
    /// Scheduled teleports from move lines; each is removed once it has been applied.
    /// </summary>
    private readonly List<(float At, Character Who, Vector3 To)> _moves = new();

    /// <summary>
    /// Remote players start at actor 3 because the local player is 1 and a client scene's master is
    /// 2.
    /// </summary>
    private int _nextActor = 3;

    /// <summary>
    /// Carries over between Play calls, so move times count from the first frame ever played.
    /// </summary>
    private float _elapsed;

    public List<Character> Characters { get; } = new();

    public float Seconds { get; private set; }

    public Character this[string name] => Characters.First(c => c.name == name);

    public static void LoadPlugin()
    {
        new GameObject("BepInEx_Manager").AddComponent<CampfireHavenPlugin>();
    }

    public static Scene Read(IEnumerable<string> lines)
    {
        var scene = new Scene();
        // Statics are reset first, so a scene without a network line is offline, with local player
        // 1 and no master.
        PhotonNetwork.InRoom = false;
        PhotonNetwork.LocalPlayer = new Player(1);
        PhotonNetwork.MasterClient = null;
        new GameObject("Map").AddComponent<MapHandler>();

        // Each line keeps its 1-based number for errors. Text after # is dropped, the rest is
        // split on whitespace, and lines with no words are skipped. OrderBy is stable, so all
        // other lines keep their file order, and a move must come after the line that adds its
        // character.
        var items = lines
            .Select((text, index) => (Number: index + 1, Text: text, Words: text.Split('#')[0]
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .Where(item => item.Words.Length > 0)
            // The room is set up first, so that views get their owners whatever the line order.
            .OrderBy(item => item.Words[0] switch { "network" => 0, "hostmod" => 1, _ => 2 });
        foreach (var item in items)
        {
            try
            {
                scene.Apply(item.Words);
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException ||
                                       ex is InvalidOperationException)
            {
                // Covers a bad number, too few words and an unknown character name.
                throw new FormatException($"line {item.Number}: cannot read \"{item.Text.Trim()}\"");
            }
        }
        return scene;
    }

    public void Play(float seconds)
    {
        var frames = (int)Math.Round(seconds / FrameSeconds);
        for (var i = 0; i < frames; i++)
        {
            // A move counts as due up to half a frame early, which absorbs float drift in
            // _elapsed. Due moves run in time order, so a later move of the same character wins,
            // and the copy lets them be removed inside the loop. A move at 1 is applied before the
            // eleventh frame.
            foreach (var move in _moves.Where(m => m.At <= _elapsed + FrameSeconds / 2).OrderBy(m => m.At).ToList())
            {
                move.Who.transform.position = move.To;
                _moves.Remove(move);
            }
            Engine.Step(FrameSeconds);
            _elapsed += FrameSeconds;
        }
    }

    public IEnumerable<string> Report()
    {
        foreach (var character in Characters)
        {
            var afflictions = character.refs.afflictions;
            // nohunger is yes while hunger is blocked, the reverse of canGetHungry. present uses
            // the engine's equality, so a destroyed character shows no.
            yield return string.Format(CultureInfo.InvariantCulture,
                "{0} hunger={1:F3} cold={2:F3} nohunger={3} present={4}",
                character.name,
                afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger),
                afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold),
                afflictions.canGetHungry ? "no" : "yes",
                character != null ? "yes" : "no");
        }
    }

    private void Apply(string[] words)
    {
        switch (words[0])
        {
            case "network" when words.Length == 2:
                PhotonNetwork.InRoom = words[1] != "offline";
                // client names a second player, actor 2, as master, so this machine is not the
                // master; host makes the local player the master.
                PhotonNetwork.MasterClient = words[1] switch
                {
                    "offline" => null,
                    "host" => PhotonNetwork.LocalPlayer,
                    "client" => new Player(2),
                    _ => throw new FormatException(),
                };
                break;
            case "hostmod" when words.Length == 2 && (words[1] == "yes" || words[1] == "no"):
                // As ModPresence would announce it on the master's side.
                var master = PhotonNetwork.MasterClient;
                // Only a client scene gets the entry, because offline has no master and under host
                // the master is the local player itself.
                if (words[1] == "yes" && master != null && master != PhotonNetwork.LocalPlayer)
                {
                    master.CustomProperties[CampfireHavenPlugin.Guid] = CampfireHavenPlugin.Version;
                }
                break;
            case "campfire" when words.Length >= 6:
                AddCampfire(words);
                break;
            // Words: name, x, y, z, hunger, cold, hunger per second, and an optional local.
            case "player" when words.Length == 8 || words.Length == 9 && words[8] == "local":
                var local = words.Length == 9;
                var player = AddCharacter(words, local ? PhotonNetwork.LocalPlayer : new Player(_nextActor++));
                player.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Hunger] = Number(words[5]);
                player.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Cold] = Number(words[6]);
                player.refs.afflictions.hungerPerSecond = Number(words[7]);
                if (local)
                {
                    Character.localCharacter = player;
                }
                break;
            case "scoutmaster" when words.Length == 5 || words.Length == 6 && words[5] == "grabbing":
                // Offline leaves no master, so the scoutmaster then belongs to the local player.
                var scoutmaster = AddCharacter(words, PhotonNetwork.MasterClient ?? PhotonNetwork.LocalPlayer);
                scoutmaster.isBot = true;
                scoutmaster.data.isScoutmaster = true;
                // Stands for the joint that holds a grabbed player.
                scoutmaster.data.grabJoint = words.Length == 6 ? new object() : null;
                break;
            case "move" when words.Length == 6:
                _moves.Add((Number(words[1]), this[words[2]], Point(words, 3)));
                break;
            case "run" when words.Length == 2:
                Seconds += Number(words[1]);
                break;
            default:
                throw new FormatException();
        }
    }

    private static void AddCampfire(string[] words)
    {
        var at = Point(words, 2);
        var fire = new GameObject(words[1]);
        fire.transform.position = at;
        var campfire = fire.AddComponent<Campfire>();
        campfire.moraleBoostRadius = Number(words[5]);
        var next = 6;
        // Example: campfire A 0 0 0 12 lit warmth -0.2 3 1 has 11 words; lit moves next to 7, and
        // warmth then needs exactly 11 words.
        campfire.Lit = words.Length > next && words[next] == "lit";
        if (campfire.Lit)
        {
            next++;
        }
        // The lit-only part is switched off while the campfire is unlit.
        campfire.enableWhenLit = Child(fire, " lit", at);
        campfire.enableWhenLit.SetActive(campfire.Lit);
        if (words.Length > next && words[next] == "warmth" && words.Length == next + 4)
        {
            // Placed under the lit part, the emitter is inactive in the hierarchy whenever the
            // campfire is unlit.
            var emitter = Child(campfire.enableWhenLit, " warmth", at).AddComponent<StatusEmitter>();
            emitter.statusType = CharacterAfflictions.STATUSTYPE.Cold;
            emitter.amount = Number(words[next + 1]);
            emitter.radius = Number(words[next + 2]);
            emitter.outerFade = Number(words[next + 3]);
        }
        else if (words.Length != next)
        {
            throw new FormatException();
        }
    }

    private static GameObject Child(GameObject parent, string suffix, Vector3 at)
    {
        var child = new GameObject(parent.name + suffix);
        child.transform.parent = parent.transform;
        child.transform.position = at;
        return child;
    }

    private Character AddCharacter(string[] words, Player? owner)
    {
        var body = new GameObject(words[1]);
        body.transform.position = Point(words, 2);
        var view = body.AddComponent<PhotonView>();
        view.Owner = owner;
        var character = body.AddComponent<Character>();
        character.refs.view = view;
        character.refs.afflictions = body.AddComponent<CharacterAfflictions>();
        Characters.Add(character);
        return character;
    }

    private static Vector3 Point(string[] words, int first) =>
        new(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));

    /// <summary>
    /// Invariant culture, so 0.3 parses alike under any system locale.
    /// </summary>
    private static float Number(string word) =>
        float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
}
