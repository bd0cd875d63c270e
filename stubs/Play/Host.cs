// The player's commands and the screen as the game would show it: the trader window read off the
// GUI tree (buttons, search box, list rows, texts), messages, the bag, the map and the effects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Play
{
    public static class Host
    {
        public static BaseUnityPlugin Plugin { get; private set; }
        private static int s_seen;
        private static readonly StringBuilder s_out = new StringBuilder();

        public const string Help = @"Commands:
  talk <Haldor|Hildir|BogWitch>   walk up to a trader and open the window   leave   walk away
  window                          print the trader window
  click <label>                   click a shown button by its label (a tab by its name)
  select <n|name>                 select a row of the list
  type <text>                     click into the search box and type       key <Esc|Enter|E|M|Backspace>
  wait <seconds>                  let game time pass                        day   move to the next morning
  bag   give <item> [n]   coins <n>   equip|unequip <item>   wear <item> <durability>   learn <item>   ground
  boss <global key>               set a world key (a boss down)
  map   map click <x> <z>   map dblclick <x> <z>   pins   explored <x> <z>
  effects   skills   power [<name> <cooldown s>]   die   spawn   logout   login
  set <Section>.<Key> = <value>   change a setting as the settings window does
  sync <Section>.<Key>=<value>; ...   the host's settings arriving (Jotunn's synchronization)
  quit";

        // BepInEx first, as at the game's launch; then the world and the player.
        public static void Start(string gameFolder)
        {
            Chainloader.Initialize(gameFolder);
            Begin(Path.Combine(AppContext.BaseDirectory, "WellStocked.dll"));
        }

        // A fresh world, the plug-in loaded from its assembly, and the player in the world.
        public static void Begin(string pluginPath)
        {
            WorldLoader.Load();
            Plugin = Chainloader.Load(pluginPath);
            Login();
        }

        public static void Login()
        {
            WorldLoader.StartGame();
            WorldLoader.SpawnPlayer();
            s_seen = MessageHud.instance.m_shown.Count;
        }

        public static void Stop()
        {
            WorldLoader.Logout();
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin);
        }

        private static Player Me => Player.m_localPlayer;

        private static void Say(string text) => s_out.AppendLine(text);

        // Runs one command and returns what the screen shows after it, new messages included.
        public static string Run(string line)
        {
            s_out.Clear();
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = w.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
            try { Do(w[0].ToLowerInvariant(), w, rest); }
            catch (Exception e) { Say("! " + e.Message); }
            if (MessageHud.instance != null)
            {
                List<string> shown = MessageHud.instance.m_shown;
                for (; s_seen < shown.Count; s_seen++) Say("  message: " + shown[s_seen]);
            }
            return s_out.ToString();
        }

        private static void Do(string verb, string[] w, string rest)
        {
            switch (verb)
            {
                case "help": Say(Help); break;
                case "talk":
                    Trader trader = Resources.FindObjectsOfTypeAll<Trader>().First(t => t.gameObject.activeInHierarchy && Utils.GetPrefabName(t.gameObject).Equals(rest, StringComparison.OrdinalIgnoreCase));
                    // The player is set down at once 2 units along x from the trader, rather than
                    // walking there as in the game, and Interact is then called from that spot
                    // directly.
                    Me.transform.position = trader.transform.position + new Vector3(2f, 0f, 0f);
                    trader.Interact(Me);
                    Frames.Run();
                    Say(Window());
                    break;
                case "leave":
                    // Walking away is a single jump of 40 units along z, not steps over time;
                    // whether the window is still open is then read from StoreGui.IsVisible after
                    // the frames run.
                    Me.transform.position += new Vector3(0f, 0f, 40f);
                    Frames.Run();
                    Say(StoreGui.IsVisible() ? "The window is still open." : "You walk away; the window is closed.");
                    break;
                case "window": Say(Window()); break;
                case "click": Say(Click(rest) ? "Clicked " + rest + "." : "No button '" + rest + "' can be clicked."); Frames.Run(); break;
                case "select": Select(rest); Frames.Run(); Say(Window()); break;
                case "type":
                    TMP_InputField field = Find<TMP_InputField>().FirstOrDefault();
                    if (field == null) { Say("There is no search box."); break; }
                    // The search box is focused by a direct call rather than by a click, and each
                    // character is pressed on its own with frames run after it, so the text
                    // arrives one key at a time.
                    field.ActivateInputField();
                    foreach (char c in rest)
                    {
                        Input.Press(KeyCode.None, c);
                        Frames.Run();
                    }
                    Say("Typed '" + rest + "'; the game's keys held: " + TextInput.IsVisible());
                    break;
                case "key":
                    Input.Press(Key(rest));
                    Frames.Run();
                    Say("Pressed " + rest + "; the window is " + (StoreGui.IsVisible() ? "open" : "closed") + ".");
                    break;
                case "wait": Frames.Seconds(float.Parse(rest, CultureInfo.InvariantCulture)); Say("Time passes."); break;
                case "day": EnvMan.instance.SkipToMorning(); Frames.Run(); Say("Day " + EnvMan.instance.GetDay() + ", morning."); break;
                case "bag": Say(Bag()); break;
                case "give":
                    int n = w.Length > 2 ? int.Parse(w[2]) : 1;
                    Say(Me.GetInventory().AddItem(w[1], n, 1, 0, 0L, "") != null ? "Given " + n + " " + w[1] + "." : "No room, or no such item.");
                    Frames.Run();
                    break;
                case "coins": Me.GetInventory().AddItem("Coins", int.Parse(rest), 1, 0, 0L, ""); Frames.Run(); Say("Coins: " + Coins()); break;
                case "equip": Me.EquipItem(Held(rest)); Say("Equipped " + rest + "."); break;
                case "unequip": Me.UnequipItem(Held(rest)); Say("Unequipped " + rest + "."); break;
                case "wear": Held(w[1]).m_durability = float.Parse(w[2], CultureInfo.InvariantCulture); Say(w[1] + " worn down to " + w[2] + "."); break;
                case "learn": Me.AddKnownItem(ObjectDB.instance.GetItemPrefab(rest).GetComponent<ItemDrop>().m_itemData); Say("You know " + rest + " now."); break;
                case "ground":
                    foreach (ItemDrop d in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy))
                        Say(Words(d.m_itemData.m_shared.m_name) + " x" + d.m_itemData.m_stack + " lies on the ground at " + d.transform.position);
                    break;
                case "boss": ZoneSystem.instance.SetGlobalKey(rest); Say("World key set: " + rest); break;
                case "map":
                    if (w.Length >= 4) MapClick(w[1] == "dblclick", float.Parse(w[2], CultureInfo.InvariantCulture), float.Parse(w[3], CultureInfo.InvariantCulture));
                    else { Minimap.instance.SetMapMode(Minimap.MapMode.Large); Frames.Run(); }
                    Say("The map is " + (Minimap.instance.m_mode == Minimap.MapMode.Large ? "open" : "closed") + ".");
                    break;
                case "pins":
                    foreach (Minimap.PinData pin in Minimap.instance.GetPins()) Say("pin " + pin.m_type + " '" + Words(pin.m_name) + "' at " + pin.m_pos);
                    break;
                case "explored":
                    var spot = new Vector3(float.Parse(w[1], CultureInfo.InvariantCulture), 0f, float.Parse(w[2], CultureInfo.InvariantCulture));
                    Say(spot + (Minimap.instance.IsExplored(spot) ? " is explored." : " is not explored."));
                    break;
                case "effects":
                    foreach (StatusEffect se in Me.GetSEMan().GetStatusEffects()) Say(se.m_name + ": " + Math.Round(se.GetRemaningTime()) + " s left");
                    break;
                case "skills":
                    float gain = Me.GetSEMan().GetStatusEffects().OfType<SE_Stats>().Where(s => s.m_raiseSkill != Skills.SkillType.None).Sum(s => s.m_raiseSkillModifier);
                    Say("Skills grow " + Math.Round(100 * (1 + gain)) + "% as fast as usual.");
                    break;
                case "power":
                    if (w.Length > 2) { Me.m_guardianPower = w[1]; Me.m_guardianPowerCooldown = float.Parse(w[2], CultureInfo.InvariantCulture); }
                    Say("Forsaken power: " + (Me.GetGuardianPowerName() == "" ? "none" : Me.GetGuardianPowerName() + ", ready in " + Math.Round(Me.m_guardianPowerCooldown) + " s"));
                    break;
                case "die": Me.OnDeath(); Frames.Run(); Say("You died."); break;
                case "spawn": WorldLoader.Respawn(); Say("You spawn again."); break;
                case "logout": WorldLoader.Logout(); Say("Logged out."); break;
                case "login": Login(); Say("Logged in again, day " + EnvMan.instance.GetDay() + "."); break;
                case "set":
                    string[] kv = rest.Split(new[] { '=' }, 2);
                    Entry(kv[0]).SetSerializedValue(kv[1].Trim());
                    Frames.Run();
                    Say(kv[0].Trim() + " = " + Entry(kv[0]).GetSerializedValue());
                    break;
                case "sync":
                    var values = new Dictionary<ConfigDefinition, string>();
                    foreach (string pair in rest.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] p = pair.Split(new[] { '=' }, 2);
                        values[Entry(p[0]).Definition] = p.Length > 1 ? p[1].Trim() : "";
                    }
                    SynchronizationManager.Receive(Plugin.Config, Plugin.Info.GUID, values);
                    Frames.Run();
                    Say("The host's settings arrived.");
                    break;
                default: Say("Unknown command; type 'help'."); break;
            }
        }

        private static ConfigEntryBase Entry(string name)
        {
            string[] parts = name.Trim().Split(new[] { '.' }, 2);
            return Plugin.Config[parts[0].Trim(), parts[1].Trim()] ?? throw new ArgumentException("No setting " + name.Trim());
        }

        private static KeyCode Key(string name) =>
            name.Equals("Esc", StringComparison.OrdinalIgnoreCase) ? KeyCode.Escape
            : name.Equals("Enter", StringComparison.OrdinalIgnoreCase) ? KeyCode.Return
            : (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        private static ItemDrop.ItemData Held(string prefab) =>
            Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name.Equals(prefab, StringComparison.OrdinalIgnoreCase));

        private static int Coins() => Me.GetInventory().CountItems("$item_coins");

        private static void MapClick(bool twice, float x, float z)
        {
            Minimap map = Minimap.instance;
            // The mouse is not moved: the pointer position is set straight to the screen point of
            // the given world spot, and the map's click handlers are called directly.
            ZInput.pointerPosition = map.WorldToScreenPoint(new Vector3(x, 0f, z));
            map.OnMapLeftClick();
            Frames.Run();
            if (twice) map.OnMapDblClick();
            Frames.Seconds(0.5f);
        }

        private static string Words(string text) => Regex.Replace(Localization.instance.Localize(text ?? ""), "<[^>]+>", "");

        private static string Bag() =>
            "Bag: " + string.Join(", ", Me.GetInventory().GetAllItems().Select(i => Words(i.m_shared.m_name) + " x" + i.m_stack
                + (i.m_equipped ? " (equipped)" : "") + (i.m_shared.m_useDurability ? " (" + Math.Round(i.m_durability) + "/" + i.GetMaxDurability() + ")" : "")));

        // The shown parts of the store window and of what hangs beside it, in the tree's order.
        private static IEnumerable<T> Find<T>() where T : Component =>
            StoreGui.instance == null ? Enumerable.Empty<T>()
            : StoreGui.instance.transform.parent.GetComponentsInChildren<T>(false).Where(c => c.GetComponentInParent<Hud>() == null);

        private static string Label(Button b)
        {
            TMP_Text text = b.GetComponentInChildren<TMP_Text>(false);
            UITooltip tip = b.GetComponent<UITooltip>();
            return text != null ? Words(text.text) : tip != null && tip.m_text != "" ? Words(tip.m_text) : b.name;
        }

        private static bool IsRow(Component c) => c.transform.parent == StoreGui.instance.m_listRoot.transform;

        // "Buy #2" is the second shown button labelled Buy; a tab is found by its name without its count.
        public static bool Click(string label)
        {
            int nth = 1;
            Match m = Regex.Match(label, @"^(.*) #(\d+)$");
            if (m.Success) { label = m.Groups[1].Value; nth = int.Parse(m.Groups[2].Value); }
            Button button = Find<Button>().Where(b => !IsRow(b) && (Label(b).Equals(label, StringComparison.OrdinalIgnoreCase)
                || Label(b).StartsWith(label + " (", StringComparison.OrdinalIgnoreCase))).Skip(nth - 1).FirstOrDefault();
            return button != null && button.Click();
        }

        private static void Select(string which)
        {
            List<Button> rows = Find<Button>().Where(IsRow).ToList();
            Button row = int.TryParse(which, out int n) ? rows[n - 1]
                : rows.First(r => Words(r.transform.Find("name").GetComponent<TMP_Text>().text).IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0);
            row.Click();
        }

        // The window as the player sees it; greyed means dimmed by the shop, red price: more than you carry.
        public static string Window()
        {
            if (!StoreGui.IsVisible()) return "(no trader window open)";
            var text = new StringBuilder("== window ==  coins " + Coins() + "\n");
            int row = 0;
            var labels = new Dictionary<string, int>();
            foreach (Component part in Find<Component>().Where(c => c is Button || c is TMP_InputField || c is TMP_Text))
            {
                if (part is Button b && IsRow(b))
                {
                    TMP_Text name = b.transform.Find("name").GetComponent<TMP_Text>();
                    TMP_Text price = b.transform.Find("price").GetComponent<TMP_Text>();
                    text.Append(b.transform.Find("selected").gameObject.activeSelf ? " >" : "  ").Append(++row).Append(". ").Append(Words(name.text))
                        .Append(" | ").Append(price.text).Append(name.color == Color.grey ? " | greyed" : "")
                        .Append(price.color == new Color(1f, 0.3f, 0.3f) ? " | can't pay" : "").Append('\n');
                }
                else if (part is Button button)
                {
                    string tip = button.GetComponent<UITooltip>()?.m_text;
                    string label = Label(button);
                    int same = labels.TryGetValue(label, out int seen) ? seen + 1 : 1;
                    labels[label] = same;
                    text.Append("[").Append(label).Append(same > 1 ? " #" + same : "").Append("]").Append(button.interactable ? "" : " off")
                        .Append(string.IsNullOrEmpty(tip) ? "" : " tip: " + Words(tip)).Append('\n');
                }
                else if (part is TMP_InputField field)
                    text.Append("search box: \"").Append(field.text).Append("\"").Append(field.isFocused ? " (typing)" : "").Append('\n');
                else if (part.GetComponentInParent<Button>() == null && part.GetComponentInParent<TMP_InputField>() == null)
                {
                    string words = Words(((TMP_Text)part).text).Trim();
                    if (words.Length > 0) text.Append(part.name).Append(": ").Append(words.Replace("\n", "\n    ")).Append('\n');
                }
            }
            return text.ToString().TrimEnd();
        }
    }
}
