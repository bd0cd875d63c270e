// Stand-in for the game's world: prefabs (ZNetScene), zones with their vegetation, locations and
// global keys (ZoneSystem), what creatures, plants, rocks and trees drop, the stations that turn one
// item into another, names (Localization), days (EnvMan), the network (ZNet, ZRoutedRpc: this game
// is the host and the only peer) and the Game object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public enum GlobalKeys { NoMap }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    // Where each location stands in this world.
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    internal HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name ?? "");
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString().ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public string m_name = "";
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_devDisabled;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_harvestable;
    public DropTable m_extraDrops = new DropTable();
}

public class MineRock : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class MineRock5 : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class Destructible : MonoBehaviour { public GameObject m_spawnWhenDestroyed; }

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_fuelPerProduct = 1;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from, m_to; }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from, m_to; }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 1; }
}

public class Localization
{
    public static Localization instance;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    internal readonly Dictionary<string, string> m_words = new Dictionary<string, string>(StringComparer.Ordinal);

    // Every $token the language knows becomes its words; one it doesn't know stays as it is.
    public string Localize(string text) =>
        Token.Replace(text ?? "", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal long m_worldUID;
    internal double m_netTime;

    /// <summary>
    /// Always true in this stub, whereas the game's ZNet answers true only on the instance that
    /// hosts the world.
    /// </summary>
    public bool IsServer() => true;
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    private void Update() => m_netTime += Time.deltaTime;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    internal int m_seed;

    public int GetSeed() => m_seed;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;

    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);

    // To the morning of the next day.
    public void SkipToMorning() => ZNet.instance.SetNetTime((GetDay() + 1) * (double)m_dayLengthSec + m_dayLengthSec * 0.25);
}

// Routed calls between the players of a world. Only this game is connected: a call to everybody, or
// to the host, reaches this game's own handlers.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    /// <summary>
    /// The handler receives the caller's objects as they are, cast to the parameter types, with no
    /// serialization; the game's router packs arguments into a ZPackage and unpacks them on the
    /// receiving side.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    // To the host, which is this game.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(m_id, methodName, parameters);

    /// <summary>
    /// A call to any peer other than this game, or to a method name nobody registered, is dropped
    /// silently in this stub; the game's router forwards calls over the network to other peers.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == Everybody || targetPeerID == m_id) && m_functions.TryGetValue(methodName, out Action<long, object[]> f))
            f(m_id, parameters);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool m_noMap;

    private void Awake() => instance = this;

    /// <summary>
    /// Start does nothing in this stub, whereas the game's Game.Start does the session's setup
    /// work.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    // The nearest location of that prefab in the world gets a pin on the map; none, no pin.
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        ZoneSystem.LocationInstance closest = ZoneSystem.instance.m_locationInstances
            .Where(l => l.m_location.m_enable && l.m_location.m_prefabName == name)
            .OrderBy(l => Vector3.Distance(l.m_position, point)).FirstOrDefault();
        if (closest != null) Minimap.instance.DiscoverLocation(closest.m_position, (Minimap.PinType)pinType, pinName, showMap);
    }
}
