/*
 * Builds the list of goods Haldor sells from the loaded game data and caches it until Invalidate
 * is called. Build collects every item prefab, every recipe and station conversion, where each
 * item spawns or drops with its biome tier, the traders' prices and the boss drops. It hands these
 * to PriceBook.Compute, then runs each item through a chain of reasons for leaving it out.
 * Survivors get a stack size, a price and an unlock key, and Own prices entries replace or add
 * items. The result is sorted, summed up in the log and written to a price list file. Static
 * caches for items, categories, seeds and trader prices are shared with the public helpers, so
 * Invalidate clears them together and raises Version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace WellStocked
{
    /// <summary>What Haldor sells, with prices and tiers worked out from the game's data.</summary>
    internal static class Stock
    {
        /// <summary>
        /// Tab names in display order. The stock sort and the per-tab counts in the log both follow
        /// this order, and Category only ever returns one of these names or null.
        /// </summary>
        internal static readonly string[] Categories = { "Materials", "Food", "Meads", "Ammo", "Weapons", "Armor", "Tools", "Seeds", "Trophies", "Other" };

        // The global key each tier unlocks with, by tier.
        private static readonly string[] UnlockKeys =
        {
            "", "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>
        /// Category results per prefab name, nulls included, so items that aren't sold are not
        /// classified again on every call. Invalidate clears it along with the seed set the
        /// classification depends on.
        /// </summary>
        private static Dictionary<string, string> s_categoryCache = new Dictionary<string, string>();

        // Each biome's tier, in the boss order.
        private static readonly KeyValuePair<Heightmap.Biome, int>[] BiomeTier =
        {
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.Meadows, 1),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.BlackForest, 2),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.Swamp, 3),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.Ocean, 3),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.Mountain, 4),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.Plains, 5),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.Mistlands, 6),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.AshLands, 7),
            new KeyValuePair<Heightmap.Biome, int>(Heightmap.Biome.DeepNorth, 8)
        };

        /// <summary>
        /// Prefab names of everything any creature drops, bosses included. BossDrops replaces it on
        /// each build and the trophy check in Build reads it. Invalidate leaves it alone.
        /// </summary>
        private static HashSet<string> s_creatureDrops = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The built stock: null until Items manages to build it, and null again after Invalidate.
        /// </summary>
        private static List<StockItem> s_items;
        /// <summary>
        /// Seed prefabs, found by Seeds on first use and cached until Invalidate.
        /// </summary>
        private static HashSet<string> s_seeds;
        /// <summary>
        /// Cheapest trader price per prefab, used by TraderUnit. It is filled lazily and cleared by
        /// Invalidate.
        /// </summary>
        private static Dictionary<string, TraderPrice> s_traderUnits;

        // Price logging is capped per game: a mod that adds hundreds of items would
        // otherwise write its whole lists into the log every time Haldor's stock is built.
        private const int PriceNotesMost = 30;
        /// <summary>
        /// Notes counted so far; PriceNote stops counting once this passes PriceNotesMost.
        /// </summary>
        private static int s_priceNotes;
        // Bumped whenever the stock is invalidated, so anything caching prices knows to refresh.
        internal static int Version { get; private set; }

        /// <summary>
        /// Drops the cached stock and the caches it was built from, so the next read of Items
        /// rebuilds everything from the current game data and settings.
        /// </summary>
        internal static void Invalidate()
        {
            s_items = null;
            s_categoryCache.Clear();
            s_seeds = null;
            s_traderUnits = null;
            Version++;
        }

        internal static List<StockItem> Items
        {
            get
            {
                // Builds only once the item database holds items and the scene prefabs exist;
                // before that the getter returns null, so callers must handle a null list. A
                // failed build logs the exception and caches an empty list, which stays until the
                // next Invalidate instead of being retried on every read.
                if (s_items == null && ObjectDB.instance != null
                    && ObjectDB.instance.m_items.Count > 0 && ZNetScene.instance != null)
                    try { s_items = Build(); }
                    catch (Exception ex)
                    {
                        WellStockedPlugin.Log.LogError("Building Haldor's stock failed: " + ex);
                        s_items = new List<StockItem>();
                    }
                return s_items;
            }
        }

        /// <summary>A TradeItem with every string set and an empty effect list.</summary>
        internal static Trader.TradeItem NewTrade(ItemDrop prefab, int stack, int price) => new Trader.TradeItem
        {
            m_prefab = prefab,
            m_stack = stack,
            m_price = price,
            m_requiredGlobalKey = "",
            m_name = "",
            m_tooltip = "",
            m_buyKey = "",
            m_incrementKey = "",
            m_buyPlayerEffects = new EffectList()
        };

        /// <summary>The global key a tier unlocks with, or the last boss for anything unknown.</summary>
        internal static string RequiredKey(int tier) =>
            tier >= 0 && tier < UnlockKeys.Length ? UnlockKeys[tier] : UnlockKeys[UnlockKeys.Length - 1];

        /// <summary>
        /// The tier a defeat key implies, by its place in the boss order
        /// (0 for keys not on it).
        /// </summary>
        private static int KeyTier(string key)
        {
            // Null or empty keys come from spawners and bosses with no required key, and they
            // imply no tier.
            if (string.IsNullOrEmpty(key)) return 0;
            // Matched case-insensitively against the lower-case boss order, so the index is the
            // tier: defeated_bonemass sits at 4.
            int i = Array.IndexOf(UnlockKeys, key.ToLowerInvariant());
            // Positions 0 and 1 hold no boss key, so only matches from 2 up give a tier. Anything
            // unmatched gives 0, and Source then falls back on the biome's tier.
            return i > 1 ? i : 0;
        }

        /// <summary>
        /// Does the whole stock build in one pass and expects ObjectDB and ZNetScene to be loaded,
        /// which the Items getter checks. The order of steps matters: origins and ways feed the
        /// tiers and yields, those feed PriceBook.Compute, and BossDrops must run before the item
        /// loop.
        /// </summary>
        private static List<StockItem> Build()
        {
            ObjectDB db = ObjectDB.instance;

            // Any prefab with an ItemDrop counts.
            Dictionary<string, ItemDrop> prefabs = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            // Several entries can share a name. The first one with an ItemDrop wins and later
            // duplicates are ignored.
            foreach (GameObject go in db.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && !prefabs.ContainsKey(go.name)) prefabs[go.name] = drop;
            }

            // Ways are all recipes and conversions. crafted marks the output of any of them, so
            // those items are never priced from trader goods below.
            List<Way> ways = Ways(db);
            HashSet<string> crafted = new HashSet<string>(ways.Select(w => w.Output), StringComparer.Ordinal);
            // Every world source of each item, with its tier, weakness and yield, keyed by prefab
            // name.
            Dictionary<string, List<Origin>> sources = Origins(prefabs);

            Dictionary<string, int> tiers = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, float> yields = new Dictionary<string, float>(StringComparer.Ordinal);
            Dictionary<string, float> kinds = new Dictionary<string, float>(RawTable.Kinds, StringComparer.Ordinal);
            Dictionary<string, Origin> bests = new Dictionary<string, Origin>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<Origin>> entry in sources)
            {
                // Best prefers a non-weak source, then the lowest tier, then the highest yield. An
                // item with an empty source list is skipped here.
                Origin best = Best(entry.Value);
                if (best == null) continue;
                bests[entry.Key] = best;
                tiers[entry.Key] = best.Tier;
                // The yield used is the highest among sources as good as the best one (same
                // weakness and tier), so a poorer source of equal rank doesn't lower it.
                float bestYield = entry.Value.Where(o => o.Weak == best.Weak && o.Tier == best.Tier).Max(o => o.Yield);
                // A yield below one becomes a rarity factor equal to its inverse, capped at 12: an
                // average of 0.25 per source gives 4, while 0.05 would give 20 and is held at 12.
                // Yields of one or more add no factor.
                if (bestYield > 0f && bestYield < 1f)
                    yields[entry.Key] = Mathf.Min(12f, 1f / bestYield);
                // Plants get a small raw rating of their own unless the table has one.
                if (best.Plant && !kinds.ContainsKey(entry.Key)) kinds[entry.Key] = RawTable.Plant;
            }

            // Cheapest price per item that each trader asks. It also flags the trade-only items in
            // the loop below.
            Dictionary<string, TraderPrice> traderItems = TraderPrices();

            // What the traders sell, priced at their cheapest, for anything not crafted or tiered.
            Dictionary<string, float> prices = new Dictionary<string, float>(RawTable.Prices, StringComparer.Ordinal);
            // Only fills gaps. Fixed raw-table prices already in the dictionary are kept, and
            // crafted or tier-listed items are left for the book to price from their recipe or
            // tier.
            foreach (KeyValuePair<string, TraderPrice> entry in traderItems)
                if (!crafted.Contains(entry.Key) && !RawTable.Tiers.ContainsKey(entry.Key)
                    && !prices.ContainsKey(entry.Key))
                    prices[entry.Key] = entry.Value.Unit;

            // Trophies: a fixed yield factor where the drop tables gave none.
            foreach (KeyValuePair<string, ItemDrop> p in prefabs)
                if (p.Value.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                    && !yields.ContainsKey(p.Key))
                    yields[p.Key] = 10f;

            // KeyStock gets the same settings as the book, so key items and regular goods grow
            // with tier by the same rules.
            PriceSettings settings = new PriceSettings
            {
                Growth = WellStockedPlugin.PriceGrowth.Value,
                TimeUnit = WellStockedPlugin.MinutesPerUnit.Value,
                TimeCap = WellStockedPlugin.LongestTime.Value
            };

            // Boss drops and their tiers, then prices for everything.
            HashSet<string> bossDrops = BossDrops(out Dictionary<string, int> bossTiers);
            // BossDrops, called just above, also replaces the creature-drop set that the trophy
            // check in the loop reads, so it must stay ahead of that loop. The gather-time table
            // is passed only when time pricing is on; otherwise the book gets null.
            PriceBook book = PriceBook.Compute(RawTable.Tiers, prices, tiers, ways,
                                               settings, yields, kinds,
                                               WellStockedPlugin.TimePrices.Value ? GatherTimes.Table : null,
                                               bossTiers);
            // The book's notes go through PriceNote, so they share the per-game cap.
            foreach (string note in book.Notes) PriceNote(note);

            HashSet<string> excluded = WellStockedPlugin.NameSet(WellStockedPlugin.ExcludedItems.Value);
            // allowed holds the category names from the settings. A category missing from it
            // leaves its items out below.
            HashSet<string> allowed = WellStockedPlugin.NameSet(WellStockedPlugin.SoldCategories.Value);
            // Only crafting and cooking count as ways to make gear. Gear that is only smelted or
            // fermented, or that nothing makes, is left out unless a trader sells it.
            HashSet<string> makeable = new HashSet<string>(
                ways.Where(w => w.Kind == WayKind.Craft || w.Kind == WayKind.Cook).Select(w => w.Output),
                StringComparer.Ordinal);

            // Floored at 0.01, so a zero or negative setting still scales prices by a small
            // positive factor.
            float multiplier = Mathf.Max(0.01f, WellStockedPlugin.PriceMultiplier.Value);
            // The names the setting asks for. Names KeyItems doesn't know go into unknown and are
            // only logged.
            List<string> keyNames = KeyItems.Parse(WellStockedPlugin.KeyItemsForSale.Value, out List<string> unknown);
            HashSet<string> keys = new HashSet<string>(keyNames, StringComparer.Ordinal);
            List<StockItem> items = new List<StockItem>();
            // Why something wasn't sold, paired with its prefab.
            List<KeyValuePair<string, string>> leftOut = new List<KeyValuePair<string, string>>();
            // Shared across items, so each made item's inputs are timed only once. It holds capped
            // minutes, so it serves only the Minutes column.
            Dictionary<string, float> minutesMemo = new Dictionary<string, float>(StringComparer.Ordinal);
            // Gather minutes are capped at the longest time set.
            float cap = Mathf.Max(1f, WellStockedPlugin.LongestTime.Value);
            // Counts the items left out for having no known origin, for the summary line.
            int left = 0;
            foreach (KeyValuePair<string, ItemDrop> entry in prefabs)
            {
                string name = entry.Key;
                ItemDrop drop = entry.Value;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData?.m_shared;
                string not = null;
                string category = Category(drop);
                bool equipment = category == "Weapons" || category == "Armor"
                              || category == "Tools" || category == "Ammo";
                // True when the price came only from a trader: it was priced from traderItems and
                // is not a fixed raw-table price. Such items pass the gear, trophy and
                // guessed-origin checks, and they keep their trader's own unlock key.
                bool tradeOnly = prices.ContainsKey(name) && traderItems.ContainsKey(name)
                              && !RawTable.Prices.ContainsKey(name);
                // The same icon test gates key items and regular goods.
                bool iconed = shared != null && shared.m_icons != null && shared.m_icons.Length > 0;
                // A requested key item skips the whole reason chain below when KeyItems finds no
                // reason against it. KeyStock prices it instead of the book.
                if (keys.Contains(name)
                    && KeyItems.WhyNot(name, iconed, excluded, category, allowed) == null)
                {
                    items.Add(KeyStock(drop, name, category, settings, multiplier));
                    continue;
                }
                // Reasons are tried in order and the first one that fits is recorded. When none
                // fits, not stays null and the item is sold.
                if (!iconed) not = "no icon";
                else if (excluded.Contains(name)) not = "in Not for sale";
                else if (RawTable.NotForSale.Contains(name))
                    not = "summons a boss or not meant for sale";
                else if (RawTable.IsLoot(name))
                    not = "upgrade idol (found in the world, for the Forge of Potential)";
                else if (bossDrops.Contains(name) && !sources.ContainsKey(name)
                         && !RawTable.Tiers.ContainsKey(name)) not = "boss drop";
                // Anything else with a trader value: they buy everything through the
                // game's own Sell tab anyway, and leaving it out only hides why.
                else if (shared.m_value > 0)
                    not = "valuable (every trader buys it at full worth with the game's Sell button)";
                else if (shared.m_questItem || !string.IsNullOrEmpty(shared.m_dlc))
                    not = "quest or DLC item";
                else if (category == null) not = "not an item to sell (" + shared.m_itemType + ")";
                else if (!allowed.Contains(category)) not = category + " not in Categories for sale";
                else if (equipment && !makeable.Contains(name) && !tradeOnly)
                    not = "gear that can't be crafted or bought";
                else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                    && !s_creatureDrops.Contains(name) && !sources.ContainsKey(name)
                    && !book.Made.ContainsKey(name) && !tradeOnly)
                {
                    // Trophy-type items that nothing drops are unused; Haldor shouldn't sell them.
                    not = "trophy no creature drops (an unused item)";
                    // Also logged, within the note cap, besides going into the left-out list.
                    PriceNote(name + ": left out, no creature drops it (an unused item)");
                }
                else if (!book.Tier.ContainsKey(name) || !book.Price.ContainsKey(name))
                {
                    // The book gave it no tier or no price, so there is nothing to sell it for.
                    not = "unknown origin (no recipe, drop, plant or trader found)";
                    // Only this reason is counted, for the summary line.
                    left++;
                }
                else if (book.TierSource[name] == "use" && !tradeOnly)
                    not = "origin unknown, only guessed from what it's used for (tier "
                        + book.Tier[name] + ")";
                // Left-out items go to the price file's second table, each with its reason.
                if (not != null)
                {
                    leftOut.Add(new KeyValuePair<string, string>(name, not));
                    continue;
                }

                // Both keys exist here, because the chain above leaves out any item missing from
                // book.Tier or book.Price.
                int tier = book.Tier[name];
                // The multiplier scales the book's price per item before the stack is chosen, so
                // it can change the stack size as well as the price.
                float unitPrice = book.Price[name] * multiplier;
                // StackFor picks how many come per purchase from the unit price and the max stack.
                // The purchase price is the unit price times that stack, rounded by
                // PriceBook.Round.
                int stack = PriceBook.StackFor(unitPrice, shared.m_maxStackSize);
                Trader.TradeItem trade = NewTrade(drop, stack, PriceBook.Round(unitPrice * stack));
                // A trade-only good unlocks with its trader's key when that key is set. Everything
                // else unlocks with its tier's boss key.
                string key = tradeOnly && !string.IsNullOrEmpty(traderItems[name].Key)
                    ? traderItems[name].Key : RequiredKey(tier);
                // GatherMinutes uses a fresh memo and no cap, so it gives the full time. Minutes
                // shares minutesMemo and is capped.
                items.Add(new StockItem { Trade = trade, Category = category, Tier = tier,
                    Prefab = name, Key = key,
                    SharedName = shared.m_name,
                    How = How(book, name, bests, tradeOnly ? traderItems[name] : null),
                    Source = Friendly(book, name, bests, tradeOnly ? traderItems[name] : null, prefabs),
                    Daily = Daily(book, name, bests),
                    Minutes = MinutesOf(book, name, minutesMemo, cap, 0),
                    GatherMinutes = MinutesOf(book, name, new Dictionary<string, float>(StringComparer.Ordinal), float.MaxValue, 0)
                });
            }

            // Own prices: prefab:amount:coins[:key], sold whatever else applies.
            foreach (string entry in WellStockedPlugin.ExtraItems.Value.Split(','))
            {
                // Each entry is prefab:amount:coins with an optional fourth part for the key.
                // Entries are skipped silently if they have too few parts, an unknown prefab,
                // numbers that don't parse, or an amount or price below one.
                string[] bits = entry.Trim().Split(':');
                if (bits.Length < 3 || !prefabs.TryGetValue(bits[0].Trim(), out ItemDrop drop)
                    || !int.TryParse(bits[1].Trim(), out int stack)
                    || !int.TryParse(bits[2].Trim(), out int coins)
                    || stack < 1 || coins < 1) continue;
                // A missing or zero max stack counts as one.
                int max = Math.Max(1, drop.m_itemData?.m_shared?.m_maxStackSize ?? 1);
                if (stack > max)
                {
                    // A purchase gives at most one stack: sell a full stack at the price per item as set.
                    int askedStack = stack, askedCoins = coins;
                    // Keeps the price per item as set. Asking 50 coins for 100 of an item that
                    // stacks to 50 gives round(50 × 50 / 100) = 25 coins for 50, and at least one
                    // coin is always charged.
                    coins = Math.Max(1, (int)Math.Round((double)coins * max / stack));
                    stack = max;
                    WellStockedPlugin.Log.LogWarning("Own prices: '" + entry.Trim() + "' gives " + askedStack
                        + " per purchase, but " + drop.name + " stacks to " + max
                        + " and a purchase gives at most one stack, so it's sold as "
                        + stack + " for " + coins + " (" + ((float)askedCoins / askedStack).ToString("0.##", CultureInfo.InvariantCulture)
                        + " each, as set).");
                }
                // Replaces whatever the item was sold as above.
                items.RemoveAll(s => s.Prefab == drop.name);
                // It's always sold, whichever categories are set.
                items.Add(new StockItem { Trade = NewTrade(drop, stack, coins), Category = Category(drop) ?? "Other",
                    Tier = 0, Prefab = drop.name, How = "Own prices setting",
                    Key = bits.Length > 3 ? bits[3].Trim() : "",
                    SharedName = drop.m_itemData?.m_shared?.m_name ?? "" });
            }

            // Sorted by tab order, then by tier, then by shown name ignoring case. Own prices
            // entries carry tier 0, so they lead their tab.
            items.Sort((a, b) =>
            {
                int order = Array.IndexOf(Categories, a.Category).CompareTo(Array.IndexOf(Categories, b.Category));
                if (order != 0) return order;
                order = a.Tier.CompareTo(b.Tier);
                return order != 0 ? order
                    : string.Compare(Localized(a.Trade.m_prefab), Localized(b.Trade.m_prefab), StringComparison.OrdinalIgnoreCase);
            });

            // One summary line: the total, the count per tab with empty tabs dropped, the
            // unknown-origin count and the price list's file name.
            FileLog.Info(WellStockedPlugin.Log, string.Format("Haldor's stock: {0} items ({1}); ",
                items.Count,
                string.Join(", ", Categories.Select(c => c + " " + items.Count(s => s.Category == c))
                    .Where(t => !t.EndsWith(" 0"))))
                + string.Format("{0} items left out because nothing tells where they come from. Price list: {1}.",
                left, Path.GetFileName(PriceListPath)));

            // Every requested key item is logged, sold or not, with why.
            LogKeyItems(items, keyNames, unknown, prefabs, excluded, allowed);

            // Written after sorting, so the file lists items in shop order.
            WritePriceList(items, leftOut, book);
            // This list is what Items caches, so any caller that changes it changes the cached
            // stock.
            return items;
        }

        /// <summary>
        /// One boss summon or key written from its entry, priced by KeyItems with the
        /// multiplier, one item per purchase.
        /// </summary>
        private static StockItem KeyStock(ItemDrop drop, string name, string category,
                                          PriceSettings settings, float multiplier)
        {
            // The entry gives the tier, the summon count and the source text. The price comes from
            // KeyItems.Unit and the same multiplier as regular goods.
            KeyItems.Info info = KeyItems.Known[name];
            float unitPrice = KeyItems.Unit(name, settings) * multiplier;
            // One item per purchase at the rounded unit price, unlocked by the boss key of the
            // entry's tier rather than by any trader key.
            return new StockItem
            {
                Trade = NewTrade(drop, 1, PriceBook.Round(unitPrice)),
                Category = category,
                Tier = info.Tier,
                Prefab = name,
                Key = RequiredKey(info.Tier),
                SharedName = drop.m_itemData.m_shared.m_name,
                How = KeyItems.How(name, settings),
                Source = info.Where + ". " + info.Use + ".",
                Daily = 0f,
                KeyItem = true,
                // What one summon takes, per restock.
                PerRestock = Math.Max(1, info.PerSummon)
            };
        }

        /// <summary>What 'Key items for sale' asked for and what became of each name.</summary>
        private static void LogKeyItems(List<StockItem> items, List<string> names, List<string> unknown,
                                        Dictionary<string, ItemDrop> prefabs, HashSet<string> excluded,
                                        HashSet<string> categories)
        {
            // Wrapped whole, so a failure here costs only a debug line and never the stock build
            // that calls it.
            try
            {
                // When nothing was requested and nothing is unknown, one line says no keys are for
                // sale, and no per-name lines follow.
                if (names.Count == 0 && unknown.Count == 0)
                {
                    FileLog.Info(WellStockedPlugin.Log, "Key items: 'Key items for sale' is empty, "
                        + "so no boss summons or keys are for sale (as before 1.2.0).");
                    return;
                }
                // Trader names are sorted so the log line reads the same each time.
                string traders = string.Join(", ", WellStockedPlugin.NameSet(WellStockedPlugin.Traders.Value)
                    .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToArray());
                // Where key items can be bought: nowhere when the mod is off or no traders are
                // set, otherwise the trader list.
                string where = !WellStockedPlugin.Enabled.Value ? "no trader (Sell more items is off)"
                               : traders.Length == 0 ? "no trader ('Traders with extra stock' is empty)" : traders;
                // This may be null before a world loads. The sold branch reports that case instead
                // of reading keys.
                ZoneSystem zone = ZoneSystem.instance;
                foreach (string name in names)
                {
                    // drop stays null when the prefab isn't in this game, and the name is then
                    // shown raw.
                    prefabs.TryGetValue(name, out ItemDrop drop);
                    string item = (drop != null ? Localized(drop) : name) + " (" + name + ")";
                    // The first stock entry for the prefab. A sold entry that isn't a key item is
                    // reported as Own prices selling it.
                    StockItem sold = items.FirstOrDefault(i => i.Prefab == name);
                    string outcome;
                    // Four outcomes, in order: sold as a key item, sold by Own prices, absent from
                    // the game, or left out with KeyItems' reason.
                    if (sold != null && sold.KeyItem)
                    {
                        // An empty key counts as already set. Otherwise the world's global key
                        // decides.
                        string set = zone == null ? "the world isn't loaded yet"
                            : string.IsNullOrEmpty(sold.Key) || zone.GetGlobalKey(sold.Key) ? "it is in this world" : "not yet in this world";
                        outcome = item + " on sale at " + where + " for " + sold.Trade.m_price + " coins each, "
                            + (WellStockedPlugin.LimitedStock.Value
                                ? sold.PerRestock + " per restock (one summon)"
                                : "always in stock (Limited stock is off)") + ", once " + sold.Key
                            + " is set (" + set + "), for every player whether they have held one or not (Unlock "
                            + WellStockedPlugin.Unlock.Value + " doesn't apply to key items); not on deals or in orders";
                    }
                    else if (sold != null)
                        outcome = item + ": 'Own prices' sells it instead, " + sold.Trade.m_stack + " for "
                            + sold.Trade.m_price + " coins" + (string.IsNullOrEmpty(sold.Key) ? "" : ", once " + sold.Key + " is set");
                    else if (drop == null)
                        outcome = item + ": not in this game, left out";
                    else
                    {
                        ItemDrop.ItemData.SharedData shared = drop.m_itemData?.m_shared;
                        // The same icon test as in Build, so WhyNot is asked the same question it
                        // was asked there.
                        bool iconed = shared != null && shared.m_icons != null && shared.m_icons.Length > 0;
                        // If WhyNot returns null for an item that still wasn't sold, the line says
                        // there is no known reason.
                        outcome = item + ": left out, " + (KeyItems.WhyNot(name, iconed, excluded, Category(drop), categories)
                            ?? "for no known reason");
                    }
                    FileLog.Info(WellStockedPlugin.Log, "Key items: " + outcome + ".");
                }
                // Names KeyItems doesn't recognize, each listed with every name it does know.
                foreach (string name in unknown)
                    FileLog.Info(WellStockedPlugin.Log, "Key items: '" + name
                        + "' in 'Key items for sale' isn't a boss summon or key WellStocked knows ("
                        + string.Join(", ", KeyItems.Known.Keys.ToArray())
                        + "), so it's left out; 'Own prices' can sell anything else.");
            }
            catch (Exception ex)
            {
                WellStockedPlugin.Log.LogDebug("Logging the key items failed: " + ex.Message);
            }
        }

        /// <summary>An item's rate of production: the gather time of the thing itself, or of the one it's made from.</summary>
        internal static float Daily(PriceBook book, string name,
                                    Dictionary<string, Origin> origins)
        {
            // A raw item with a positive gather time yields that many per 30-minute day, so a
            // 6-minute gather gives 5. Made items skip this even if they are timed.
            if (!book.Made.ContainsKey(name) && book.Timed.TryGetValue(name, out GatherTimes.Time t)
                && t.Minutes > 0f)
            {
                // Per day of 30 minutes.
                return 30f / t.Minutes;
            }
            // Otherwise the origin's average yield times a factor for its kind: 30 for plants, 12
            // for creatures and 15 for anything else. A plant that yields 2 gives 60.
            if (origins.TryGetValue(name, out Origin o) && o.Yield > 0f)
                return o.Yield * (o.Plant ? 30f : o.Creature ? 12f : 15f);
            // -1 marks a made item with no usable origin or time; 0 means nothing is known.
            return book.Made.ContainsKey(name) ? -1f : 0f;
        }

        /// <summary>A gatherable item's time in minutes: its own gather time, or the minutes of what it's made of.</summary>
        internal static float MinutesOf(PriceBook book, string name,
                                        Dictionary<string, float> memo, float cap, int depth)
        {
            // A memo hit ends the recursion, including the 0 placed below for an item that is
            // still being worked out.
            if (memo.TryGetValue(name, out float known)) return known;
            float result = 0f;
            // Set to 0 before recursing, so a recipe that leads back to this item reads 0 there
            // and the whole sum falls to 0 instead of looping.
            memo[name] = 0f;
            // A raw timed item takes its own time, clamped to 0 through cap. Made items never use
            // their own time.
            if (!book.Made.ContainsKey(name) && book.Timed.TryGetValue(name, out GatherTimes.Time t))
                result = Mathf.Clamp(t.Minutes, 0f, cap);
            else if (depth < 12 && book.Made.TryGetValue(name, out Way w) && w.Inputs.Count > 0)
            {
                // Made things: the minutes of what makes them, per item made. The depth cap
                // and the memo stop recipes that go round in circles.
                float sum = 0f;
                foreach (var input in w.Inputs)
                {
                    float m = MinutesOf(book, input.Key, memo, cap, depth + 1);
                    // One input with no known time makes the whole item unknown (0) rather than
                    // giving a partial sum.
                    if (m <= 0f) { sum = 0f; break; }
                    sum += m * input.Value;
                }
                // Per item made: 2 of an input at 3 minutes plus 1 at 4 minutes, making 2, gives
                // (6 + 4) / 2 = 5 minutes. An output amount of 0 divides by 1.
                result = sum / Math.Max(1, w.OutputAmount);
            }
            // Replaces the placeholder so later lookups skip the work. Callers that share a memo
            // also share the cap it was worked out with.
            memo[name] = result;
            return result;
        }

        /// <summary>
        /// The price list's How column: how the book worked the price out, in the order it prices
        /// by (a made item's way, a gathering time, a trader's own good, a fixed table price, a boss
        /// drop at the cap, the biome's tier price).
        /// </summary>
        private static string How(PriceBook book, string name, Dictionary<string, Origin> origins, TraderPrice trader)
        {
            // A missing price reads as 0, which only affects the text.
            book.Price.TryGetValue(name, out float price);
            if (book.Made.TryGetValue(name, out Way w))
            {
                // The markup is what the price is over the inputs' cost per item made.
                float cost = w.Inputs.Sum(i => book.Price.TryGetValue(i.Key, out float p) ? p * i.Value : 0f) / w.OutputAmount;
                return PriceBook.Describe(w)
                    + (cost > 0f ? ", " + PriceBook.N(price / cost) + " times what goes in" : "");
            }
            // Made items have already returned, so any gather time shown here is the item's own.
            if (book.Timed.TryGetValue(name, out GatherTimes.Time t))
                return "gathering time " + PriceBook.N(t.Minutes) + " min (" + t.How + ")";
            // trader is passed only for trade-only items; others with a trader price fall through.
            if (trader != null) return "one of " + trader.Trader + "'s own goods, " + PriceBook.N(trader.Unit) + " each";
            if (RawTable.Prices.ContainsKey(name)) return "fixed price of a rare item, " + PriceBook.N(price) + " each";
            // The tier reads 0 when the book has none.
            book.Tier.TryGetValue(name, out int tier);
            // Boss-sourced tiers are described with the longest-time setting, floored at one
            // minute as in Build.
            if (book.TierSource.TryGetValue(name, out string source) && source == "boss")
                return "boss drop, priced as the rarest things of biome " + tier + " (the "
                    + PriceBook.N(Math.Max(1f, WellStockedPlugin.LongestTime.Value)) + "-minute cap)";
            // Tier prices list only the factors the book recorded for the item, plus the best
            // origin's label when there is one.
            return "biome " + tier + " price"
                + (book.Rarity.TryGetValue(name, out float rarity) ? ", times " + PriceBook.N(rarity) + " for rarity" : "")
                + (book.Kind.TryGetValue(name, out float kind) ? ", times " + PriceBook.N(kind) + " for its kind" : "")
                + (origins.TryGetValue(name, out Origin origin) ? "; from " + origin.Label : "");
        }

        /// <summary>Where a raw item comes from, in one friendly line for its tooltip.</summary>
        private static string Friendly(PriceBook book, string name,
                                       Dictionary<string, Origin> origins, TraderPrice trader,
                                       Dictionary<string, ItemDrop> prefabs)
        {
            // Any failure is logged at debug level and gives an empty line rather than breaking
            // the build.
            try
            {
                // Trader goods win over recipes, and the witch's prefab name is replaced with a
                // readable one.
                if (trader != null)
                    return "One of " + (trader.Trader == "BogWitch" ? "the Bog Witch" : trader.Trader) + "'s own goods";
                if (book.Made.TryGetValue(name, out Way w) && w.Inputs.Count > 0)
                {
                    // Craft, and any kind not listed here, reads as Crafted from.
                    string how = w.Kind == WayKind.Smelt ? "Smelted from "
                        : w.Kind == WayKind.Cook ? "Cooked from "
                        : w.Kind == WayKind.Ferment ? "Fermented from "
                        : w.Kind == WayKind.Process ? "Made from "
                        : "Crafted from ";
                    // Each input shows as an amount and a localized name, falling back to the
                    // prefab name when it isn't a known item.
                    string needs = string.Join(", ", w.Inputs.Select(i =>
                        i.Value + " " + (prefabs.TryGetValue(i.Key, out ItemDrop d) ? Localized(d) : i.Key)));
                    return how + needs + (w.OutputAmount > 1 ? " (makes " + w.OutputAmount + ")" : "");
                }
                // The origin text that Source wrote, for gathered and dropped items.
                if (origins.TryGetValue(name, out Origin origin) && !string.IsNullOrEmpty(origin.Friendly))
                    return origin.Friendly;
            }
            catch (Exception ex)
            {
                WellStockedPlugin.Log.LogDebug("Describing where " + name + " comes from failed: " + ex.Message);
            }
            return "";
        }

        /// <summary>A biome bitmask as its names, or "most biomes" for five or more.</summary>
        internal static string BiomeNames(Heightmap.Biome biome)
        {
            List<string> names = new List<string>();
            Heightmap.Biome[] all = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest,
                Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
                Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands,
                Heightmap.Biome.DeepNorth };
            // Names follow this fixed order, not the bit order, and three get spaced spellings.
            // Swamp with Meadows gives "Meadows, Swamp".
            foreach (Heightmap.Biome b in all)
                if ((biome & b) != 0)
                    names.Add(b == Heightmap.Biome.BlackForest ? "Black Forest"
                        : b == Heightmap.Biome.AshLands ? "Ashlands"
                        : b == Heightmap.Biome.DeepNorth ? "Deep North" : b.ToString());
            // Five or more matched biomes collapse into one phrase; none gives an empty string.
            return names.Count < 5 ? string.Join(", ", names) : "most biomes";
        }

        /// <summary>The cheapest price per item any trader asks, or 0 if none sells it.</summary>
        internal static float TraderUnit(string prefab)
        {
            try
            {
                // Filled on the first call once the scene exists. Until then every price reads 0
                // and nothing is cached.
                if (s_traderUnits == null && ZNetScene.instance != null) s_traderUnits = TraderPrices();
                return s_traderUnits != null && s_traderUnits.TryGetValue(prefab, out TraderPrice p) ? p.Unit : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Cheapest price per item across every trader prefab in the game, leaving out
        /// goods sold under a buy key.
        /// </summary>
        private static Dictionary<string, TraderPrice> TraderPrices()
        {
            Dictionary<string, TraderPrice> prices = new Dictionary<string, TraderPrice>(StringComparer.Ordinal);
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                Trader trader = go != null ? go.GetComponent<Trader>() : null;
                if (trader == null || trader.m_items == null) continue;
                foreach (Trader.TradeItem trade in trader.m_items)
                {
                    // Skips empty entries, zero stacks or prices, and anything sold under a buy
                    // key.
                    if (trade == null || trade.m_prefab == null || trade.m_stack < 1 || trade.m_price < 1
                        || !string.IsNullOrEmpty(trade.m_buyKey)) continue;
                    // Price per item: 30 coins for a stack of 10 is 3.
                    float unit = (float)trade.m_price / trade.m_stack;
                    string prefab = trade.m_prefab.gameObject.name;
                    // Only a strictly lower price replaces the stored one, so on a tie the trader
                    // met first keeps it, along with its key and name.
                    if (!prices.TryGetValue(prefab, out TraderPrice existing) || unit < existing.Unit)
                        // With the key that unlocks it at that trader.
                        prices[prefab] = new TraderPrice { Unit = unit, Key = trade.m_requiredGlobalKey ?? "", Trader = go.name };
                }
            }
            return prices;
        }

        /// <summary>The best origin: not scarce first, then the lowest tier, then the highest yield.</summary>
        private static Origin Best(List<Origin> list)
        {
            // Only a non-weak source replaces a weak one, never the reverse. Within the same
            // weakness a lower tier wins, then a higher yield, and full ties keep the earlier
            // source. Returns null only for an empty list.
            Origin best = null;
            foreach (Origin o in list)
                if (best == null) best = o;
                else if (o.Weak != best.Weak) { if (!o.Weak) best = o; }
                else if (o.Tier < best.Tier || (o.Tier == best.Tier && o.Yield > best.Yield)) best = o;
            return best;
        }

        /// <summary>Every recipe and every smelt/cook/ferment conversion in the game as a way to make something.</summary>
        private static List<Way> Ways(ObjectDB db)
        {
            List<Way> ways = new List<Way>();
            foreach (Recipe recipe in db.m_recipes)
            {
                // Disabled recipes, upgrade-only recipes and recipes with no resources make
                // nothing new.
                if (recipe == null || recipe.m_item == null || !recipe.m_enabled
                    || recipe.m_resources == null || recipe.m_noCraftOnlyUpgrade) continue;
                string output = recipe.m_item.gameObject.name;
                // Upgrade-only materials don't count toward the first craft.
                List<Piece.Requirement> needs = recipe.m_resources.Where(
                    q => q != null && q.m_resItem != null && !q.m_upgraderResource && q.m_amount > 0).ToList();
                // When any one ingredient is enough, each ingredient becomes its own way with a
                // single input.
                if (recipe.m_requireOnlyOneIngredient)
                    foreach (Piece.Requirement need in needs)
                        ways.Add(new Way(output, recipe.m_amount, WayKind.Craft)
                            .In(need.m_resItem.gameObject.name, need.m_amount));
                else
                {
                    Way way = new Way(output, recipe.m_amount, WayKind.Craft);
                    foreach (Piece.Requirement need in needs)
                        way.In(need.m_resItem.gameObject.name, need.m_amount);
                    // A recipe that needs only upgrade materials adds no way.
                    if (way.Inputs.Count > 0) ways.Add(way);
                }
            }
            // Station conversions come from components on scene prefabs. Each conversion is one
            // way, with one input making one output unless the station says otherwise.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                Smelter smelter = go.GetComponent<Smelter>();
                if (smelter != null && smelter.m_conversion != null)
                {
                    // A smelter with a fuel item counts as smelting and adds that fuel as an
                    // input. Without one, its conversions count as plain processing.
                    string fuel = smelter.m_fuelItem != null ? smelter.m_fuelItem.gameObject.name : null;
                    foreach (Smelter.ItemConversion c in smelter.m_conversion)
                    {
                        if (c == null || c.m_from == null || c.m_to == null) continue;
                        // m_fuelPerProduct is the fuel one product uses.
                        Way way = new Way(c.m_to.gameObject.name, 1, fuel != null ? WayKind.Smelt : WayKind.Process)
                                      .In(c.m_from.gameObject.name, 1);
                        // At least one fuel per product.
                        if (fuel != null) way.In(fuel, Mathf.Max(1, smelter.m_fuelPerProduct));
                        ways.Add(way);
                    }
                }
                CookingStation station = go.GetComponent<CookingStation>();
                if (station != null && station.m_conversion != null)
                    foreach (CookingStation.ItemConversion c in station.m_conversion)
                        if (c != null && c.m_from != null && c.m_to != null)
                            ways.Add(new Way(c.m_to.gameObject.name, 1, WayKind.Cook).In(c.m_from.gameObject.name, 1));
                // Fermenter ways make m_producedItems items from one input.
                Fermenter fermenter = go.GetComponent<Fermenter>();
                if (fermenter != null && fermenter.m_conversion != null)
                    foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                        if (c != null && c.m_from != null && c.m_to != null)
                            ways.Add(new Way(c.m_to.gameObject.name, c.m_producedItems, WayKind.Ferment)
                                .In(c.m_from.gameObject.name, 1));
            }
            return ways;
        }

        /// <summary>Where every item in the world comes from, with the biome's tier.</summary>
        private static Dictionary<string, List<Origin>> Origins(Dictionary<string, ItemDrop> items)
        {
            Dictionary<string, List<Origin>> origins = new Dictionary<string, List<Origin>>(StringComparer.Ordinal);

            // Every spawn list the world has: the ZoneSystem keeps customized copies, Resources holds the rest.
            try
            {
                // A set, so a list found both on the zone controller and among the loaded assets
                // is read only once.
                HashSet<SpawnSystemList> lists = new HashSet<SpawnSystemList>();
                SpawnSystem system = ZNetScene.instance.GetPrefab("_ZoneCtrl")?.GetComponent<SpawnSystem>();
                if (system != null && system.m_spawnLists != null)
                    foreach (SpawnSystemList list in system.m_spawnLists)
                        if (list != null) lists.Add(list);
                foreach (SpawnSystemList list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                    if (list != null) lists.Add(list);
                // Only enabled spawners count. Those that need a persistent event are marked
                // event-only, which makes them weak.
                foreach (SpawnSystemList list in lists)
                {
                    if (list.m_spawners == null) continue;
                    foreach (SpawnSystem.SpawnData spawner in list.m_spawners)
                        if (spawner != null && spawner.m_enabled && !spawner.m_devDisabled)
                            Source(origins, items, spawner.m_prefab, spawner.m_biome,
                                   spawner.m_requiredGlobalKey, !string.IsNullOrEmpty(spawner.m_requiredPersistentEvent));
                }
            }
            catch (Exception ex)
            {
                // The vegetation below is still read after this failure.
                WellStockedPlugin.Log.LogWarning("Reading the spawn lists failed: " + ex.Message);
            }

            // Vegetation placed in the world.
            try
            {
                // Vegetation has no key or event, so its tier comes from its biome alone.
                if (ZoneSystem.instance != null && ZoneSystem.instance.m_vegetation != null)
                    foreach (ZoneSystem.ZoneVegetation plant in ZoneSystem.instance.m_vegetation)
                        if (plant != null && plant.m_enable)
                            Source(origins, items, plant.m_prefab, plant.m_biome, null, false);
            }
            catch (Exception ex)
            {
                WellStockedPlugin.Log.LogWarning("Reading the world's vegetation failed: " + ex.Message);
            }
            return origins;
        }

        private static void Source(Dictionary<string, List<Origin>> origins, Dictionary<string, ItemDrop> items,
                                   GameObject go, Heightmap.Biome biome, string key, bool eventOnly)
        {
            // A key can raise the tier above the biome's: a Meadows spawner that needs
            // defeated_bonemass is tier 4. With no matching biome and no key the tier is 0, and
            // the source is ignored.
            int tier = Math.Max(TierOf(biome), KeyTier(key));
            if (go == null || tier < 1) return;
            Character creature = go.GetComponent<Character>();
            if (creature != null && creature.m_boss) return; // boss drops are priced apart
            // Weak if only during an event or spread over four or more biomes.
            bool weak = eventOnly || BiomeCount(biome) >= 4;
            // Label feeds the price list's How column; friendly feeds the tooltip.
            string label = go.name + " in " + biome.ToString().Replace(", ", "+")
                           + (string.IsNullOrEmpty(key) ? "" : " after " + key) + (eventOnly ? " during an event" : "");
            string where = BiomeNames(biome);
            string friendly = creature != null ? "Dropped by " + Localize(creature.m_name) + (where.Length > 0 ? " (" + where + ")" : "")
                : go.GetComponent<Pickable>() != null ? "Picked in " + where : "Found in " + where;
            List<Found> found = new List<Found>();
            // DropsOf gives the prefab itself, if it is an item, and everything it drops or breaks
            // into.
            DropsOf(go, 0, found);
            foreach (var drop in found)
            {
                // Drops that aren't item prefabs are skipped, so origins only holds names that
                // Build knows as items.
                if (!items.ContainsKey(drop.Item)) continue;
                if (!origins.TryGetValue(drop.Item, out List<Origin> list))
                    origins[drop.Item] = list = new List<Origin>();
                list.Add(new Origin { Tier = tier, Weak = weak, Yield = drop.Amount,
                                      Plant = drop.Plant, Creature = creature != null,
                                      Label = label, Friendly = friendly });
            }
        }

        private static int TierOf(Heightmap.Biome biome)
        {
            // The lowest tier among the biomes in the mask: Swamp with Mountain gives 3, and a
            // mask that matches none gives 0.
            int tier = 0;
            foreach (KeyValuePair<Heightmap.Biome, int> pair in BiomeTier)
                if ((biome & pair.Key) != 0 && (tier == 0 || pair.Value < tier)) tier = pair.Value;
            return tier;
        }

        private static int BiomeCount(Heightmap.Biome biome)
        {
            int count = 0;
            // Counts every biome in the table, Ocean included, so Meadows, Black Forest, Swamp and
            // Ocean together already make four, which is weak.
            foreach (KeyValuePair<Heightmap.Biome, int> pair in BiomeTier)
                if ((biome & pair.Key) != 0) count++;
            return count;
        }

        /// <summary>
        /// One drop found: its prefab name, its average amount per source, and whether it came from
        /// a plant.
        /// </summary>
        private struct Found
        {
            public string Item; public float Amount; public bool Plant;

            public Found(string item, float amount, bool plant)
            {
                Item = item;
                Amount = amount;
                Plant = plant;
            }
        }

        /// <summary>Everything a prefab drops, with its average amount of each.</summary>
        private static void DropsOf(GameObject go, int depth, List<Found> found)
        {
            // The depth limit stops tree, log and debris chains after three steps down.
            if (go == null || depth > 3) return;
            // A prefab that is itself an item counts as one of itself.
            if (go.GetComponent<ItemDrop>() != null) found.Add(new Found { Item = go.name, Amount = 1f });
            CharacterDrop creature = go.GetComponent<CharacterDrop>();
            // Each creature drop averages its min and max, then multiplies by its chance capped at
            // 1. 1 to 3 at 50% gives 2 × 0.5 = 1. Min and max both 0 still give 0.5, and a chance
            // of 0 or less counts as certain.
            if (creature != null && creature.m_drops != null)
                foreach (CharacterDrop.Drop drop in creature.m_drops)
                    if (drop != null && drop.m_prefab != null)
                        found.Add(new Found { Item = drop.m_prefab.gameObject.name,
                            Amount = Mathf.Max(1, drop.m_amountMin + drop.m_amountMax) * 0.5f
                                     * (drop.m_chance > 0f ? Mathf.Min(1f, drop.m_chance) : 1f) });
            Pickable pick = go.GetComponent<Pickable>();
            if (pick != null)
            {
                // Respawning or harvestable pickables count as plants.
                bool plant = pick.m_respawnTimeMinutes > 0 || pick.m_harvestable;
                // The pickable's main item, at least one.
                if (pick.m_itemPrefab != null)
                    found.Add(new Found { Item = pick.m_itemPrefab.gameObject.name, Amount = Mathf.Max(1, pick.m_amount), Plant = plant });
                Table(pick.m_extraDrops, found, plant);
            }
            MineRock5 rock = go.GetComponent<MineRock5>();
            if (rock != null) Table(rock.m_dropItems, found, false);
            MineRock simple = go.GetComponent<MineRock>();
            if (simple != null) Table(simple.m_dropItems, found, false);
            DropOnDestroyed destroyableDrops = go.GetComponent<DropOnDestroyed>();
            if (destroyableDrops != null) Table(destroyableDrops.m_dropWhenDestroyed, found, false);
            TreeBase tree = go.GetComponent<TreeBase>();
            if (tree != null)
            {
                Table(tree.m_dropWhenDestroyed, found, false);
                // A tree gives its own table and then everything its log breaks into, one level
                // deeper.
                DropsOf(tree.m_logPrefab, depth + 1, found);
            }
            TreeLog log = go.GetComponent<TreeLog>();
            if (log != null)
            {
                Table(log.m_dropWhenDestroyed, found, false);
                DropsOf(log.m_subLogPrefab, depth + 1, found);
            }
            Destructible destructible = go.GetComponent<Destructible>();
            // What spawns when it's broken apart.
            if (destructible != null && destructible.m_spawnWhenDestroyed != null)
                DropsOf(destructible.m_spawnWhenDestroyed, depth + 1, found);
        }

        private static void Table(DropTable table, List<Found> found, bool plant)
        {
            // An empty or missing table adds nothing.
            if (table == null || table.m_drops == null || table.m_drops.Count == 0) return;
            float weight = 0f;
            // Total weight, with negative weights ignored.
            foreach (DropTable.DropData drop in table.m_drops) weight += Mathf.Max(0f, drop.m_weight);
            // Expected number of picks: the average of dropMin and dropMax times the table's
            // chance, so 1 to 2 picks that always happen give 1.5.
            float chance = Mathf.Max(1, table.m_dropMin + table.m_dropMax) * 0.5f
                           * (table.m_dropChance > 0f ? Mathf.Min(1f, table.m_dropChance) : 1f);
            foreach (DropTable.DropData drop in table.m_drops)
            {
                if (drop.m_item == null) continue;
                // Each drop's share of the weight, or an even share when all the weights are 0.
                float share = weight > 0f ? Mathf.Max(0f, drop.m_weight) / weight : 1f / table.m_drops.Count;
                float stack = Mathf.Max(1, drop.m_stackMin + drop.m_stackMax) * 0.5f;
                // Amount per source is picks × share × average stack. With a weight of 3 out of 4
                // and stacks of 2 to 4, that is 1.5 × 0.75 × 3 = 3.375.
                found.Add(new Found { Item = drop.m_item.gameObject.name, Amount = chance * share * stack, Plant = plant });
            }
        }

        /// <summary>Every boss's drops, with the tier of the boss that drops them.</summary>
        private static HashSet<string> BossDrops(out Dictionary<string, int> tiers)
        {
            HashSet<string> bossDrops = new HashSet<string>(StringComparer.Ordinal);
            tiers = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> drops = new HashSet<string>(StringComparer.Ordinal);
            List<string> log = new List<string>();
            // One pass over the scene prefabs collects every creature's drops and, for bosses,
            // their drops with a tier.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                CharacterDrop character = go != null ? go.GetComponent<CharacterDrop>() : null;
                if (character != null && character.m_drops != null)
                    foreach (CharacterDrop.Drop drop in character.m_drops)
                        if (drop != null && drop.m_prefab != null)
                            drops.Add(drop.m_prefab.gameObject.name);
                Character boss = go != null ? go.GetComponent<Character>() : null;
                if (boss == null || !boss.m_boss) continue;
                log.Add(go.name + (string.IsNullOrEmpty(boss.m_defeatSetGlobalKey) ? "" : " (" + boss.m_defeatSetGlobalKey + ")"));
                // The tier comes from the boss's defeat key. Bosses without one stay at tier 0,
                // and their drops get no tier entry.
                int tier = KeyTier(boss.m_defeatSetGlobalKey);
                // This key isn't in the boss order; it counts as the last tier.
                if (tier == 0 && string.Equals(boss.m_defeatSetGlobalKey, "defeated_frozenking_p3", StringComparison.OrdinalIgnoreCase))
                    tier = 8;
                if (character == null || character.m_drops == null) continue;
                foreach (CharacterDrop.Drop drop in character.m_drops)
                {
                    if (drop == null || drop.m_prefab == null) continue;
                    bossDrops.Add(drop.m_prefab.gameObject.name);
                    // A drop shared by several bosses keeps the lowest boss tier.
                    if (tier > 0 && (!tiers.TryGetValue(drop.m_prefab.gameObject.name, out int known) || tier < known))
                        tiers[drop.m_prefab.gameObject.name] = tier;
                }
            }
            // Replaces the shared creature-drop set that Build's trophy check reads.
            s_creatureDrops = drops;
            WellStockedPlugin.Log.LogDebug("Bosses: " + string.Join(", ", log));
            return bossDrops;
        }

        internal static void PriceNote(string text)
        {
            // With the cap at 30, calls 1 to 30 log their text, call 31 logs one line saying the
            // rest are left out, and every later call returns here without counting further.
            if (s_priceNotes > PriceNotesMost) return;
            int n = s_priceNotes++;
            if (n < PriceNotesMost) FileLog.Info(WellStockedPlugin.Log, "Prices: " + text);
            else if (n == PriceNotesMost)
                FileLog.Info(WellStockedPlugin.Log, "Prices: more price notes left out "
                    + "(the first " + PriceNotesMost + " per game are logged).");
        }

        /// <summary>The tab an item sells under, or null if it isn't something Haldor sells at all.</summary>
        internal static string Category(ItemDrop drop)
        {
            if (drop == null) return null;
            string prefab = drop.gameObject.name;
            // Cached results are returned as they are, null included.
            if (s_categoryCache.TryGetValue(prefab, out string cached)) return cached;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData?.m_shared;
            string category = null;
            if (shared != null) switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Fish:
                    // Fish sell as materials. Material items that Seeds lists go under Seeds
                    // instead.
                    category = Seeds().Contains(prefab) ? "Seeds" : "Materials"; break;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Consumables that give health or stamina are food; the rest are meads.
                    category = shared.m_food > 0f || shared.m_foodStamina > 0f ? "Food" : "Meads"; break;
                case ItemDrop.ItemData.ItemType.Ammo:
                    category = "Ammo"; break;
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    // Materials when the raw table knows them, Ammo otherwise.
                    category = RawTable.Tiers.ContainsKey(prefab) ? "Materials" : "Ammo";
                    // Noted when the item is classified, which the cache limits to once until
                    // Invalidate.
                    if (category == "Materials")
                        PriceNote(prefab + ": bait-type item (AmmoNonEquipable) that's a raw material, listed under Materials");
                    break;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Anything that uses the pickaxe skill goes under Tools. Item types not listed
                    // in this switch leave the category null.
                    category = shared.m_skillType == Skills.SkillType.Pickaxes ? "Tools" : "Weapons"; break;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    category = "Armor"; break;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    category = "Tools"; break;
                case ItemDrop.ItemData.ItemType.Trophy:
                    category = "Trophies"; break;
                case ItemDrop.ItemData.ItemType.Misc:
                    category = "Other"; break;
            }
            s_categoryCache[prefab] = category;
            return category;
        }

        /// <summary>
        /// What plants are grown from: the resources of plantable pieces in any build
        /// table but the Hammer's that no recipe or conversion uses.
        /// </summary>
        private static HashSet<string> Seeds()
        {
            if (s_seeds != null) return s_seeds;
            HashSet<string> seeds = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                ObjectDB db = ObjectDB.instance;
                HashSet<string> ingredients = new HashSet<string>(StringComparer.Ordinal);
                // Anything a recipe or conversion uses counts as an ingredient and so is not a
                // seed, even if it is planted.
                foreach (Way w in Ways(db))
                    foreach (KeyValuePair<string, int> need in w.Inputs) ingredients.Add(need.Key);
                foreach (GameObject prefab in db.m_items)
                {
                    PieceTable table = (prefab != null ? prefab.GetComponent<ItemDrop>() : null)?.m_itemData?.m_shared?.m_buildPieces;
                    // The Hammer's build table is skipped by its prefab name.
                    if (table == null || table.m_pieces == null || prefab.name == "Hammer") continue;
                    foreach (GameObject piece in table.m_pieces)
                    {
                        Piece built = piece != null ? piece.GetComponent<Piece>() : null;
                        if (built == null || built.m_resources == null) continue;
                        // Only pieces with a Plant component count.
                        if (piece.GetComponent<Plant>() == null) continue;
                        foreach (Piece.Requirement need in built.m_resources)
                            if (need != null && need.m_resItem != null && !ingredients.Contains(need.m_resItem.gameObject.name))
                                seeds.Add(need.m_resItem.gameObject.name);
                    }
                }
            }
            catch (Exception ex)
            {
                WellStockedPlugin.Log.LogDebug("Finding seeds failed: " + ex.Message);
            }
            // The set is cached even when it is empty or partial after a failure, until
            // Invalidate.
            return s_seeds = seeds;
        }

        /// <summary>An item's name translated for the language it's shown in.</summary>
        private static string Localize(string text) => Localization.instance == null || string.IsNullOrEmpty(text) ? text ?? ""
            : Localization.instance.Localize(text);

        /// <summary>
        /// Gives an empty name when the drop, its data or its name is missing.
        /// </summary>
        internal static string Localized(ItemDrop drop) => Localize(drop?.m_itemData?.m_shared?.m_name ?? "");

        /// <summary>
        /// Kept in the BepInEx config folder, next to the mod's config file.
        /// </summary>
        internal static string PriceListPath => Path.Combine(Paths.ConfigPath, "sylero.WellStocked.prices.txt");

        private static void WritePriceList(List<StockItem> list,
                                           List<KeyValuePair<string, string>> leftOut,
                                           PriceBook book)
        {
            try
            {
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                text.AppendLine("# Haldor's stock from WellStocked " + WellStockedPlugin.Version + " (written each time it's built; change prices in sylero.WellStocked.cfg).");
                text.AppendLine("# Price growth per biome " + WellStockedPlugin.PriceGrowth.Value + ", price multiplier " + WellStockedPlugin.PriceMultiplier.Value + ".");
                text.AppendLine("# Unlock " + WellStockedPlugin.Unlock.Value + ": the boss column counts when unlocking by bosses; when unlocking by held or known items, each player sees what they've found.");
                text.AppendLine("# Minutes: of gathering for one (what it's made of, for made things). Stock: how many the trader has per restock with Limited stock on.");
                text.AppendLine("# Category | Item | Prefab | Biome tier | Boss | Amount | Price | Each | Minutes | Stock | How");
                foreach (StockItem item in list)
                {
                    // Shop.LimitFor gives a negative number for items with no restock limit, and
                    // those show as -.
                    int limit = Shop.LimitFor(item);
                    // Stock in items: the restock limit times the amount per purchase.
                    string stock = limit < 0 ? "-"
                        : (limit * Mathf.Max(1, item.Trade.m_stack)).ToString();
                    // Minutes under 10 keep two decimals and the rest keep one; 0 shows as -.
                    string minutes = item.Minutes > 0f ? item.Minutes.ToString(item.Minutes < 10f ? "0.##" : "0.#", CultureInfo.InvariantCulture) : "-";
                    // The Each column is the purchase price divided by the stack, to one decimal.
                    text.AppendLine($"{item.Category} | {Localized(item.Trade.m_prefab)} | {item.Prefab} | {item.Tier} | {(string.IsNullOrEmpty(item.Key) ? "-" : item.Key)} | {item.Trade.m_stack} | {item.Trade.m_price} | {(float)item.Trade.m_price / Mathf.Max(1, item.Trade.m_stack):0.#} | {minutes} | {stock} | {item.How}");
                }
                text.AppendLine();
                text.AppendLine("# Left out | Item | Prefab | Why");
                // Left-out items are grouped by reason, then ordered by prefab.
                foreach (KeyValuePair<string, string> pair in leftOut.OrderBy(p => p.Value).ThenBy(p => p.Key))
                {
                    // The localized name is empty when the prefab can't be found again.
                    ItemDrop drop = ObjectDB.instance.GetItemPrefab(pair.Key)?.GetComponent<ItemDrop>();
                    text.AppendLine($"Left out | {Localized(drop)} | {pair.Key} | {pair.Value}");
                }
                // Overwrites the file on every build. Write failures go only to the debug log.
                File.WriteAllText(PriceListPath, text.ToString());
            }
            catch (Exception ex)
            {
                WellStockedPlugin.Log.LogDebug("Writing the price list failed: " + ex.Message);
            }
        }
    }
}
