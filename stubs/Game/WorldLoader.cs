// The world loader, in the game's place: reads the world's data file (world.txt) into prefabs, the
// item database and the zones, starts a game in that world (the scene, the traders placed in it),
// spawns the local player, and logs out again keeping what the world and the character keep.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class WorldLoader
{
    private static GameObject s_prefabs;
    private static GameObject s_data;
    private static readonly List<KeyValuePair<string, Vector3>> s_traderSpots = new List<KeyValuePair<string, Vector3>>();
    private static readonly List<ZoneSystem.ZoneVegetation> s_vegetation = new List<ZoneSystem.ZoneVegetation>();
    private static readonly List<ZoneSystem.ZoneLocation> s_locations = new List<ZoneSystem.ZoneLocation>();
    private static readonly List<ZoneSystem.LocationInstance> s_placed = new List<ZoneSystem.LocationInstance>();
    private static int s_seed;
    private static long s_uid;

    // What the world keeps between games: its keys and its time.
    public static readonly HashSet<string> GlobalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public static double NetTime;

    // What the character keeps between games.
    private static Dictionary<string, string> s_customData = new Dictionary<string, string>();
    private static Inventory s_inventory = new Inventory(8, 4);
    private static HashSet<string> s_known = new HashSet<string>(), s_recipes = new HashSet<string>();
    private static string s_power = "";
    private static float s_powerCooldown;
    private static List<Minimap.PinData> s_pins = new List<Minimap.PinData>();

    public static string DataPath => Path.Combine(AppContext.BaseDirectory, "world.txt");

    // Reads the data file into prefabs once; a fresh world keeps no keys, time or character.
    public static void Load(string path = null)
    {
        GlobalKeys.Clear();
        s_customData = new Dictionary<string, string>();
        s_inventory = new Inventory(8, 4);
        s_known = new HashSet<string>();
        s_recipes = new HashSet<string>();
        s_power = "";
        s_powerCooldown = 0f;
        s_pins = new List<Minimap.PinData>();
        // A new world starts on the morning of day 1.
        NetTime = 1800 * 1.25;
        if (s_data != null) return;
        s_prefabs = new GameObject("_prefabs");
        s_prefabs.SetActive(false);
        s_data = new GameObject("_data");
        ObjectDB db = s_data.AddComponent<ObjectDB>();
        ObjectDB.instance = db;
        ZNetScene scene = s_data.AddComponent<ZNetScene>();
        ZNetScene.instance = scene;
        Localization.instance = new Localization();
        var spawns = Prefab("_ZoneCtrl").AddComponent<SpawnSystem>();
        SpawnSystemList spawnList = Prefab("_SpawnList").AddComponent<SpawnSystemList>();
        spawns.m_spawnLists.Add(spawnList);
        scene.m_prefabs.Add(spawns.gameObject);
        var later = new List<Action>();
        foreach (string raw in File.ReadAllLines(path ?? DataPath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var named = words.Where(w => w.Contains("=")).ToDictionary(w => w.Substring(0, w.IndexOf('=')), w => w.Substring(w.IndexOf('=') + 1));
            string name = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "world":
                    s_seed = int.Parse(named["seed"]);
                    s_uid = long.Parse(named["uid"]);
                    break;
                case "text":
                    Localization.instance.m_words[name] = string.Join(" ", words.Skip(2));
                    break;
                case "item":
                    Item(name, words, named, db, scene);
                    break;
                case "recipe":
                    later.Add(() => Recipe(name, words, db));
                    break;
                case "smelter":
                case "kiln":
                case "cooking":
                case "fermenter":
                    later.Add(() => Station(words[0], name, words, named, scene));
                    break;
                case "creature":
                    later.Add(() => Creature(name, named, scene, spawnList));
                    break;
                case "pickable":
                case "rock":
                case "tree":
                case "log":
                    later.Add(() => Source(words[0], name, named, scene));
                    break;
                case "piece":
                    later.Add(() => Piece(name, named));
                    break;
                case "trader":
                    later.Add(() => Trader(name, named, scene));
                    break;
                case "othermod":
                    later.Add(() => scene.GetPrefab(name).GetComponent<Trader>().m_otherModItems.AddRange(Goods(named["goods"])));
                    break;
                case "location":
                    var location = new ZoneSystem.ZoneLocation { m_prefabName = name, m_name = named.TryGetValue("name", out string n) ? n : name };
                    s_locations.Add(location);
                    if (named.TryGetValue("at", out string at))
                        s_placed.Add(new ZoneSystem.LocationInstance { m_location = location, m_position = Spot(at) });
                    break;
                default:
                    throw new InvalidDataException("world.txt: unknown line: " + line);
            }
        }
        foreach (Action a in later) a();
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform);
        return go;
    }

    private static ItemDrop ItemPrefab(string name) =>
        ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? throw new InvalidDataException("world.txt: no item " + name);

    private static Vector3 Spot(string text)
    {
        float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(v[0], 0f, v[1]);
    }

    private static string Words(string text) => text.Replace('_', ' ');

    private static float Number(Dictionary<string, string> named, string key, float otherwise) =>
        named.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : otherwise;

    // item Prefab Type maxStack name=Words [value= food= stamina= skill= durability= desc= quest noicon]
    private static void Item(string name, string[] words, Dictionary<string, string> named, ObjectDB db, ZNetScene scene)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        string token = "item_" + name.ToLowerInvariant();
        shared.m_name = "$" + token;
        Localization.instance.m_words[token] = Words(named["name"]);
        if (named.TryGetValue("desc", out string desc))
        {
            shared.m_description = "$" + token + "_description";
            Localization.instance.m_words[token + "_description"] = Words(desc);
        }
        shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), words[2]);
        shared.m_maxStackSize = int.Parse(words[3]);
        if (!words.Contains("noicon")) shared.m_icons = new[] { new Sprite { name = name } };
        shared.m_value = (int)Number(named, "value", 0);
        shared.m_food = Number(named, "food", 0);
        shared.m_foodStamina = Number(named, "stamina", 0);
        shared.m_questItem = words.Contains("quest");
        if (named.TryGetValue("skill", out string skill)) shared.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), skill);
        if (named.ContainsKey("durability"))
        {
            shared.m_useDurability = true;
            shared.m_maxDurability = Number(named, "durability", 100);
        }
        drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
        drop.m_itemData.m_dropPrefab = go;
        db.m_items.Add(go);
        scene.m_prefabs.Add(go);
    }

    // recipe Output amount Input:n ... [oneof]
    private static void Recipe(string name, string[] words, ObjectDB db)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + name;
        recipe.m_item = ItemPrefab(name);
        recipe.m_amount = int.Parse(words[2]);
        recipe.m_requireOnlyOneIngredient = words.Contains("oneof");
        recipe.m_resources = words.Skip(3).Where(w => w.Contains(":")).Select(w => new Piece.Requirement
        {
            m_resItem = ItemPrefab(w.Split(':')[0]), m_amount = int.Parse(w.Split(':')[1])
        }).ToArray();
        db.m_recipes.Add(recipe);
    }

    // smelter|kiln|cooking|fermenter Prefab [fuel=Item] From>To[*n] ...
    private static void Station(string kind, string name, string[] words, Dictionary<string, string> named, ZNetScene scene)
    {
        GameObject go = Prefab(name);
        var pairs = words.Skip(2).Where(w => w.Contains(">")).Select(w =>
        {
            string[] parts = w.Split('>', '*');
            return new { From = ItemPrefab(parts[0]), To = ItemPrefab(parts[1]), Count = parts.Length > 2 ? int.Parse(parts[2]) : 1 };
        }).ToList();
        if (kind == "cooking")
            go.AddComponent<CookingStation>().m_conversion.AddRange(pairs.Select(p => new CookingStation.ItemConversion { m_from = p.From, m_to = p.To }));
        else if (kind == "fermenter")
            go.AddComponent<Fermenter>().m_conversion.AddRange(pairs.Select(p => new Fermenter.ItemConversion { m_from = p.From, m_to = p.To, m_producedItems = p.Count }));
        else
        {
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = named.TryGetValue("fuel", out string fuel) ? ItemPrefab(fuel) : null;
            smelter.m_conversion.AddRange(pairs.Select(p => new Smelter.ItemConversion { m_from = p.From, m_to = p.To }));
        }
        scene.m_prefabs.Add(go);
    }

    // Item:min-max:weight-or-chance, separated by commas.
    private static IEnumerable<(ItemDrop item, int min, int max, float weight)> Drops(string text) =>
        text.Split(',').Select(d =>
        {
            string[] p = d.Split(':');
            string[] range = p[1].Split('-');
            return (ItemPrefab(p[0]), int.Parse(range[0]), int.Parse(range[range.Length - 1]), float.Parse(p[2], CultureInfo.InvariantCulture));
        });

    private static DropTable Table(string text)
    {
        var table = new DropTable();
        foreach (var d in Drops(text))
            table.m_drops.Add(new DropTable.DropData { m_item = d.item.gameObject, m_stackMin = d.min, m_stackMax = d.max, m_weight = d.weight });
        return table;
    }

    private static Heightmap.Biome Biome(Dictionary<string, string> named) =>
        named["biome"].Split('+').Aggregate(Heightmap.Biome.None, (b, n) => b | (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), n));

    // creature Prefab biome= name=Words drops=Item:min-max:chance,... [boss=key] [key=required] [event]
    private static void Creature(string name, Dictionary<string, string> named, ZNetScene scene, SpawnSystemList spawns)
    {
        GameObject go = Prefab(name);
        Character character = go.AddComponent<Character>();
        string token = "enemy_" + name.ToLowerInvariant();
        character.m_name = "$" + token;
        Localization.instance.m_words[token] = Words(named["name"]);
        character.m_boss = named.TryGetValue("boss", out string key);
        character.m_defeatSetGlobalKey = key ?? "";
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        foreach (var d in Drops(named["drops"]))
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = d.item.gameObject, m_amountMin = d.min, m_amountMax = d.max, m_chance = d.weight });
        scene.m_prefabs.Add(go);
        if (!character.m_boss)
            spawns.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_prefab = go, m_biome = Biome(named),
                m_requiredGlobalKey = named.TryGetValue("key", out string required) ? required : "",
                m_requiredPersistentEvent = named.ContainsKey("event") ? named["event"] : ""
            });
    }

    // pickable Prefab biome= item= amount= respawn= [harvestable] | rock|tree|log Prefab [biome=] drops=... [log=Prefab]
    private static void Source(string kind, string name, Dictionary<string, string> named, ZNetScene scene)
    {
        GameObject go = Prefab(name);
        if (kind == "pickable")
        {
            Pickable pick = go.AddComponent<Pickable>();
            pick.m_itemPrefab = ItemPrefab(named["item"]).gameObject;
            pick.m_amount = (int)Number(named, "amount", 1);
            pick.m_respawnTimeMinutes = Number(named, "respawn", 0);
            pick.m_harvestable = named.ContainsKey("harvestable");
        }
        else if (kind == "rock") go.AddComponent<MineRock5>().m_dropItems = Table(named["drops"]);
        else if (kind == "tree")
        {
            TreeBase tree = go.AddComponent<TreeBase>();
            tree.m_dropWhenDestroyed = Table(named["drops"]);
            tree.m_logPrefab = named.TryGetValue("log", out string log) ? scene.GetPrefab(log) : null;
        }
        else go.AddComponent<TreeLog>().m_dropWhenDestroyed = Table(named["drops"]);
        scene.m_prefabs.Add(go);
        if (named.ContainsKey("biome")) s_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = go, m_biome = Biome(named) });
    }

    // piece Prefab table=Tool name=Words needs=Item:n,... [plant]
    private static void Piece(string name, Dictionary<string, string> named)
    {
        GameObject go = Prefab(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Words(named["name"]);
        piece.m_resources = named["needs"].Split(',').Select(n => new Piece.Requirement
        {
            m_resItem = ItemPrefab(n.Split(':')[0]), m_amount = int.Parse(n.Split(':')[1])
        }).ToArray();
        if (named.ContainsKey("plant")) go.AddComponent<Plant>();
        ItemDrop.ItemData.SharedData tool = ItemPrefab(named["table"]).m_itemData.m_shared;
        if (tool.m_buildPieces == null) tool.m_buildPieces = Prefab("_" + named["table"] + "PieceTable").AddComponent<PieceTable>();
        tool.m_buildPieces.m_pieces.Add(go);
    }

    // Item:stack:price[:key], separated by commas.
    private static IEnumerable<Trader.TradeItem> Goods(string text) =>
        text.Split(',').Select(g => g.Split(':')).Select(p => new Trader.TradeItem
        {
            m_prefab = ItemPrefab(p[0]), m_stack = int.Parse(p[1]), m_price = int.Parse(p[2]),
            m_requiredGlobalKey = p.Length > 3 ? p[3] : ""
        });

    // trader Prefab name=Words at=x,z goods=...
    private static void Trader(string name, Dictionary<string, string> named, ZNetScene scene)
    {
        GameObject go = Prefab(name);
        Trader trader = go.AddComponent<Trader>();
        string token = "npc_" + name.ToLowerInvariant();
        trader.m_name = "$" + token;
        Localization.instance.m_words[token] = Words(named["name"]);
        trader.m_items.AddRange(Goods(named["goods"]));
        scene.m_prefabs.Add(go);
        s_traderSpots.Add(new KeyValuePair<string, Vector3>(name, Spot(named["at"])));
    }

    // A game in the world: the scene, the traders placed as copies of their prefabs, the host's net.
    public static void StartGame()
    {
        var world = new GameObject("_world");
        world.AddComponent<ZNet>();
        ZNet.instance = world.GetComponent<ZNet>();
        ZNet.instance.m_worldUID = s_uid;
        ZNet.instance.m_netTime = NetTime;
        WorldGenerator.instance = new WorldGenerator { m_seed = s_seed };
        ZoneSystem zones = world.AddComponent<ZoneSystem>();
        ZoneSystem.instance = zones;
        zones.m_vegetation = s_vegetation;
        zones.m_locations = s_locations;
        zones.m_locationInstances = s_placed;
        zones.m_globalKeys = GlobalKeys;
        EnvMan.instance = world.AddComponent<EnvMan>();
        world.AddComponent<MessageHud>();
        var dialog = new GameObject("TextInput");
        dialog.transform.SetParent(world.transform);
        dialog.SetActive(false);
        TextInput.instance = dialog.AddComponent<TextInput>();
        UnityEngine.EventSystems.EventSystem.current = world.AddComponent<UnityEngine.EventSystems.EventSystem>();
        Minimap map = world.AddComponent<Minimap>();
        foreach (Minimap.PinData pin in s_pins) map.AddPin(pin.m_pos, pin.m_type, pin.m_name);
        ZRoutedRpc.instance = new ZRoutedRpc(s_uid ^ 0x5eed);
        world.AddComponent<Game>();
        Screen.Build(ItemPrefab("Coins"));
        foreach (KeyValuePair<string, Vector3> spot in s_traderSpots)
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(spot.Key)).transform.position = spot.Value;
        Frames.Run();
    }

    // The local player, as the character was when last seen; OnSpawned runs.
    public static Player SpawnPlayer()
    {
        var go = new GameObject("Player(Clone)");
        Player player = go.AddComponent<Player>();
        player.m_playerID = 1000 + s_uid % 1000;
        player.m_customData = s_customData;
        player.m_inventory = s_inventory;
        player.m_knownMaterial = s_known;
        player.m_knownRecipes = s_recipes;
        player.m_guardianPower = s_power;
        player.m_guardianPowerCooldown = s_powerCooldown;
        Player.m_localPlayer = player;
        player.OnSpawned();
        Frames.Run();
        return player;
    }

    // Out of the game: the world keeps its keys and time, the character its data, bag and pins;
    // everything in the scene goes.
    public static void Logout()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            s_power = player.m_guardianPower;
            s_powerCooldown = player.m_guardianPowerCooldown;
        }
        if (ZNet.instance != null) NetTime = ZNet.instance.GetTimeSeconds();
        if (Minimap.instance != null) s_pins = Minimap.instance.GetPins().ToList();
        foreach (GameObject root in UnityEngine.Object.s_live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
            if (root != s_prefabs && root != s_data && root != BepInEx.Bootstrap.Chainloader.ManagerObject) UnityEngine.Object.Destroy(root);
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
        Player.m_localPlayer = null;
    }

    // Dead: the old body goes and the character spawns again.
    public static Player Respawn()
    {
        UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        return SpawnPlayer();
    }
}
