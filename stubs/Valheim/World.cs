// Stand-in for Valheim's world systems: zones and global keys, random events, localization, messages, the minimap and the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public static class Utils
{
    /// <summary>The object's name without the "(Clone)" Instantiate adds.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public static class VectorExtensions
{
    public static Vector3 DirTo(this Vector3 from, Vector3 to) => (to - from).normalized;
}

public sealed class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public enum GlobalKeys
{
    PlayerEvents,
    NoBossPortals
}

public struct SoftReference<T> where T : UnityEngine.Object
{
    public SoftReference(T asset)
    {
        Asset = asset;
    }

    public T Asset { get; }
}

/// <summary>Flat ground in rings of biomes around the world's centre, zone locations and global keys.</summary>
public sealed class ZoneSystem : MonoBehaviour
{
    public sealed class ZoneLocation
    {
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    public static ZoneSystem instance;

    public float m_groundHeight;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public HashSet<string> m_globalKeys = new HashSet<string>();

    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    private void Awake()
    {
        instance = this;
    }

    public ZoneLocation GetLocation(string name) => m_locations.Find(location => location.m_prefabName == name);

    /// <summary>
    /// Here p is ignored and every point gets the fixed m_groundHeight, unlike the game, which
    /// gives the terrain's height at that point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    /// <summary>Every 1000 m from the centre is the next biome.</summary>
    public Heightmap.Biome GetBiome(Vector3 p) =>
        Rings[Math.Min(Rings.Length - 1, (int)(Utils.DistanceXZ(p, Vector3.zero) / 1000f))];

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "";

    [NonSerialized]
    public float m_time;
    [NonSerialized]
    public Vector3 m_pos;

    public RandomEvent Clone()
    {
        var copy = (RandomEvent)MemberwiseClone();
        copy.m_time = 0f;
        return copy;
    }
}

/// <summary>On the server, tries a random event every interval; an event starts at a valid point of a player.</summary>
public sealed class RandEventSystem : MonoBehaviour
{
    public struct PlayerEventData
    {
        public Vector3 position;
        public HashSet<string> possibleEvents;
        public int baseValue;
    }

    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;

    [NonSerialized]
    public RandomEvent m_randomEvent;

    private float _eventTimer;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!ZNet.instance.IsServer())
        {
            return;
        }

        float dt = Time.fixedDeltaTime;
        if (m_randomEvent != null)
        {
            m_randomEvent.m_time += dt;
            if (m_randomEvent.m_time > m_randomEvent.m_duration)
            {
                m_randomEvent = null;
            }

            return;
        }

        _eventTimer += dt;
        if (_eventTimer >= m_eventIntervalMin * 60f)
        {
            _eventTimer = 0f;
            if (UnityEngine.Random.Range(0f, 100f) <= m_eventChance)
            {
                StartRandomEvent();
            }
        }
    }

    /// <summary>The host (when it plays) and the ready peers, with their event data.</summary>
    private List<PlayerEventData> GetPlayerEventData()
    {
        var players = new List<PlayerEventData>();
        var data = default(PlayerEventData);
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
            RetrievePlayerEventData(ZNet.instance.m_serverSyncedPlayerData, ZNet.instance.GetReferencePosition(), ref data))
        {
            players.Add(data);
        }

        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            data = default;
            if (peer.IsReady() && RetrievePlayerEventData(peer.m_serverSyncedPlayerData, peer.m_refPos, ref data))
            {
                players.Add(data);
            }
        }

        return players;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRandomEvent()
    {
        List<PlayerEventData> players = GetPlayerEventData();
        var possible = new List<(RandomEvent Event, List<Vector3> Points)>();
        foreach (RandomEvent ev in m_events)
        {
            if (ev.m_enabled && ev.m_random && HaveGlobalKeys(ev, players))
            {
                List<Vector3> points = GetValidEventPoints(ev, players);
                if (points.Count > 0)
                {
                    possible.Add((ev, points));
                }
            }
        }

        if (possible.Count == 0)
        {
            return;
        }

        var chosen = possible[UnityEngine.Random.Range(0, possible.Count)];
        SetRandomEvent(chosen.Event, chosen.Points[UnityEngine.Random.Range(0, chosen.Points.Count)]);
    }

    /// <summary>The players' positions where the event may happen: its biome, below 3000 m, and the player's own events when PlayerEvents is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Vector3> GetValidEventPoints(RandomEvent ev, List<PlayerEventData> characters)
    {
        var points = new List<Vector3>();
        bool playerEvents = ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents);
        foreach (PlayerEventData player in characters)
        {
            if (InValidBiome(ev, player.position) && player.position.y <= 3000f &&
                (!playerEvents || player.possibleEvents.Contains(ev.m_name)))
            {
                points.Add(player.position);
            }
        }

        return points;
    }

    /// <summary>Reads a player's synced "possibleEvents" (comma separated) and "baseValue"; false without them.</summary>
    public static bool RetrievePlayerEventData(Dictionary<string, string> playerData, Vector3 position, ref PlayerEventData eventData)
    {
        if (!playerData.TryGetValue("baseValue", out string baseValue) ||
            !playerData.TryGetValue("possibleEvents", out string events))
        {
            return false;
        }

        eventData.position = position;
        eventData.baseValue = int.Parse(baseValue, CultureInfo.InvariantCulture);
        eventData.possibleEvents = new HashSet<string>(events.Split(',', StringSplitOptions.RemoveEmptyEntries));
        return true;
    }

    public bool HaveGlobalKeys(RandomEvent ev, List<PlayerEventData> players)
    {
        foreach (string key in ev.m_requiredGlobalKeys)
        {
            if (!ZoneSystem.instance.GetGlobalKey(key))
            {
                return false;
            }
        }

        foreach (string key in ev.m_notRequiredGlobalKeys)
        {
            if (ZoneSystem.instance.GetGlobalKey(key))
            {
                return false;
            }
        }

        return true;
    }

    public bool InValidBiome(RandomEvent ev, Vector3 point) => (ZoneSystem.instance.GetBiome(point) & ev.m_biome) != 0;

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev?.Clone();
        if (m_randomEvent != null)
        {
            m_randomEvent.m_pos = pos;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize(ev.m_startMessage));
        }
    }
}

/// <summary>Words by token; $tokens in a text are replaced, unknown ones stay.</summary>
public sealed class Localization
{
    public static Localization instance;

    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    /// <summary>
    /// Here the result is always "English", while the game returns the language the player has
    /// selected.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string value) => _words[key] = value;

    public string Localize(string text)
    {
        return text == null ? null : Token.Replace(text, match =>
            _words.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length; i >= 1; i--)
        {
            result = result.Replace("$" + i.ToString(CultureInfo.InvariantCulture), words[i - 1]);
        }

        return result;
    }
}

/// <summary>Shows centre and top-left messages: printed, and kept for a reader.</summary>
public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public static readonly List<(MessageType Type, string Text)> Shown = new List<(MessageType, string)>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Here the message is printed to standard output and added to Shown, where the game draws it
    /// on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        Shown.Add((type, text));
        System.Console.WriteLine("[Message " + type + "] " + text);
    }
}

/// <summary>The small and the large map, each a RawImage showing part of one map texture.</summary>
public sealed class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Here the method only stores the mode, while the game's Minimap also shows or hides its small
    /// and large map to match.
    /// </summary>
    public void SetMapMode(MapMode mode) => m_mode = mode;

    /// <summary>0 to 1 across the whole map texture, the world's centre in the middle.</summary>
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float size = m_pixelSize * m_textureSize;
        mx = p.x / size + 0.5f;
        my = p.z / size + 0.5f;
    }
}

/// <summary>The game's console: typed lines run registered commands; output is printed and kept.</summary>
public class Terminal : MonoBehaviour
{
    public sealed class ConsoleCommand
    {
        public ConsoleCommand(string command, Action<string[], Terminal> action, Func<List<string>> optionsFetcher)
        {
            Action = action;
            OptionsFetcher = optionsFetcher;
            commands[command] = this;
        }

        public Action<string[], Terminal> Action { get; }
        public Func<List<string>> OptionsFetcher { get; }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public static readonly List<string> Output = new List<string>();

    public void AddString(string text)
    {
        Output.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>The first word names the command; the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }

        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command " + words[0]);
            return;
        }

        command.Action(words[1..], this);
    }
}

public sealed class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }
}
