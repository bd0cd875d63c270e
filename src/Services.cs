/*
 * Builds the paid services that Haldor, Hildir and the Bog Witch offer, and carries each one out
 * when bought. Build fills the three lists once, and For hands out a trader's list, filtered by
 * the ServicesOffered setting. Blessings are status effects created once per id and cached, and
 * only one can be active at a time; the active one is saved in the character's custom data by Tick
 * and reapplied at login by Restore. A bought fortune asks the game to pin the next boss's altar
 * and is tracked as one pending record. Paid, FortuneArrived and FortuneTick settle that record,
 * and FortuneTick refunds the coins if no pin arrives within 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WellStocked
{
    internal static class Services
    {
        /// <summary>
        /// Null until Build runs; s_haldor doubles as the flag that Build has already run.
        /// </summary>
        private static List<Service> s_haldor, s_hildir, s_witch;
        /// <summary>
        /// The only player whose blessing Tick keeps saving. Restore sets it at login, and every
        /// blessing purchase sets it to the buyer.
        /// </summary>
        private static Player s_restoredFor;
        /// <summary>
        /// One effect per blessing id, created on first use by Effect and reused afterwards.
        /// Current, Bless and Tick scan its entries to find which blessing is active.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> s_effects = new Dictionary<string, SE_Stats>();
        /// <summary>
        /// Filled by Blessing while Build runs, so that Restore can rebuild an effect from nothing
        /// but the saved id.
        /// </summary>
        private static readonly Dictionary<string, BlessingDef> s_blessingSetup = new Dictionary<string, BlessingDef>();
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;
        /// <summary>
        /// Used both as the custom-data key and as the shared status-effect category.
        /// </summary>
        private const string BlessingKey = "sylero_ws_blessing";
        /// <summary>
        /// The maximum stack is seconds times Turns. For mule that is 3600 × 3 = 10800 s, shown as
        /// "180 minutes".
        /// </summary>
        internal const int Turns = 3;
        /// <summary>
        /// Matches, comma separated, the eight distinct Id values that Build creates.
        /// </summary>
        internal const string AllIds = "mule, mend, map, lightstep, warm, insight, fortune, power";

        /// <summary>
        /// Everything Restore needs to recreate a blessing's effect and its icon.
        /// </summary>
        private sealed class BlessingDef
        {
            public string Name, Description;
            public float Seconds;
            public Action<SE_Stats> Setup;
            public Service Service;
        }

        /// <summary>
        /// The trader name is matched case-insensitively. A null or unknown name gets a new empty
        /// list.
        /// </summary>
        internal static List<Service> For(string trader)
        {
            Build();
            List<Service> all;
            switch ((trader ?? "").ToLowerInvariant())
            {
                case "haldor": all = s_haldor; break;
                case "hildir": all = s_hildir; break;
                case "bogwitch": all = s_witch; break;
                default: return new List<Service>();
            }

            // Without the setting, the shared cached list itself is returned, not a copy. With it,
            // the result is a new list holding only the services whose Id is in the set built from
            // the setting.
            if (WellStockedPlugin.ServicesOffered == null) return all;
            var offered = WellStockedPlugin.NameSet(WellStockedPlugin.ServicesOffered.Value);
            return all.Where(s => offered.Contains(s.Id)).ToList();
        }

        private static void Build()
        {
            // Every list is built once per session; later calls reuse the same Service objects.
            if (s_haldor != null) return;
            // Both Haldor and Hildir offer a separate "mend" object with the same Id, so one
            // "mend" entry in the setting enables it at both traders.
            s_haldor = new List<Service>
            {
                Blessing("mule", "Pack mule's luck",
                    "Carry 150 more for an hour. Haldor knows a trick or two about packing.",
                    80, new[] { "BeltStrength" }, 3600f,
                    se => se.m_addMaxCarryWeight = 150f),
                new Service
                {
                    Id = "mend", Name = "Mend your gear", BasePrice = 25, Icons = new[] { "Hammer" },
                    Description = "Haldor repairs everything you carry and wear, anywhere, without a workbench.",
                    Unavailable = player => Worn(player).Count > 0 ? null : "Nothing needs mending",
                    Apply = Mend,
                },
                new Service
                {
                    Id = "map", Name = "A traveller's map", BasePrice = 50, Icons = new[] { "Feathers" },
                    Description = "Haldor sketches any part of the world you point at: after paying, your map opens; click a spot and the land 500 m around it is uncovered, wherever it is. A sketch you don't use right away waits for your next click on the map (a double-click to place a pin doesn't use it).",
                    Unavailable = player => NoMap(),
                    Apply = Map,
                },
            };

            s_hildir = new List<Service>
            {
                Blessing("lightstep", "Light step",
                    "Running and jumping cost a third less stamina for 40 minutes. Hildir's boots are made for walking.",
                    60, new[] { "MeadStaminaMedium", "MeadStaminaMinor" }, 2400f,
                    se => { se.m_runStaminaDrainModifier = -0.33f; se.m_jumpStaminaUseModifier = -0.33f; }),
                Blessing("warm", "Warm lining",
                    "Resistant to frost for 40 minutes: you don't freeze in the mountains or the north, and frost hurts less.",
                    80, new[] { "CapeWolf", "WolfPelt" }, 2400f,
                    se => se.m_mods = new List<HitData.DamageModPair>
                        { new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant } }),
                new Service
                {
                    Id = "mend", Name = "Mend your gear", BasePrice = 25, Icons = new[] { "Hammer" },
                    Description = "Hildir repairs everything you carry and wear, anywhere, without a workbench.",
                    Unavailable = player => Worn(player).Count > 0 ? null : "Nothing needs mending",
                    Apply = Mend,
                },
            };

            // Fortune overrides the price with FortunePrice and adds Extra and PriceNote texts
            // that depend on which boss comes next.
            s_witch = new List<Service>
            {
                Blessing("insight", "Witch's insight",
                    "All your skills grow 50% faster for 30 minutes.",
                    120, new[] { "MeadEitrMinor", "Thistle" }, 1800f,
                    se => { se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = 0.5f; }),
                new Service
                {
                    Id = "fortune", Name = "Read your fortune",
                    BasePrice = 150, Icons = new[] { "TrophyEikthyr", "Wishbone" },
                    Description = "The witch marks the nearest altar of the next boss you haven't beaten on your map. Finding it yourself is half the adventure, so this shortcut costs about as much as a piece of the gear you'd fight that boss in, and more for each boss further on.",
                    Unavailable = FortuneUnavailable, Apply = Fortune,
                    Price = FortunePrice,
                    Extra = () => { var boss = NextBoss(); return boss == null ? "" : "The next boss is " + BossName(boss) + "."; },
                    PriceNote = () => "The price depends on the boss it finds: each costs " + WellStockedPlugin.PriceGrowth.Value.ToString("0.##", INV) + " times the one before (Eikthyr " + FortunePriceAt(0) + ", the Deep North's boss " + FortunePriceAt(Bosses.Length - 1) + ").",
                },
                new Service
                {
                    Id = "power", Name = "Wake your Forsaken power", BasePrice = 150, Icons = new[] { "TrophyDragonQueen", "TrophyEikthyr" },
                    Description = "Your Forsaken power is ready again at once.",
                    Unavailable = player =>
                    {
                        // No guardian power at all means there is nothing to wake.
                        if (string.IsNullOrEmpty(player.GetGuardianPowerName())) return "You have no Forsaken power yet";
                        // Only a running cooldown makes the service buyable.
                        if (player.m_guardianPowerCooldown > 0f) return null;
                        return "Your Forsaken power is ready";
                    },
                    Apply = Power,
                },
            };
        }

        // --- blessings ------------------------------------------------------

        private static Service Blessing(string id, string name, string description, int price, string[] icons, float seconds, Action<SE_Stats> setup)
        {
            // For mule (3600 s) this reads "add another 60 minutes, up to 180 minutes".
            string rules = description + " Buy it again while it lasts to add another " + Minutes(seconds) +
                ", up to " + Minutes(seconds * Turns) + ". Only one blessing at a time: a different one replaces it.";
            var service = new Service
            {
                Id = id, Name = name, Description = rules, BasePrice = price, Icons = icons,
            };
            // Buying is allowed while the time left is at most twice the base duration. For mule
            // that is up to 120 minutes, so a fresh 60-minute blessing can be topped up but a
            // 180-minute one cannot. No active blessing gives Left 0, which is always allowed.
            service.Unavailable = p =>
            {
                float left = Left(p, id);
                if (left <= seconds * 2f) return null;
                return "It lasts as long as it can (" + Minutes(left) + " left). Come back when it has less than " + Minutes(seconds * 2f) + " left.";
            };
            // The effect is created lazily with the service's icon. The time left is read before
            // Bless changes it, and Market.BlessingTime turns it into the new duration. More than
            // 1 s left reports a top-up; otherwise it reports a fresh start, naming any other
            // blessing it replaces.
            service.Apply = (Player p, out string message) =>
            {
                var se = Effect(id, name, description, seconds, setup, service.Icon());
                float left = Left(p, id);
                string other = Current(p, id);
                float applied = Market.BlessingTime(left, seconds, Turns);
                Bless(p, id, se, applied);
                // Makes Tick track the buyer, so the purchase is saved even when Restore ran for a
                // different player.
                s_restoredFor = p;
                message = left > 1f ? name + ": " + Minutes(applied) + " left (" + Minutes(applied - left) + " added)"
                    : name + ": " + Minutes(seconds) + (other != null ? " (instead of " + other + ")" : "");
                return true;
            };
            // Runs once per id, because Build runs once.
            s_blessingSetup[id] = new BlessingDef { Name = name, Description = description, Seconds = seconds, Setup = setup, Service = service };
            return service;
        }

        /// <summary>
        /// Rounds to whole minutes, with a minimum of 1. For example, 2400 s gives "40 minutes" and
        /// 20 s gives 0, raised to "1 minute".
        /// </summary>
        private static string Minutes(float seconds)
        {
            int m = Mathf.Max(1, Mathf.RoundToInt(seconds / 60f));
            return m + " " + (m == 1 ? "minute" : "minutes");
        }

        /// <summary>
        /// Returns 0 for a null player, for an effect not created yet this session, or for one not
        /// active; a negative remaining time is clamped to 0.
        /// </summary>
        private static float Left(Player player, string id)
        {
            SE_Stats se;
            if (player == null || !s_effects.TryGetValue(id, out se) || se == null) return 0f;
            var current = player.GetSEMan().GetStatusEffect(se.NameHash());
            return current == null ? 0f : Mathf.Max(0f, current.GetRemaningTime());
        }

        // The name of another blessing this player has on right now (or null).
        private static string Current(Player player, string id)
        {
            if (player == null) return null;
            // Returns the first other blessing found in dictionary order, falling back to its id
            // if it has no definition.
            foreach (var kv in s_effects)
            {
                if (kv.Key == id || kv.Value == null) continue;
                if (player.GetSEMan().HaveStatusEffect(kv.Value.NameHash()))
                {
                    BlessingDef def;
                    return s_blessingSetup.TryGetValue(kv.Key, out def) ? def.Name : kv.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first call for an id builds the effect; later calls return the cached one and
        /// ignore the other arguments.
        /// </summary>
        private static SE_Stats Effect(string id, string name, string description, float seconds, Action<SE_Stats> setup, Sprite icon)
        {
            SE_Stats se;
            if (s_effects.TryGetValue(id, out se) && se != null) return se;
            // Created at runtime as a template; Bless later overwrites its m_ttl on each purchase.
            se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "sylero_ws_" + id;
            se.m_name = name;
            se.m_tooltip = description;
            se.m_icon = icon;
            se.m_ttl = seconds;
            se.m_category = BlessingKey; // blessings share one category
            // Applies the blessing's own stat changes, such as carry weight or stamina modifiers.
            setup(se);
            s_effects[id] = se;
            return se;
        }

        // Only one blessing at a time: the others go, and this one starts over
        // with the given time.
        private static void Bless(Player player, string id, SE_Stats se, float seconds)
        {
            var manager = player.GetSEMan();
            // Enforces one blessing at a time by quietly removing every other cached blessing the
            // player has.
            foreach (var other in s_effects.Values)
            {
                if (other != null && other != se && manager.HaveStatusEffect(other.NameHash()))
                    manager.RemoveStatusEffect(other.NameHash(), quiet: true);
            }
            // Removing this blessing too means the effect added below starts from the new m_ttl.
            if (manager.HaveStatusEffect(se.NameHash()))
                manager.RemoveStatusEffect(se.NameHash(), quiet: true);
            // The duration is written on the shared cached template, so it keeps this value until
            // the next Bless.
            se.m_ttl = seconds;
            manager.AddStatusEffect(se, true);
            // Saves the full new duration at once; Tick then keeps it current.
            Remember(player, id, seconds);
        }

        // --- staying with the player ------------------------------------------
        //
        // A blessing is kept in the character's custom data: its id and the time
        // left, updated while it lasts and removed when it runs out, so it comes
        // back at the next login.

        private static void Remember(Player player, string id, float seconds)
        {
            // With no custom data, nothing can be saved or cleared.
            if (player.m_customData == null) return;
            // A null id or at most 1 s left deletes the entry. Otherwise it stores "id|whole
            // seconds", for example "warm|1834".
            if (id == null || seconds <= 1f) { player.m_customData.Remove(BlessingKey); return; }
            player.m_customData[BlessingKey] = id + "|" + seconds.ToString("0", INV);
        }

        /// <summary>
        /// Deletes the saved blessing for this player.
        /// </summary>
        internal static void Clear(Player player) { Remember(player, null, 0f); }

        /// <summary>
        /// Acts only for the tracked player, and only while a blessing is saved. It saves the
        /// remaining time of the first active cached blessing; when none is active any more, it
        /// deletes the entry. While no effect exists yet this session, the entry is left untouched,
        /// so a saved blessing is not erased before Restore recreates it.
        /// </summary>
        internal static void Tick(Player player)
        {
            if (player == null || player != s_restoredFor) return;
            if (player.m_customData == null || !player.m_customData.ContainsKey(BlessingKey)) return;
            var manager = player.GetSEMan();
            foreach (var kv in s_effects)
            {
                var se = kv.Value == null ? null : manager.GetStatusEffect(kv.Value.NameHash());
                if (se == null) continue;
                // Stops after one, since at most one blessing is on at a time.
                Remember(player, kv.Key, se.GetRemaningTime());
                return;
            }
            if (s_effects.Count > 0) Remember(player, null, 0f);
        }

        /// <summary>
        /// Sets the tracked player before any early return, then makes sure the definitions exist.
        /// An unknown id leaves the entry in place, while an unreadable time or one of at most 1 s
        /// deletes it. A saved time is capped at seconds × Turns, so 20000 s for mule becomes 10800
        /// s. Any exception is only logged at debug level.
        /// </summary>
        internal static void Restore(Player player)
        {
            try
            {
                s_restoredFor = player;
                Build();
                if (player == null || player.m_customData == null) return;
                string raw;
                if (!player.m_customData.TryGetValue(BlessingKey, out raw)) return;
                var parts = raw.Split('|');
                BlessingDef def;
                if (parts.Length < 2 || !s_blessingSetup.TryGetValue(parts[0], out def)) return;
                float left;
                if (!float.TryParse(parts[1], NumberStyles.Float, INV, out left) || left <= 1f) { Remember(player, null, 0f); return; }
                var se = Effect(parts[0], def.Name, def.Description, def.Seconds, def.Setup, def.Service.Icon());
                // Skips reapplying so an effect that is already running keeps its own timer.
                if (player.GetSEMan().HaveStatusEffect(se.NameHash())) return; // already on
                Bless(player, parts[0], se, Mathf.Min(left, def.Seconds * Turns));
            }
            catch (Exception e) { WellStockedPlugin.Log.LogDebug("Restoring a blessing failed: " + e.Message); }
        }

        // --- mend -----------------------------------------------------------

        private static List<ItemDrop.ItemData> Worn(Player player)
        {
            // Collects carried items that use durability, can be repaired and are below their
            // maximum; its count also decides whether mending is offered.
            var damaged = new List<ItemDrop.ItemData>();
            if (player == null) return damaged;
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (item != null && item.m_shared.m_useDurability && item.m_shared.m_canBeReparied && item.m_durability < item.GetMaxDurability())
                    damaged.Add(item);
            }
            return damaged;
        }

        /// <summary>
        /// Restores each damaged item to its maximum durability. It reports false, with "0 items
        /// mended", when nothing was damaged.
        /// </summary>
        private static bool Mend(Player player, out string message)
        {
            var damaged = Worn(player);
            foreach (var item in damaged) item.m_durability = item.GetMaxDurability();
            message = damaged.Count == 1 ? "1 item mended" : damaged.Count + " items mended";
            return damaged.Count > 0;
        }

        // Whether the map is off; logged when that changes, a few times a
        // session at most.
        private static int s_noMapLogs;
        private static bool s_noMapSeen;

        /// <summary>
        /// Returns a reason when the map is off and null otherwise. The world's NoMap global key
        /// tells a world-wide map ban apart from a map turned off for this character only.
        /// </summary>
        private static string NoMap()
        {
            bool no = Game.m_noMap;
            bool world = no && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap);
            if (no != s_noMapSeen)
            {
                s_noMapSeen = no;
                // Logs only the first four changes; later changes still update s_noMapSeen but are
                // not logged.
                if (s_noMapLogs++ < 4)
                WellStockedPlugin.Log.LogInfo(no
                    ? "The map is off (" + (world ? "the world's 'No map' modifier is on" : "the world has no 'No map' modifier, so this character's own map is off, as the 'nomap' console command does") + "): A traveller's map and Read your fortune are shown as not available."
                    : "The map is on again: A traveller's map and Read your fortune are offered.");
            }
            if (!no) return null;
            return world ? "There is no map in this world" : "Your map is turned off";
        }

        /// <summary>
        /// Fails without adding anything when there is no minimap or MapSketch.Works is false.
        /// Otherwise it adds one sketch for the player, takes its message from MapSketch.Hint and
        /// has the map opened.
        /// </summary>
        private static bool Map(Player player, out string message)
        {
            message = null;
            if (Minimap.instance == null || !MapSketch.Works)
            {
                message = "The map can't be drawn here";
                return false;
            }
            MapSketch.Add(player, 1);
            message = MapSketch.Hint(player);
            MapSketch.OpenSoon();
            return true;
        }

        // --- fortune ----------------------------------------------------------

        // The bosses in order: the global key set when one is beaten, the
        // name token, the altar's location, the pin's name.
        private static readonly string[][] Bosses = new[]
        {
            new[] { "defeated_eikthyr", "$enemy_eikthyr", "Eikthyrnir", "$enemy_eikthyr" },
            new[] { "defeated_gdking", "$enemy_gdking", "GDKing", "$enemy_gdking" },
            new[] { "defeated_bonemass", "$enemy_bonemass", "Bonemass", "$enemy_bonemass" },
            new[] { "defeated_dragon", "$enemy_dragon", "Dragonqueen", "$enemy_dragon" },
            new[] { "defeated_goblinking", "$enemy_goblinking", "GoblinKing", "$enemy_goblinking" },
            new[] { "defeated_queen", "$enemy_seekerqueen", "Mistlands_DvergrBossEntrance1", "$enemy_seekerqueen" },
            new[] { "defeated_fader", "$enemy_fader", "FaderLocation", "$enemy_fader_codename" },
            new[] { "defeated_frozenking_p3", "$enemy_frozenking", "DN_Bossroom", "$hud_pin_dnboss" },
        };

        /// The first boss not beaten yet; null when there is none left or the
        /// world has no altar for it.
        private static string[] NextBoss()
        {
            // Turns the index from NextBossIndex into its Bosses row, or null.
            int index = NextBossIndex();
            return index < 0 ? null : Bosses[index];
        }

        // The same one by its place in Bosses (the price grows with it); -1 when
        // there is none.
        private static int NextBossIndex()
        {
            // Walks the bosses in order, skipping each one whose defeat key is set. The first
            // unbeaten boss decides the result: its index if its location exists, else -1, without
            // looking further. For example, with the first two beaten and Bonemass present, it
            // returns 2.
            var zones = ZoneSystem.instance;
            if (zones == null) return -1;
            for (int i = 0; i < Bosses.Length; i++)
            {
                if (zones.GetGlobalKey(Bosses[i][0])) continue;
                return LocationExists(Bosses[i][2]) ? i : -1;
            }
            return -1;
        }

        private static string BossName(string[] boss)
        {
            // Falls back to the raw token while localization is not ready.
            return Localization.instance == null ? boss[1] : Localization.instance.Localize(boss[1]);
        }

        /// <summary>
        /// The caller supplies the multiplier. With no next boss (-1), the price is taken at place
        /// 0.
        /// </summary>
        private static int FortunePrice(float multiplier)
        {
            int index = NextBossIndex();
            return Market.FortunePrice(WellStockedPlugin.FortunePrice.Value, index < 0 ? 0 : index, WellStockedPlugin.PriceGrowth.Value, multiplier);
        }

        // The price for the boss at place i, for the note next to the service.
        private static int FortunePriceAt(int i)
        {
            // Uses the configured service multiplier, so the note matches prices with the default
            // multiplier.
            return Market.FortunePrice(WellStockedPlugin.FortunePrice.Value, i, WellStockedPlugin.PriceGrowth.Value, WellStockedPlugin.ServicePriceMultiplier.Value);
        }

        /// <summary>
        /// Checks run in order: map off, then a fortune still pending, then no boss left, then an
        /// altar already pinned.
        /// </summary>
        private static string FortuneUnavailable(Player player)
        {
            string blocked = NoMap();
            if (blocked != null) return blocked;
            // A fortune pending from an earlier Game instance does not block a new one.
            if (s_fortune != null && !s_fortune.Arrived && s_fortune.Game == Game.instance) return "The witch is still reading your fortune"; // one at a time
            var boss = NextBoss();
            if (boss == null) return "The witch sees no boss left to find";
            return KnownAltar(boss) ? "Your map already shows " + BossName(boss) + "'s altar" : null;
        }

        // A bought fortune, waiting for the pin the game adds.
        private sealed class PendingFortune
        {
            /// <summary>
            /// Pin is the pin name awaited, Boss the localized name used in messages, and Location
            /// what was searched for. Game ties the fortune to its world, Since is the Time.time of
            /// the purchase, and Paid stays 0 until Paid is called.
            /// </summary>
            public string Pin, Boss, Location;
            public long PlayerId;
            public Game Game;
            public float Since;
            public Vector3 From;
            public bool Arrived;
            public int Paid;
        }

        /// <summary>
        /// At most one fortune is tracked at a time. Fortune sets it, and it is cleared by
        /// whichever of Paid and FortuneArrived sees both the pin and the payment, or by
        /// FortuneTick.
        /// </summary>
        private static PendingFortune s_fortune;

        private static int s_fortuneLogs;

        /// <summary>
        /// At most eight fortune messages are logged per session, because the counter is never
        /// reset.
        /// </summary>
        private static void FortuneLog(string text, bool warning = false)
        {
            if (s_fortuneLogs++ >= 8) return;
            if (warning) WellStockedPlugin.Log.LogWarning(text);
            else WellStockedPlugin.Log.LogInfo(text);
        }

        // How long to wait for the pin before the coins go back.
        private const float FortuneWait = 30f;

        /// <summary>
        /// Records the price for the pending fortune. If its pin already came, this completes the
        /// fortune and clears it.
        /// </summary>
        internal static void Paid(Service service, int price)
        {
            var fortune = s_fortune;
            if (service == null || service.Id != "fortune" || fortune == null) return;
            fortune.Paid = price;
            if (fortune.Arrived) { s_fortune = null; return; }
            FortuneLog("Read your fortune: asked the server for the nearest " + fortune.Location + " (" + fortune.Boss + ") from (" + fortune.From.x.ToString("0", INV) + ", " + fortune.From.z.ToString("0", INV) + "), " + price + " coins paid; they go back if no pin comes in " + FortuneWait.ToString("0", INV) + " s.");
        }

        // A pin the map added: ends the wait if it is the one asked for.
        internal static void FortuneArrived(Vector3 pos, Minimap.PinType type, string name, bool added)
        {
            var fortune = s_fortune;
            // Only a Boss-type pin whose name equals the requested pin name counts.
            if (fortune == null || fortune.Arrived || type != Minimap.PinType.Boss || name != fortune.Pin) return;
            if (Player.m_localPlayer == null) return;
            fortune.Arrived = true;
            FortuneLog("Read your fortune: " + fortune.Boss + "'s altar came back after " + (Time.time - fortune.Since).ToString("0.00", INV) + " s at (" + pos.x.ToString("0", INV) + ", " + pos.z.ToString("0", INV) + ")" + (added ? "" : " (the map already had a pin like it there)") + ".");
            // While unpaid, the record stays so that Paid can store the price and clear it.
            if (fortune.Paid > 0) s_fortune = null;
        }

        // Ends a fortune that left its world, and gives the coins back when no
        // pin came in time.
        internal static void FortuneTick()
        {
            // Leaving the world drops the fortune with a warning and no refund. Within 30 s
            // nothing happens. After that, an arrived or unpaid fortune is simply dropped, and a
            // different local character leaves it waiting.
            var fortune = s_fortune;
            if (fortune == null) return;
            if (fortune.Game != Game.instance)
            {
                s_fortune = null;
                if (!fortune.Arrived && fortune.Paid > 0)
                    FortuneLog("Read your fortune: left the world before the server answered about " + fortune.Boss + "'s altar; " + fortune.Paid + " coins not given back.", true);
                return;
            }
            if (Time.time - fortune.Since < FortuneWait) return;
            if (fortune.Arrived || fortune.Paid <= 0) { s_fortune = null; return; }
            var player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != fortune.PlayerId) return; // another character's fortune
            // Cleared before the refund, so a missing coin prefab below cannot lead to another
            // refund attempt.
            s_fortune = null;
            // Takes the store's coin prefab first, else the "Coins" item from ObjectDB.
            var coin = StoreGui.instance != null ? StoreGui.instance.m_coinPrefab : null;
            if (coin == null && ObjectDB.instance != null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab("Coins");
                coin = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            }
            if (coin == null)
            {
                FortuneLog("Read your fortune: no pin for " + fortune.Boss + "'s altar, and no coins to give back " + fortune.Paid + " with.", true);
                return;
            }
            Shop.GiveCoins(player, coin, fortune.Paid);
            player.Message(MessageHud.MessageType.Center, "The witch couldn't find " + fortune.Boss + "'s altar in this world: your " + fortune.Paid + " coins are back");
            FortuneLog("Read your fortune: no pin for " + fortune.Boss + "'s altar after " + (Time.time - fortune.Since).ToString("0", INV) + " s (location " + fortune.Location + "; the server's log says 'Failed to find location of type " + fortune.Location + "' if this world has none); " + fortune.Paid + " coins given back.", true);
        }

        #region altar

        // The map's pins, read to see whether the boss's altar is already there.
        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        /// <summary>
        /// Reads the minimap's private pin list by reflection. It compares Boss-type pin names,
        /// trimmed and case-insensitive, against the boss's tokens and their localized forms, and
        /// also localizes each pin name. Any exception counts as no altar known.
        /// </summary>
        private static bool KnownAltar(string[] boss)
        {
            try
            {
                if (Minimap.instance == null || PinsField == null) return false;
                var pins = PinsField.GetValue(Minimap.instance) as List<Minimap.PinData>;
                if (pins == null) return false;
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { boss[1], boss[3], BossName(boss) }; // tokens and the local name
                if (Localization.instance != null) names.Add(Localization.instance.Localize(boss[3]));
                foreach (var pin in pins)
                {
                    if (pin == null || pin.m_type != Minimap.PinType.Boss || string.IsNullOrEmpty(pin.m_name)) continue;
                    if (names.Contains(pin.m_name.Trim())) return true;
                    if (Localization.instance != null && names.Contains(Localization.instance.Localize(pin.m_name).Trim())) return true;
                }
            }
            catch { } // a map not ready yet: no altar known
            return false;
        }

        /// <summary>
        /// Returns false when there is no ZoneSystem or no matching location.
        /// </summary>
        private static bool LocationExists(string name)
        {
            try { return ZoneSystem.instance != null && LocationName(name) != null; }
            catch { return true; } // unsure: offered
        }

        // The prefab name of an enabled location matching the name exactly, or,
        // for "~name", containing it (leaving out vegvisirs and runestones).
        // Null when there is none.
        private static string LocationName(string name)
        {
            // Returns the first enabled location in list order. A plain name must equal the prefab
            // name or m_name exactly. A name starting with "~" is matched as a case-insensitive
            // substring of "prefab|name", skipping vegvisirs and runestones. The Bosses entries
            // carry no "~", so they use exact matching.
            var zones = ZoneSystem.instance;
            if (zones == null || zones.m_locations == null || string.IsNullOrEmpty(name)) return null;
            bool loose = name.StartsWith("~", StringComparison.Ordinal);
            string bare = loose ? name.Substring(1) : name;
            foreach (var location in zones.m_locations)
            {
                if (location == null || !location.m_enable) continue;
                if (!loose && (location.m_prefabName == bare || location.m_name == bare)) return location.m_prefabName;
                var here = location.m_prefabName + "|" + location.m_name;
                if (loose && here.IndexOf(bare, StringComparison.OrdinalIgnoreCase) >= 0
                    && here.IndexOf("vegvisir", StringComparison.OrdinalIgnoreCase) < 0
                    && here.IndexOf("runestone", StringComparison.OrdinalIgnoreCase) < 0)
                    return location.m_prefabName;
            }
            return null;
        }

        private static bool Fortune(Player player, out string message)
        {
            // Checks the boss again at purchase time, since the world may have changed since the
            // list was shown.
            var boss = NextBoss();
            if (boss == null || Game.instance == null)
            {
                message = "The witch sees no boss left to find";
                return false;
            }
            var name = BossName(boss);
            // Asked for by the world's own prefab name where there is one.
            var location = LocationName(boss[2]) ?? boss[2];
            // Recorded before the request, so FortuneArrived can match a pin that arrives during
            // the call itself.
            s_fortune = new PendingFortune { Pin = boss[3], Boss = name, Location = location, PlayerId = player.GetPlayerID(), Game = Game.instance, Since = Time.time, From = player.transform.position };
            // Asks for a Boss-type pin named boss[3] at the location closest to the player.
            // Success is reported before any pin exists; FortuneTick refunds if none arrives.
            Game.instance.DiscoverClosestLocation(location, player.transform.position, boss[3], (int)Minimap.PinType.Boss, false, false);
            message = "The witch marks " + name + "'s altar on your map";
            return true;
        }

        #endregion

        // --- Forsaken power -------------------------------------------------

        private static bool Power(Player player, out string message)
        {
            // Clears the cooldown; availability already required it to be above zero.
            player.m_guardianPowerCooldown = 0f;
            message = "Your Forsaken power is ready";
            return true;
        }
    }
}
