using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace WellStocked
{
    /// <summary>
    ///     Buying, selling, order deliveries, services, and the names for all of them.
    /// </summary>
    static class Shop
    {
        // What each line on screen is, so it can be found again when clicked.
        static readonly Dictionary<Trader.TradeItem, Row> s_rows = new Dictionary<Trader.TradeItem, Row>();

        // Lines made here, by key, reused on every redraw.
        static readonly Dictionary<string, Trader.TradeItem> s_made = new Dictionary<string, Trader.TradeItem>();

        // Localized names, by the game's name key.
        static readonly Dictionary<string, string> s_names = new Dictionary<string, string>(StringComparer.Ordinal);

        // What the real traders' lists ask, by trader name (case-insensitive),
        // then by item, at the best value per unit.
        static readonly Dictionary<string, Dictionary<string, Asked>> s_asked =
            new Dictionary<string, Dictionary<string, Asked>>(StringComparer.OrdinalIgnoreCase);
        static int s_askedDay = int.MinValue;
        static int s_askedStock = -1;
        static int s_askedOurs = -1;
        static int s_ourVersion = -1;

        // A trader's ask: its price per unit, and who it is for.
        internal sealed class Asked
        {
            public float Unit;
            public string Trader;

            // On the trader's own list, rather than added by another mod.
            public bool Own;
        }

        // Lines shown once each in the log, with a cap per kind.
        static readonly Dictionary<string, int> s_notes = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly HashSet<string> s_noted = new HashSet<string>(StringComparer.Ordinal);
        const int MostNotes = 20;

        internal static readonly AccessTools.FieldRef<StoreGui, Trader> TraderField =
            AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
        internal static readonly AccessTools.FieldRef<StoreGui, Trader.TradeItem> SelectedField =
            AccessTools.FieldRefAccess<StoreGui, Trader.TradeItem>("m_selectedItem");

        static bool s_drawing;               // turned on by Drawing() before the game's own redraw
        static Trader s_drawnFor;            // the trader the copy below is for
        static List<Trader.TradeItem> s_drawn;

        // Tab counts ask for the whole list with the tab filter off, which is
        // their only way to count. Those calls pass through untouched and are
        // not recorded, so the copy of the current tab holds.
        internal static bool CountingAll;

        // The tab being shown, and the search text.
        internal static ShopMode Mode = ShopMode.Buy;
        internal static string Search = "";

        internal const string UntilRestock = "until tomorrow";
        internal const string DealsTab = "Deals";

        // The day's deals, for one trader at a time.
        static string s_dealTrader;
        static List<KeyValuePair<StockItem, Market.Deal>> s_deals;
        static int s_dealDay = -1;
        static int s_dealVersion = -1;

        /// <summary>
        ///     The trader the shop window is open for, or null.
        /// </summary>
        internal static Trader TraderOf(StoreGui gui)
        {
            return gui == null ? null : TraderField(gui);
        }

        internal static Row RowOf(Trader.TradeItem t)
        {
            Row row;
            return t != null && s_rows.TryGetValue(t, out row) ? row : null;
        }

        /// <summary>
        ///     Whether any shop window is open.
        /// </summary>
        internal static bool Open(StoreGui gui)
        {
            // Not just the menu: the panel has to be showing, and for a trader.
            return gui != null && gui.m_rootPanel != null && gui.m_rootPanel.activeSelf &&
                   TraderOf(gui) != null;
        }

        // Whether the shop is open with exactly this trader - the one test that
        // says the window on screen belongs to the trader we were asked about.
        internal static bool Showing(Trader trader)
        {
            StoreGui gui = StoreGui.instance;
            return trader != null && Open(gui) && TraderOf(gui) == trader;
        }

        /// <summary>
        ///     The real trader this is, by its name in the game ("Haldor").
        /// </summary>
        internal static string TraderName(Trader trader)
        {
            return trader == null ? "" : Utils.GetPrefabName(trader.gameObject);
        }

        /// <summary>
        ///     Whether this window belongs to a trader WellStocked stocks.
        /// </summary>
        internal static bool Stocks(Trader trader)
        {
            return trader != null && WellStockedPlugin.Enabled.Value &&
                   WellStockedPlugin.NameSet(WellStockedPlugin.Traders.Value).Contains(TraderName(trader));
        }

        /// <summary>
        ///     Whether this window belongs to one of the traders the extra tabs (sell, orders) go at.
        /// </summary>
        internal static bool HasExtras(Trader trader)
        {
            return trader != null && WellStockedPlugin.NameSet(WellStockedPlugin.ExtraTraders.Value)
                                                      .Contains(TraderName(trader));
        }

        /// <summary>
        /// Whether a tab is offered at this trader, which keeps the window down
        /// to the tabs there is something on.
        /// </summary>
        internal static bool ModeAvailable(Trader trader, ShopMode mode)
        {
            switch (mode)
            {
                case ShopMode.Buy: return true;
                case ShopMode.Sell: return HasExtras(trader) && WellStockedPlugin.SellTab.Value;
                case ShopMode.Orders: return HasExtras(trader) && (WellStockedPlugin.OrdersPerDay.Value > 0 ||
                    WellStockedPlugin.BigOrders.Value > 0) && Stock.Items != null && Stock.Items.Count > 0;
                case ShopMode.Services: return HasExtras(trader) && WellStockedPlugin.ServicesOn.Value &&
                    Services.For(TraderName(trader)).Count > 0;
                default: return false;
            }
        }

        // The shares paid for selling and for orders, kept safe against the
        // deal discount.
        internal static float SellShare { get { return Market.SafeShare(WellStockedPlugin.SellRatio.Value, DealCap); } }
        internal static float OrderShare { get { return Market.SafeShare(WellStockedPlugin.OrderPay.Value, DealCap); } }

        // A big order that may never be sold out pays like any other order; one
        // that was meant to be sold out may pay more, capped against its own haul.
        internal static float BigShare
        {
            get
            {
                return WellStockedPlugin.NotSoldWhileWanted.Value
                    ? Math.Max(0.01f, WellStockedPlugin.BigOrderPay.Value)
                    : Market.SafeShare(WellStockedPlugin.BigOrderPay.Value, DealCap);
            }
        }

        // The discount deals can give, or none when deals are off.
        static int DealCap
        {
            get { return WellStockedPlugin.DealsPerDay.Value > 0 ? WellStockedPlugin.DealDiscount.Value : 0; }
        }

        static readonly Func<Trader.TradeItem, string> PrefabOf =
            t => t.m_prefab != null ? t.m_prefab.gameObject.name : null;

        /// <summary>
        /// The biggest stack of an entry's item, or 1 when it is not known.
        /// </summary>
        static readonly Func<Trader.TradeItem, int> MaxStackOf =
            t => t.m_prefab != null && t.m_prefab.m_itemData != null && t.m_prefab.m_itemData.m_shared != null
                ? t.m_prefab.m_itemData.m_shared.m_maxStackSize : 1;

        /// <summary>
        ///     The next call for the trader's list is the game's own redraw.
        /// </summary>
        internal static void Drawing()
        {
            s_drawing = true;
        }

        /// <summary>
        ///     Drops the copy of what is on screen, so the next call builds it again.
        /// </summary>
        internal static void Forget()
        {
            s_drawn = null;
            s_drawnFor = null;
            s_deals = null;
        }

        internal static void Reset()
        {
            s_rows.Clear();
            s_made.Clear();
            s_names.Clear();
            s_copies.Clear();
            s_copySet.Clear();
            Forget();
        }

        /// <summary>
        ///     What a trader's list holds: our prices and stock added, and for
        ///     the open window the current tab, filtered and sorted.
        /// </summary>
        internal static void Available(Trader trader, ref List<Trader.TradeItem> result)
        {
            if (result == null || trader == null)
            {
                return;
            }

            // While ReadTraders probes, the list is only recorded, never filtered or stocked, so
            // what is noted is what the trader itself asks plus other mods' goods at our price.
            if (s_probing)
            {
                OtherPrices(trader, ref result);
                Record(trader, result);
                return;
            }

            // A list asked for without the window open for this trader (a probe by the game,
            // another mod) gets prices and stock but no rows, tabs or search, since those belong
            // to the window only.
            if (!Showing(trader))
            {
                OtherPrices(trader, ref result);
                if (Stocks(trader))
                {
                    AddStock(trader, result, false);
                }

                return;
            }

            // Inside a redraw cycle the game asks for the list more than once; only a call outside
            // Drawing() and outside tab counting, for the same trader, may reuse the copy, so
            // every click and hover sees the lines the last redraw built.
            if (!s_drawing && !CountingAll && s_drawn != null && s_drawnFor == trader)
            {
                result = new List<Trader.TradeItem>(s_drawn);
                return;
            }

            // Other mods' goods are repriced before recording, so what is recorded as asked is the
            // price the player will really see.
            OtherPrices(trader, ref result);
            if (s_drawing && !CountingAll)
            {
                Record(trader, result);
            }

            List<Trader.TradeItem> shown;
            switch (Mode)
            {
                case ShopMode.Sell:
                    shown = SellList(trader);
                    break;
                case ShopMode.Orders:
                    shown = OrderList(trader);
                    break;
                case ShopMode.Services:
                    shown = ServiceList(trader);
                    break;
                default:
                    shown = new List<Trader.TradeItem>(result);
                    if (Stocks(trader))
                    {
                        AddStock(trader, shown, true);
                    }

                    LimitOthers(trader, shown);
                    break;
            }

            if (Mode == ShopMode.Buy || Mode == ShopMode.Sell)
            {
                Filter(shown);
                Sort(shown);
                if (Mode == ShopMode.Sell)
                {
                    // Valuables first.
                    StableSort(shown, (a, b) =>
                    {
                        int x = RowOf(a) != null && RowOf(a).Valuable ? 0 : 1;
                        int y = RowOf(b) != null && RowOf(b).Valuable ? 0 : 1;
                        return x.CompareTo(y);
                    });
                }
            }
            else if (!string.IsNullOrEmpty(Search))
            {
                shown.RemoveAll(t => !Market.Matches(NameOf(t), Search));
            }

            // Only the game's own redraw replaces the copy, and it turns s_drawing off again so
            // the next call is served from the copy.
            if (s_drawing && !CountingAll)
            {
                s_drawing = false;
                s_drawn = shown;
                s_drawnFor = trader;
            }

            // A fresh list each time, so the caller can change it without touching the kept copy.
            result = new List<Trader.TradeItem>(shown);
        }

        /// <summary>
        ///     Adds the stock to a trader's list. For the window, each line also
        ///     gets its row: a deal's price, or how many are left per restock.
        /// </summary>
        static void AddStock(Trader trader, List<Trader.TradeItem> list, bool window)
        {
            List<StockItem> items = Stock.Items;
            if (items == null || items.Count == 0)
            {
                return;
            }

            HashSet<Trader.TradeItem> own = new HashSet<Trader.TradeItem>(trader.m_items ??
                new List<Trader.TradeItem>());
            HashSet<string> ownPrefabs = new HashSet<string>(own.Where(t => t != null && t.m_prefab != null)
                .Select(t => t.m_prefab.gameObject.name), StringComparer.Ordinal);
            HashSet<string> ours = new HashSet<string>(items.Select(s => s.Prefab), StringComparer.Ordinal);

            // Other mods' entries for goods we stock make way for ours.
            list.RemoveAll(t => t == null ||
                                !own.Contains(t) && t.m_prefab != null && ours.Contains(t.m_prefab.gameObject.name));

            string who = TraderName(trader);
            int day = Ledger.Day;
            int period = Market.Period(day, WellStockedPlugin.RestockDays.Value);
            Dictionary<string, Market.Deal> deals = new Dictionary<string, Market.Deal>(StringComparer.Ordinal);
            if (window)
            {
                foreach (KeyValuePair<StockItem, Market.Deal> pair in Deals(trader))
                {
                    // A deal already bought up to its quantity today is left out, and the line
                    // falls back to the plain stock line with its restock limit.
                    if (Ledger.Get(Market.DealKey(day, who, pair.Key.Prefab)) < DealQuantity(pair.Key, pair.Value))
                    {
                        deals[pair.Key.Prefab] = pair.Value;
                    }
                }
            }

            UnlockMode unlock = WellStockedPlugin.Unlock.Value;
            bool byBosses = unlock == UnlockMode.Bosses || unlock == UnlockMode.Both;
            bool byKnown = unlock == UnlockMode.HeldOrKnown || unlock == UnlockMode.Both;
            Player player = Player.m_localPlayer;
            HashSet<string> wanted = Wanted();
            foreach (StockItem stock in items)
            {
                // The trader's own entries win over ours, and goods a big order wants are kept off
                // while it is unfilled.
                if (ownPrefabs.Contains(stock.Prefab) || wanted.Contains(stock.Prefab))
                {
                    continue;
                }

                // A key item is never shown before its boss key is set, whatever the unlock
                // setting says.
                if (stock.KeyItem && !BossOpen(stock))
                {
                    Note("key", who + "|" + stock.Prefab + "|boss", "Key items: " + ItemName(stock.Prefab) +
                        " isn't on " + who + "'s list yet: it waits for " + stock.Key +
                        " (the boss before its biome), which isn't set in this world yet");
                    continue;
                }

                Market.Deal deal;
                // A deal still needs its boss key, but it skips the "known" unlock test, so a deal
                // can show goods the player has not yet held.
                bool onDeal = deals.TryGetValue(stock.Prefab, out deal) && BossOpen(stock);
                if (!onDeal && (byBosses && !BossOpen(stock) ||
                                byKnown && player != null && !stock.KeyItem && !Knows(player, stock)))
                {
                    continue;
                }

                if (stock.KeyItem && window)
                {
                    Note("key", who + "|" + stock.Prefab + "|shown", "Key items: " + ItemName(stock.Prefab) +
                        " is on " + who + "'s list for " + stock.Trade.m_price + " coins each" +
                        (WellStockedPlugin.LimitedStock.Value ? ", " + LimitFor(stock) + " per restock" : "") +
                        (byKnown && player != null && !Knows(player, stock)
                            ? " (shown although you haven't held one: key items don't wait for that)" : ""));
                }

                if (!window)
                {
                    list.Add(stock.Trade);
                    continue;
                }

                // A deal gets its own line, keyed by trader and item, so the stock's shared trade
                // keeps its full price for the other traders.
                Trader.TradeItem line = onDeal
                    ? Made("deal|" + who + "|" + stock.Prefab, stock.Trade.m_prefab)
                    : stock.Trade;
                Row row = new Row
                {
                    Mode = ShopMode.Buy, Stock = stock, FullPrice = stock.Trade.m_price, Gear = IsGear(stock)
                };
                if (onDeal)
                {
                    line.m_stack = stock.Trade.m_stack;
                    line.m_price = Market.DealPrice(stock.Trade.m_price, deal.Percent);
                    row.Percent = deal.Percent;
                    row.DealQuantity = DealQuantity(stock, deal);
                    row.DealKey = Market.DealKey(day, who, stock.Prefab);
                }
                else if (WellStockedPlugin.LimitedStock.Value)
                {
                    row.Limit = LimitFor(stock);
                    if (row.Limit >= 0)
                    {
                        row.StockKey = Market.StockKey(period, who, stock.Prefab);
                    }
                }

                // The row is keyed by the line object itself, which is why deal lines are made
                // apart from the stock's trade.
                s_rows[line] = row;
                list.Add(line);
            }
        }

        /// <summary>
        ///     Limits what traders' own lines sell per restock, where the setting
        ///     asks for it, and hides what a big order wants.
        /// </summary>
        static void LimitOthers(Trader trader, List<Trader.TradeItem> list)
        {
            string who = TraderName(trader);
            HideWanted(who, list);
            bool limited = WellStockedPlugin.LimitedStock.Value && (WellStockedPlugin.LimitAllTraders.Value ||
                WellStockedPlugin.NameSet(WellStockedPlugin.Traders.Value).Contains(who));
            int period = Market.Period(Ledger.Day, WellStockedPlugin.RestockDays.Value);
            foreach (Trader.TradeItem t in list)
            {
                if (t == null || t.m_prefab == null)
                {
                    continue;
                }

                Row row;
                // A line that already has one of our rows (stock, deal) keeps it; any other line
                // gets a fresh "other" row, or has its old one dropped when limits are off, so a
                // setting turned off leaves no stale limit behind.
                if (s_rows.TryGetValue(t, out row) && row.Mode == ShopMode.Buy &&
                    (row.Stock != null || row.Percent > 0))
                {
                    continue; // ours already has its row
                }

                if (!limited)
                {
                    s_rows.Remove(t);
                    continue;
                }

                bool gear = t.m_prefab.m_itemData.m_shared.m_maxStackSize <= 1;
                // Price is at least 1 so a free line still gets a finite limit from the budget.
                int price = Math.Max(1, t.m_price);
                Row other = new Row
                {
                    Mode = ShopMode.Buy, FullPrice = price, Gear = gear, Prefab = t.m_prefab.gameObject.name
                };
                other.Limit = gear
                    ? Market.GearLimit(price, WellStockedPlugin.StockBudget.Value, WellStockedPlugin.GearStock.Value)
                    : Market.StockLimit(price, WellStockedPlugin.StockBudget.Value, WellStockedPlugin.MostStacks.Value);
                if (other.Limit >= 0)
                {
                    other.StockKey = Market.StockKey(period, who, other.Prefab);
                }

                s_rows[t] = other;
            }
        }

        /// <summary>
        ///     How many of an item are sold per restock, or -1 for no limit.
        /// </summary>
        internal static int LimitFor(StockItem s)
        {
            if (s == null || s.Trade == null)
            {
                return -1;
            }

            // A key item with its own per-restock count uses it as is, ahead of any budget.
            if (s.KeyItem && s.PerRestock > 0)
            {
                return s.PerRestock;
            }

            if (IsGear(s))
            {
                return Market.GearLimit(s.Trade.m_price, WellStockedPlugin.StockBudget.Value,
                    WellStockedPlugin.GearStock.Value);
            }

            int byBudget = Market.StockLimit(s.Trade.m_price, WellStockedPlugin.StockBudget.Value,
                WellStockedPlugin.MostStacks.Value);
            // The smaller of what the budget allows and what gathering time allows; gathering
            // minutes win over the plain minutes when set.
            int byTime = Market.TimeLimit(s.GatherMinutes > 0f ? s.GatherMinutes : s.Minutes, s.Trade.m_stack,
                WellStockedPlugin.StockMinutes.Value);
            return Market.Smaller(byBudget, byTime);
        }

        internal static bool IsGear(StockItem s)
        {
            return s != null && s.Trade != null && s.Trade.m_prefab != null &&
                   s.Trade.m_prefab.m_itemData.m_shared.m_maxStackSize <= 1;
        }

        internal static int DealQuantity(StockItem s, Market.Deal d)
        {
            // Gear is sold one at a time on a deal, whatever the deal's quantity.
            return IsGear(s) ? 1 : d.Quantity;
        }

        internal static bool BossOpen(StockItem s)
        {
            ZoneSystem zone = ZoneSystem.instance;
            return string.IsNullOrEmpty(s.Key) || zone != null && zone.GetGlobalKey(s.Key);
        }

        internal static bool Knows(Player player, StockItem s)
        {
            return string.IsNullOrEmpty(s.SharedName) || player.IsMaterialKnown(s.SharedName) ||
                   player.IsRecipeKnown(s.SharedName);
        }

        /// <summary>
        ///     The day's deals at a trader, picked once per day, trader and stock.
        /// </summary>
        internal static List<KeyValuePair<StockItem, Market.Deal>> Deals(Trader trader)
        {
            int day = Ledger.Day;
            string who = TraderName(trader);
            // Picked again on a new day, a different trader, or a stock change; otherwise the same
            // deals hold all day.
            if (s_deals != null && s_dealDay == day && s_dealTrader == who && s_dealVersion == Stock.Version)
            {
                return s_deals;
            }

            List<KeyValuePair<StockItem, Market.Deal>> deals = new List<KeyValuePair<StockItem, Market.Deal>>();
            try
            {
                if (WellStockedPlugin.DealsPerDay.Value > 0 && Stocks(trader) && Stock.Items != null)
                {
                    HashSet<string> ownPrefabs = new HashSet<string>((trader.m_items ?? new List<Trader.TradeItem>())
                        .Where(t => t != null && t.m_prefab != null).Select(t => t.m_prefab.gameObject.name),
                        StringComparer.Ordinal);
                    // Sorted by prefab with ordinal comparison so the seeded pick lands on the
                    // same goods on every machine in the same world and day.
                    List<StockItem> pool = Stock.Items.Where(s => BossOpen(s) && !s.KeyItem &&
                        !ownPrefabs.Contains(s.Prefab) && s.Trade.m_price >= 5)
                        .OrderBy(s => s.Prefab, StringComparer.Ordinal).ToList();
                    foreach (Market.Deal deal in Market.PickDeals(pool.Count, WellStockedPlugin.DealsPerDay.Value,
                        WellStockedPlugin.DealDiscount.Value, Market.Seed(Ledger.World, day, who, "deals")))
                    {
                        deals.Add(new KeyValuePair<StockItem, Market.Deal>(pool[deal.Index], deal));
                    }
                }
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Picking deals failed: " + exception.Message);
            }

            // Also kept when picking failed, so a failure is not retried on every redraw within
            // the same day.
            s_deals = deals;
            s_dealDay = day;
            s_dealTrader = who;
            s_dealVersion = Stock.Version;
            return deals;
        }

        /// <summary>
        ///     How many a buy row has left this restock, or -1 when unlimited.
        /// </summary>
        internal static int Left(Row r)
        {
            if (r == null || r.Mode != ShopMode.Buy)
            {
                return -1;
            }

            if (r.Percent > 0)
            {
                // Deals count by day, limits by restock period; either way never below 0.
                return Math.Max(0, r.DealQuantity - Ledger.Get(r.DealKey));
            }

            if (r.Limit >= 0)
            {
                return Math.Max(0, r.Limit - Ledger.Get(r.StockKey));
            }

            return -1;
        }

        internal static bool Plain(Trader.TradeItem t)
        {
            return t != null && t.m_prefab != null && string.IsNullOrEmpty(t.m_buyKey) &&
                   string.IsNullOrEmpty(t.m_incrementKey);
        }

        internal static int PerPurchase(Trader.TradeItem t)
        {
            // One purchase gives the line's stack, at most a full stack and never under 0; a stack
            // of 20 with a maximum of 50 gives 20.
            return t == null || t.m_prefab == null
                ? 0
                : Math.Max(0, Math.Min(t.m_stack, Math.Max(1, t.m_prefab.m_itemData.m_shared.m_maxStackSize)));
        }

        /// <summary>
        ///     How many times a line can be bought at once: by coins, bag space
        ///     and what is left.
        /// </summary>
        internal static int BuyAllCount(Trader.TradeItem t, Player player)
        {
            if (!Plain(t) || player == null)
            {
                return 0;
            }

            Row row = RowOf(t);
            if (row != null && row.Mode != ShopMode.Buy)
            {
                return 0;
            }

            ItemDrop.ItemData data = t.m_prefab.m_itemData;
            Inventory inventory = player.GetInventory();
            return Market.BuyAllCount(Left(row), t.m_price, Coins(player), PerPurchase(t),
                data.m_shared.m_maxStackSize, inventory.GetEmptySlots(),
                inventory.FindFreeStackSpace(data.m_shared.m_name, Game.m_worldLevel));
        }

        static Trader.TradeItem Made(string key, ItemDrop prefab)
        {
            Trader.TradeItem line;
            // Made lines are reused by key, so the row dictionary and the game's selection keep
            // pointing at the same object across redraws.
            if (!s_made.TryGetValue(key, out line))
            {
                line = Stock.NewTrade(prefab, 1, 1);
                s_made[key] = line;
            }

            line.m_prefab = prefab;
            return line;
        }

        // What one of an item is worth per unit, for selling and orders: the
        // cheapest of the stock's price, a trader's price, and what the real
        // traders ask.
        internal static float UnitPrice(string prefab, ItemDrop.ItemData item)
        {
            float own = 0f;
            float ours = 0f;
            if (Stock.Items != null)
            {
                foreach (StockItem s in Stock.Items)
                {
                    if (s.Prefab != prefab)
                    {
                        continue;
                    }

                    // The stock's own price per unit: 30 coins for a stack of 10 is 3 a unit.
                    own = ours = (float) s.Trade.m_price / Math.Max(1, s.Trade.m_stack);
                    break;
                }
            }

            float traderUnit = Stock.TraderUnit(prefab);
            if (traderUnit > 0f && (own <= 0f || traderUnit < own))
            {
                own = traderUnit;
            }

            // The cheapest the real traders ask, when that is below what WellStocked
            // was going to pay: then selling and orders follow it, and we say why.
            Asked cheap = Cheapest(prefab);
            // A trader asking less than we would pay caps the sell and order price, so nothing can
            // be bought at a trader and sold here for a profit; 0.001 keeps float noise from
            // counting as cheaper.
            if (cheap != null && (own <= 0f || cheap.Unit < own - 0.001f))
            {
                // Said only when it differs from the stock, or comes from another mod; a trader's
                // own list that WellStocked doesn't stock needs no line.
                if (ours > 0f || !cheap.Own)
                {
                    Note("sell", prefab, "Sell price of " + ItemName(prefab) + ": " + CoinText(cheap.Unit) + " (" +
                        Whose(cheap) + (ours > 0f ? ", cheaper than the stock's " + CoinText(ours)
                        : ", not in the stock") + "); selling and orders pay a share of it");
                }

                own = cheap.Unit;
            }

            return own;
        }

        // Goes up each time what some trader asks has changed.
        internal static int AskedVersion { get; private set; }

        /// <summary>
        ///     Asks the game for every real trader's usual list. It is asked at
        ///     most once per day and per stock change, and only in the world.
        /// </summary>
        internal static void ReadTraders()
        {
            // Ask both what the world offers and what the stock offers, so a
            // trader's rows are rebuilt when either has changed and left alone
            // when neither has.
            int day = Ledger.Day;
            int ours = OurPricesOn ? 1 : 0;
            // At most once per day, stock version and pricing setting, and never from inside a
            // probe.
            if (s_probing || day == s_askedDay && Stock.Version == s_askedStock && ours == s_askedOurs)
            {
                return;
            }

            if (ZNetScene.instance == null || ZoneSystem.instance == null || Player.m_localPlayer == null)
            {
                return; // retried when the player is in the world
            }

            // Marked as asked before probing, so a failure does not retry on every call.
            s_askedDay = day;
            s_askedStock = Stock.Version;
            s_askedOurs = ours;

            int version = AskedVersion;
            s_probing = true;
            try
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Trader trader = prefab == null ? null : prefab.GetComponent<Trader>();
                    if (trader == null)
                    {
                        continue;
                    }

                    try
                    {
                        // The game's own list for this trader. While probing,
                        // the patched call records what it asks; the result
                        // itself is not used.
                        trader.GetAvailableItems();
                    }
                    catch (Exception exception)
                    {
                        WellStockedPlugin.Log.LogDebug("Reading " + prefab.name + "'s list failed: " + exception.Message);
                    }
                }
            }
            finally
            {
                // Cleared in finally, or every later list would be taken as a probe.
                s_probing = false;
            }

            // Said only when some trader's asks changed.
            if (AskedVersion == version)
            {
                return;
            }

            Dictionary<string, float> units = StockUnits();
            int undercuts = 0;
            foreach (KeyValuePair<string, Asked> a in AllCheapest())
            {
                float sold;
                if (units.TryGetValue(a.Key, out sold) && a.Value.Unit < sold - 0.001f)
                {
                    // An undercut is an item a trader sells for less per unit than the stock.
                    undercuts++;
                }
            }

            Note("read", "day " + day + "|" + AskedVersion, "What the traders ask (day " + day + "): " +
                string.Join(", ", s_asked.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(
                    p => p.Key + " " + p.Value.Count + " goods" + (p.Value.Values.Any(x => !x.Own)
                        ? " (" + p.Value.Values.Count(x => !x.Own) + " added by other mods)" : "")).ToArray()) +
                "; " + undercuts + " items cost less at a trader than in the stock, so selling and orders pay " +
                "a share of that price.");
        }

        static bool s_probing;

        /// <summary>
        ///     Notes what a trader is asking, for the next sale or order pay
        ///     out. True only when the answer changed.
        /// </summary>
        static bool Record(Trader trader, List<Trader.TradeItem> list)
        {
            try
            {
                string who = TraderName(trader);
                HashSet<Trader.TradeItem> own = new HashSet<Trader.TradeItem>(trader.m_items ??
                    new List<Trader.TradeItem>());

                // WellStocked's own stock: a trader it stocks leaves those items
                // out of what it is recorded to ask.
                HashSet<string> ours;
                HashSet<Trader.TradeItem> ourTrades;
                OurStock(out ours, out ourTrades);
                bool inStock = Stocks(trader) && ours.Count > 0;

                // The cheapest entry per unit for each item, rather than
                // whichever entry was met first.
                Dictionary<string, Asked> asked =
                    new Dictionary<string, Asked>(StringComparer.Ordinal);
                foreach (Trader.TradeItem t in list)
                {
                    // One-off sales and lines of our stock are not prices a trader asks, so they
                    // are left out.
                    if (t == null || t.m_prefab == null || t.m_price < 1 || t.m_stack < 1 ||
                        !string.IsNullOrEmpty(t.m_buyKey) || ourTrades.Contains(t))
                    {
                        continue;
                    }

                    Row row;
                    // Our deal, order, sell and service lines are left out too, or a deal price
                    // would become the sell price.
                    if (s_rows.TryGetValue(t, out row) && (row.Stock != null || row.Percent > 0 ||
                        row.Mode != ShopMode.Buy))
                    {
                        continue;
                    }

                    bool isOwn = own.Contains(t);
                    string prefab = t.m_prefab.gameObject.name;
                    if (!isOwn && inStock && ours.Contains(prefab))
                    {
                        continue;
                    }

                    // Price per unit by what one purchase gives: 100 coins for a stack of 200 with
                    // a maximum of 50 counts as 2 a unit.
                    int got = Math.Max(1, Math.Min(t.m_stack, Math.Max(1,
                        t.m_prefab.m_itemData?.m_shared?.m_maxStackSize ?? 1)));
                    float unit = (float) t.m_price / got;
                    Asked previous;
                    if (!asked.TryGetValue(prefab, out previous) || unit < previous.Unit)
                    {
                        asked[prefab] = new Asked { Unit = unit, Trader = who, Own = isOwn };
                    }
                }

                Dictionary<string, Asked> before;
                if (s_asked.TryGetValue(who, out before) && Same(before, asked))
                {
                    return false;
                }

                s_asked[who] = asked;
                // A change drops the cheapest-of-all cache and bumps the version that big orders
                // depend on.
                s_cheapest = null;
                AskedVersion += 1;
                return true;
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Noting a trader's list failed: " + exception.Message);
                return false;
            }
        }

        static bool Same(Dictionary<string, Asked> a, Dictionary<string, Asked> b)
        {
            // Units within 0.0001 count as the same, so float noise between reads raises no new
            // version.
            if (a.Count != b.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, Asked> row in a)
            {
                Asked other;
                if (!b.TryGetValue(row.Key, out other) ||
                    Math.Abs(other.Unit - row.Value.Unit) > 0.0001f || other.Own != row.Value.Own)
                {
                    return false;
                }
            }

            return true;
        }

        // The cheapest any trader asks per unit, by item, across all of them.
        static Dictionary<string, Asked> s_cheapest;

        static Dictionary<string, Asked> AllCheapest()
        {
            if (s_cheapest != null)
            {
                return s_cheapest;
            }

            Dictionary<string, Asked> best = new Dictionary<string, Asked>(StringComparer.Ordinal);
            // Traders in a fixed order, so on a tie the same trader wins each time.
            foreach (KeyValuePair<string, Dictionary<string, Asked>> page in s_asked.OrderBy(
                p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                foreach (KeyValuePair<string, Asked> a in page.Value)
                {
                    Asked soFar;
                    if (!best.TryGetValue(a.Key, out soFar) || a.Value.Unit < soFar.Unit)
                    {
                        best[a.Key] = a.Value;
                    }
                }
            }

            s_cheapest = best;
            return best;
        }

        /// <summary>
        ///     The cheapest any of the real traders asks for one item, or null
        ///     when none asks for it.
        /// </summary>
        internal static Asked Cheapest(string prefab)
        {
            ReadTraders();
            Asked a;
            return prefab != null && AllCheapest().TryGetValue(prefab, out a) ? a : null;
        }

        /// <summary>
        /// Whether any trader sells the item, by the stock or by a trader's own
        /// list.
        /// </summary>
        internal static bool TraderSells(string prefab)
        {
            return Stock.TraderUnit(prefab) > 0f || Cheapest(prefab) != null;
        }

        // The stock's prefabs, and its own trades, rebuilt whenever the stock
        // changes rather than on every redraw.
        static HashSet<string> s_ourPrefabs;
        static HashSet<Trader.TradeItem> s_ourTrades;

        static void OurStock(out HashSet<string> prefabs, out HashSet<Trader.TradeItem> trades)
        {
            if (s_ourPrefabs == null || s_ourVersion != Stock.Version)
            {
                List<StockItem> ours = Stock.Items ?? new List<StockItem>();
                s_ourPrefabs = new HashSet<string>(ours.Select(s => s.Prefab), StringComparer.Ordinal);
                s_ourTrades = new HashSet<Trader.TradeItem>(
                    ours.Where(s => s.Trade != null).Select(s => s.Trade));
                s_ourVersion = Stock.Version;
            }

            prefabs = s_ourPrefabs;
            trades = s_ourTrades;
        }

        /// <summary>
        /// The stock's unit prices, by item, so an entry of a trader's own list
        /// can be judged against it.
        /// </summary>
        static Dictionary<string, float> StockUnits()
        {
            Dictionary<string, float> units = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (StockItem s in Stock.Items ?? new List<StockItem>())
            {
                if (s.Trade != null)
                {
                    units[s.Prefab] = (float) s.Trade.m_price / Math.Max(1, s.Trade.m_stack);
                }
            }

            return units;
        }

        static string Whose(Asked a)
        {
            return a.Own ? a.Trader + "'s own list" : "added to " + a.Trader + "'s list by another mod";
        }

        static string CoinText(float coins)
        {
            return coins.ToString(coins >= 10f ? "0.#" : "0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     The name and prefab of one, for a log line someone can search for.
        /// </summary>
        internal static string ItemName(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop == null ? prefab : Stock.Localized(drop) + " (" + prefab + ")";
        }

        /// <summary>
        /// Writes a line once per kind and key, and at most MostNotes lines per
        /// kind, however many traders and items come up.
        /// </summary>
        internal static void Note(string kind, string key, string text)
        {
            int used;
            s_notes.TryGetValue(kind, out used);
            // The cap counts per kind, and the key set means the same key is never written twice.
            if (used >= MostNotes || !s_noted.Add(kind + "|" + key))
            {
                return;
            }

            s_notes[kind] = ++used;
            WellStockedPlugin.Log.LogInfo(text + (used == MostNotes
                ? " (no more lines like this one this game)" : ""));
        }

        // What each trader's repricing last said, so its line is only written
        // again when it changes, and the caps on those lines.
        static readonly Dictionary<string, string> s_traderLogged =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> s_ourPriceLogged = new HashSet<string>(StringComparer.Ordinal);
        const int MostSettingLines = 10;
        const int MostOurPriceLines = 30;
        const int MostTraderLines = 40;

        static int s_ourPriceLines;
        static int s_traderLines;
        static int s_settingLines;
        static int s_settingLogged = -1;

        static void HideWanted(string traderName, List<Trader.TradeItem> list)

        {
            HashSet<string> wanted = Wanted();
            if (wanted.Count == 0)
            {
                return;
            }

            list.RemoveAll(t =>
            {
                if (t == null || t.m_prefab == null)
                {
                    return false;
                }

                string prefab = t.m_prefab.gameObject.name;
                if (!wanted.Contains(prefab))
                {
                    return false;
                }

                Row row;
                if (s_rows.TryGetValue(t, out row) && row.Mode == ShopMode.Buy &&
                    (row.Stock != null || row.Percent > 0))
                {
                    return false; // ours stays
                }

                Note("hide", traderName + "|" + prefab, "Not sold while wanted: " + traderName + "'s " +
                    ItemName(prefab) + " is off the list while a big order wants it");
                return true;
            });
        }

        /// <summary>
        /// The setting in force for goods other mods' traders offer. Missing only
        /// before the config is bound, and then on.
        /// </summary>
        internal static bool OurPricesOn
        {
            get { return WellStockedPlugin.OurPrices == null || WellStockedPlugin.OurPrices.Value; }
        }

        /// <summary>
        /// Puts our prices on the goods other mods add to the lists of traders
        /// we do not stock. A trader's own entries, one-off sales and goods
        /// without a price of ours are left alone.
        /// </summary>
        static void OtherPrices(Trader trader, ref List<Trader.TradeItem> list)
        {
            try
            {
                bool on = OurPricesOn;
                NoteOurPrices(on);
                // Traders WellStocked stocks already have our prices, so only the others are
                // repriced.
                if (!on || list == null || list.Count == 0 || Stocks(trader))
                {
                    return; // the setting off, nothing to do, or ours are already right
                }

                // WellStocked's price per unit for each item.
                Dictionary<string, float> ours = OurUnits();
                if (ours == null || ours.Count == 0)
                {
                    return; // nothing of ours to run over it
                }

                string who = TraderName(trader);

                // The trader's own entries, which keep their price.
                HashSet<Trader.TradeItem> own = new HashSet<Trader.TradeItem>(trader.m_items ??
                    new List<Trader.TradeItem>());

                Repriced done = new Repriced();
                list = OurPricesFor(who, list, own, ours, PrefabOf, MaxStackOf, done);
                NoteRepriced(who, done);
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Giving other mods' goods our price failed: " + exception.Message);
            }
        }

        internal sealed class Change
        {
            public string Prefab;
            public int Gives;
            public int Old;
            public int New;
        }

        internal sealed class Repriced
        {
            public bool Off;
            public int Replaced;
            public int Same;
            public int Kept;
            public readonly List<Change> Changes = new List<Change>();
            public readonly List<string> KeptNames = new List<string>();
            public readonly Dictionary<string, string> KeptWhy = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The replacement itself, for any trader: an entry from another mod is
        /// copied at WellStocked's price for its amount where that price differs.
        /// One-off sales, the trader's own entries, ours, and anything with no
        /// price of ours keep the entry.
        /// </summary>
        internal static List<Trader.TradeItem> OurPricesFor(string traderName, List<Trader.TradeItem> list,
            ICollection<Trader.TradeItem> own, IDictionary<string, float> units, Func<Trader.TradeItem, string> prefabOf,
            Func<Trader.TradeItem, int> maxStackOf, Repriced done)
        {
            if (!OurPricesOn)
            {
                done.Off = true;
                return list;
            }

            if (list == null || units == null || units.Count == 0)
            {
                return list;
            }

            List<Trader.TradeItem> copy = null;

            // Copies are kept between calls, by trader, item, amount, price,
            // gate key and type.
            Dictionary<string, int> copiesWanted = null;
            for (int i = 0; i < list.Count; i++)
            {
                Trader.TradeItem line = list[i];
                // Our own copies and lines are skipped, so a copy made on one pass is not copied
                // again on the next.
                if (line == null || own != null && own.Contains(line) || s_copySet.Contains(line) || Ours(line))
                {
                    continue;
                }

                string prefab = prefabOf(line);
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }

                // A one-off sale's price is its own, and its buy key clears it again.
                if (!string.IsNullOrEmpty(line.m_buyKey) || !units.TryGetValue(prefab, out float unit) ||
                    unit <= 0f)
                {
                    done.Kept++;
                    done.KeptNames.Add(prefab);
                    if (!string.IsNullOrEmpty(line.m_buyKey))
                    {
                        done.KeptWhy[prefab] = "a one-off sale";
                    }

                    continue;
                }

                int maxStack = maxStackOf(line);
                int price = Market.OurPrice(unit, line.m_stack, maxStack);
                if (price <= 0 || price == line.m_price)
                {
                    done.Same++;
                    continue;
                }

                // The old price and type are in the key, so a changed entry gets a fresh copy.
                string key = traderName + "|" + prefab + "|" + line.m_stack + "|" + line.m_price + "|" +
                             line.m_requiredGlobalKey + "|" + line.GetType().FullName;
                if (copiesWanted == null)
                {
                    copiesWanted = new Dictionary<string, int>(StringComparer.Ordinal);
                }

                // Two entries alike in every keyed part get "#1", "#2" so each keeps a copy of its
                // own.
                int times;
                copiesWanted.TryGetValue(key, out times);
                copiesWanted[key] = times + 1;
                if (times > 0)
                {
                    key += "#" + times;
                }

                Trader.TradeItem repriced = CopyWithPrice(key, line, price);
                if (repriced == null)
                {
                    done.Kept++;
                    done.KeptNames.Add(prefab);
                    done.KeptWhy[prefab] = "could not be copied";
                    continue;
                }

                if (copy == null)
                {
                    // The list is copied only when something changes; otherwise the caller's list
                    // comes back as it was.
                    copy = new List<Trader.TradeItem>(list);
                }

                copy[i] = repriced;
                done.Replaced++;
                done.Changes.Add(new Change { Prefab = prefab, Gives = Market.Gives(line.m_stack, maxStack),
                    Old = line.m_price, New = price });
            }

            return copy ?? list;
        }

        static bool Ours(Trader.TradeItem t)
        {
            Row row;
            if (s_rows.TryGetValue(t, out row) && (row.Stock != null || row.Percent > 0 || row.Mode != ShopMode.Buy))
            {
                return true;
            }

            HashSet<Trader.TradeItem> trades;
            HashSet<string> ignore;
            OurStock(out ignore, out trades);
            return trades.Contains(t);
        }

        // Copies of other mods' entries at our price, by their key, and the set
        // of them, so a copy is never copied again.
        static readonly Dictionary<string, Trader.TradeItem> s_copies =
            new Dictionary<string, Trader.TradeItem>(StringComparer.Ordinal);
        static readonly HashSet<Trader.TradeItem> s_copySet = new HashSet<Trader.TradeItem>();
        static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        static Trader.TradeItem CopyWithPrice(string key, Trader.TradeItem line, int price)
        {
            Trader.TradeItem copy;
            // Reused only while it is still of the same type as the entry.
            if (!s_copies.TryGetValue(key, out copy) || copy == null || copy.GetType() != line.GetType())
            {
                copy = s_clone != null ? s_clone.Invoke(line, null) as Trader.TradeItem : null;
                if (copy == null)
                {
                    return null;
                }

                s_copies[key] = copy;
                s_copySet.Add(copy);
            }
            else
            {
                // Refreshed field by field from the entry.
                FieldInfo[] fields;
                if (!s_fields.TryGetValue(line.GetType(), out fields))
                {
                    s_fields[line.GetType()] = fields = line.GetType().GetFields(BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }

                foreach (FieldInfo field in fields)
                {
                    // Every field is taken from the entry again, and only then is the price put
                    // back to ours.
                    field.SetValue(copy, field.GetValue(line));
                }
            }

            copy.m_price = price;
            return copy;
        }

        // What WellStocked asks per unit for an item, and the stock the unit
        // prices were read from, rebuilt when the list is.
        static List<StockItem> s_unitsFor;
        static Dictionary<string, float> s_units;

        static Dictionary<string, float> OurUnits()
        {
            List<StockItem> items = Stock.Items;
            if (items == null)
            {
                return null;
            }

            // Compared by reference: a new list from the stock rebuilds the prices, the same list
            // reuses them.
            if (!Equals(items, s_unitsFor) || s_units == null)
            {
                s_units = StockUnits();
                s_unitsFor = items;
            }

            return s_units;
        }

        /// <summary>
        /// The setting, said once when it changes, so someone reading a log can
        /// tell the two outcomes apart without opening a trader page.
        /// </summary>
        static void NoteOurPrices(bool on)
        {
            int state = on ? 1 : 0;
            if (state == s_settingLogged)
            {
                return;
            }

            s_settingLogged = state;
            // Counted before the check, so the cap holds however often the setting flips.
            if (s_settingLines++ >= MostSettingLines)
            {
                return;
            }

            WellStockedPlugin.Log.LogInfo(on
                ? "Prices: 'Our prices for goods from other mods' is on: goods other mods add to a trader ask" +
                  " WellStocked's price where it has one."
                : "Prices: 'Our prices for goods from other mods' is off: goods other mods add to a trader keep" +
                  " that mod's price, as before 1.1.6.");
        }

        /// <summary>
        /// Says what a pass changed at a trader, under caps of their own, and
        /// says it again only when the outcome changes.
        /// </summary>
        static void NoteRepriced(string trader, Repriced done)

        {
            foreach (Change change in done.Changes)
            {
                if (s_ourPriceLines >= MostOurPriceLines)
                {
                    break;
                }

                if (s_ourPriceLogged.Add(trader + "|" + change.Prefab + "|" + change.Gives + "|" + change.Old +
                    "|" + change.New))
                {
                    s_ourPriceLines++;
                    WellStockedPlugin.Log.LogInfo("Prices: " + trader + "'s " + ItemName(change.Prefab) +
                        (change.Gives > 1 ? " x" + change.Gives : "") + " from another mod at " + change.Old + " -> " +
                        change.New + " (WellStocked's price)" + (s_ourPriceLines == MostOurPriceLines
                            ? " (no more lines like this one this session)" : ""));
                }
            }

            // Nothing seen means nothing to say, and the last line for the trader stays as it was.
            if (done.Replaced + done.Same + done.Kept == 0)
            {
                return;
            }

            // The whole outcome as one string; the trader's line is only written again when this
            // changes.
            string result = done.Replaced + "|" + done.Same + "|" + done.Kept + "|" + string.Join(",",
                done.KeptNames.ToArray()) + "|" + string.Join(",", done.KeptWhy.Keys.ToArray());
            string held;
            if (s_traderLogged.TryGetValue(trader, out held) && held == result)
            {
                return;
            }

            s_traderLogged[trader] = result;
            if (s_traderLines >= MostTraderLines)
            {
                return;
            }

            s_traderLines++;
            string why = "";
            if (done.Kept > 0)
            {
                IEnumerable<string> notes = done.KeptNames.Take(10).Select(
                    n => ItemName(n) + (done.KeptWhy.TryGetValue(n, out string w) ? ", " + w : ""));
                why = " (" + string.Join("; ", notes.ToArray()) + (done.KeptNames.Count > 10
                    ? "; and " + (done.KeptNames.Count - 10) + " more" : "") + ")";
            }

            WellStockedPlugin.Log.LogInfo("Prices at " + trader + ": " + done.Replaced +
                " goods from other mods now ask WellStocked's price" + (done.Same > 0
                    ? ", " + done.Same + " already did" : "") + ", " + done.Kept + " left at the other mod's price"
                + why + (s_traderLines == MostTraderLines
                    ? " (no more lines like this one this session)" : "") + ".");
        }

        // ----- Selling -------------------------------

        /// <summary>How strongly the day's own sales push the price down.</summary>
        internal static float Demand { get { return Math.Max(0f, WellStockedPlugin.Demand.Value); } }

        static string SoldKey(Trader trader, string prefab)
        {
            return Market.SoldKey(Ledger.Day, TraderName(trader), prefab);
        }

        internal static int SoldSoFar(Row r)
        {
            return r == null || r.DemandKey == null ? 0 : Ledger.Get(r.DemandKey);
        }

        // When the stock is next restocked, in words.
        internal static string StockBack
        {
            get
            {
                int days = Market.DaysToRestock(Ledger.Day, WellStockedPlugin.RestockDays.Value);
                return days > 1 ? "in " + days + " days" : "tomorrow";
            }
        }

        /// <summary>
        /// The read-out for a row that is sold out: a deal is gone for the day,
        /// anything else comes back with the next restock.
        /// </summary>
        internal static string SoldOutText(Row r)
        {
            return r == null || r.Percent <= 0 ? "Sold out, more " + StockBack : "Sold out today";
        }

        static List<Trader.TradeItem> SellList(Trader trader)
        {
            List<Trader.TradeItem> list = new List<Trader.TradeItem>();
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return list;
            }

            string coin = StoreGui.instance != null && StoreGui.instance.m_coinPrefab != null
                ? StoreGui.instance.m_coinPrefab.gameObject.name
                : "Coins";

            Dictionary<string, int> stacks = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, ItemDrop.ItemData> sample = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);

            foreach (ItemDrop.ItemData data in player.GetInventory().GetAllItems())
            {
                if (data == null || data.m_dropPrefab == null || player.IsItemEquiped(data) ||
                    data.m_shared.m_questItem)
                {
                    continue;
                }

                string prefab = data.m_dropPrefab.name;
                if (prefab == coin)
                {
                    continue;
                }

                if (data.m_shared.m_maxStackSize > 1)
                {
                    // Stackable goods are added up across the bag and sold as one line; gear and
                    // single items get a line each.
                    stacks[prefab] = (stacks.TryGetValue(prefab, out int held) ? held : 0) + data.m_stack;
                    sample[prefab] = data;
                    continue;
                }

                float unit = UnitPrice(prefab, data);
                // Goods no trader prices are still sold when they carry a value of their own.
                if (unit <= 0f && data.m_shared.m_value <= 0)
                {
                    continue;
                }

                ItemDrop drop = data.m_dropPrefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    continue;
                }

                Row row = new Row
                {
                    Mode = ShopMode.Sell, Prefab = prefab, Unit = unit, Single = data, Amount = 1,
                    Valuable = data.m_shared.m_value > 0 && unit <= 0f, Value = data.m_shared.m_value
                };
                int price;
                if (unit <= 0f)
                {
                    price = data.m_shared.m_value;
                }
                else
                {
                    Limit(row, trader, Market.SellUnit(unit, SellShare, 1f, data.m_quality));
                    // The first one's pay after today's sales; 0 means the trader takes no more.
                    price = Market.DemandPay(row.UnitPay, 1, SoldSoFar(row), row.Step, out int ignore);
                }

                // One line per item in the bag, by its place in the grid, and the
                // same line each time it is drawn.
                Trader.TradeItem line = Made("sell|" + prefab + "|" + data.m_gridPos.x + "," + data.m_gridPos.y,
                    drop);
                line.m_stack = 1;
                line.m_price = price;
                s_rows[line] = row;
                list.Add(line);
            }

            foreach (KeyValuePair<string, int> pair in stacks)
            {
                ItemDrop.ItemData data = sample[pair.Key];
                float unit = UnitPrice(pair.Key, data);
                if (unit <= 0f && data.m_shared.m_value <= 0)
                {
                    continue;
                }

                ItemDrop drop = data.m_dropPrefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    continue;
                }

                int max = Math.Min(pair.Value, data.m_shared.m_maxStackSize);
                Row row = new Row
                {
                    Mode = ShopMode.Sell, Prefab = pair.Key, Unit = unit, Amount = max,
                    Valuable = data.m_shared.m_value > 0 && unit <= 0f,
                    Value = data.m_shared.m_value
                };
                int price;
                if (unit <= 0f)
                {
                    price = data.m_shared.m_value * max;
                }
                else
                {
                    // Stacks are priced at quality 1.
                    Limit(row, trader, Market.SellUnit(unit, SellShare, 1f, 1));
                    price = Market.DemandPay(row.UnitPay, max, SoldSoFar(row), row.Step, out int paid);
                    // When the day's demand runs out partway, the row offers only what will still
                    // be paid for.
                    if (paid > 0 && paid < max)
                    {
                        row.Amount = max = paid; // what it will take, and so the coins match
                    }
                }

                Trader.TradeItem line = Made("sell|" + pair.Key, drop);
                line.m_stack = max;
                line.m_price = price;
                s_rows[line] = row;
                list.Add(line);
            }

            return list;
        }

        static void Limit(Row row, Trader trader, float unitPay)
        {
            row.UnitPay = unitPay;
            row.DemandKey = SoldKey(trader, row.Prefab);
            // The step comes from the quality-1 pay, so every line of one item steps down alike.
            row.Step = Market.DemandStep(Market.SellUnit(row.Unit, SellShare, 1f, 1), Demand);
        }

        /// <summary>
        ///     What the next one sold today earns. Pay steps down as the day's
        ///     sales add up; a valuable nothing asks for is its value.
        /// </summary>
        internal static int OnePrice(Row r)
        {
            return r == null
                ? 0
                : r.Unit > 0f
                    ? Market.DemandPay(r.UnitPay, 1, SoldSoFar(r), r.Step, out int ignore)
                    : Math.Max(0, r.Value);
        }

        // Counts what was sold today, at most 1000 at a time.
        static void CountSold(Row r, int n)
        {
            // NoLimit means no step, and then sales are not counted.
            if (r == null || r.DemandKey == null || r.Step == Market.NoLimit)
            {
                return;
            }

            while (n > 0)
            {
                // Counted in steps of at most 1000 per ledger call.
                int step = Math.Min(1000, n);
                Ledger.Add(r.DemandKey, step);
                n -= step;
            }
        }

        /// <summary>
        ///     The message for a trader who will take no more of one thing.
        /// </summary>
        internal static string NoMoreText(Trader trader, string item)
        {
            return Who(trader) + " has bought all the " + item + " " +
                   (trader != null && IsFemale(trader) ? "she" : "he") + " wants until tomorrow";
        }

        internal static string Who(Trader trader)
        {
            if (trader == null)
            {
                return "The trader";
            }

            return Localization.instance == null ? trader.m_name : Localization.instance.Localize(trader.m_name);
        }

        static bool IsFemale(Trader trader)
        {
            string name = TraderName(trader).ToLowerInvariant();
            return name.Contains("hildir") || name.Contains("witch");
        }

        static string DemandNote(Row r, Trader trader, string item, int soldBefore, int n)
        {
            if (r.Step == Market.NoLimit)
            {
                return "";
            }

            float now = Market.DemandFactor(soldBefore, r.Step);
            float left = Market.DemandFactor(soldBefore + n, r.Step);
            if (left >= now)
            {
                return "";
            }

            return left <= 0f
                ? ". " + NoMoreText(trader, item)
                : ". " + Who(trader) + " pays " + Market.ShareWords(left) + " for more " + item + " until tomorrow";
        }

        internal static bool SellRow(Row r, Trader trader, out string message, bool one = false)
        {
            message = null;
            Player player = Player.m_localPlayer;
            StoreGui gui = StoreGui.instance;
            Trader.TradeItem line = gui != null ? SelectedField(gui) : null;
            if (player == null || gui == null || gui.m_coinPrefab == null || line == null ||
                r == null || r.Mode != ShopMode.Sell || r.Prefab == null)
            {
                return false;
            }

            // The price shown; asked again below where the day's sales step it down.
            int coins = line.m_price;
            Inventory inventory = player.GetInventory();

            // Whether the day's sales step the pay down.
            bool paid = r.Unit > 0f && r.DemandKey != null;
            int before = SoldSoFar(r);
            int sold;
            string name = NameOf(line);
            if (r.Single != null)
            {
                if (paid)
                {
                    // The pay is asked again here, so sales since the redraw are accounted for.
                    coins = Market.DemandPay(r.UnitPay, 1, before, r.Step, out int ignore);
                }

                if (coins <= 0)
                {
                    if (paid)
                    {
                        message = NoMoreText(trader, name);
                    }

                    return false;
                }

                // The item may have been moved or equipped since the list was drawn.
                if (!inventory.ContainsItem(r.Single) || player.IsItemEquiped(r.Single))
                {
                    message = "That item isn't in your bag any more";
                    return false;
                }

                inventory.RemoveItem(r.Single);
                sold = 1;
            }
            else if (one)
            {
                coins = OnePrice(r);
                if (coins <= 0)
                {
                    if (paid)
                    {
                        message = NoMoreText(trader, name);
                    }

                    return false;
                }

                if (Take(player, r.Prefab, 1) <= 0)
                {
                    message = "You have none left";
                    return false;
                }

                sold = 1;
            }
            else
            {
                int take = r.Amount;
                if (paid)
                {
                    coins = Market.DemandPay(r.UnitPay, r.Amount, before, r.Step, out take);
                    if (take <= 0)
                    {
                        message = NoMoreText(trader, name);
                        return false;
                    }
                }

                if (coins <= 0)
                {
                    return false;
                }

                int taken = Take(player, r.Prefab, take);
                if (taken <= 0)
                {
                    message = "You have none left";
                    return false;
                }

                // When fewer were carried than the row offers, only what went
                // is paid for.
                if (taken < take)
                {
                    // With demand, pay is asked again for what was really taken; without it, it
                    // scales down: 5 of 10 at 40 coins pays 20, never under 1.
                    coins = paid
                        ? Market.DemandPay(r.UnitPay, taken, before, r.Step, out int _)
                        : Math.Max(1, coins * taken / take);
                }

                sold = taken;
            }

            // Coins are given before counting sales, and only after the goods have left the bag.
            GiveCoins(player, gui.m_coinPrefab, coins);

            // Only what was actually sold counts toward the day's sales.
            if (paid)
            {
                CountSold(r, sold);
            }

            try
            {
                trader.OnSold();
            }
            catch
            {
            }

            message = "Sold for " + coins + " coins" +
                      (paid ? DemandNote(r, trader, name, before, sold) : "");
            return true;
        }

        static int Take(Player player, string prefab, int amount)
        {
            Inventory inventory = player.GetInventory();
            int left = amount;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (left <= 0)
                {
                    break;
                }

                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != prefab ||
                    player.IsItemEquiped(item))
                {
                    continue;
                }

                int removed = Math.Min(left, item.m_stack);
                inventory.RemoveItem(item, removed);
                left -= removed;
            }

            return amount - left; // what was actually there
        }

        internal static void GiveCoins(Player player, ItemDrop coin, int amount)
        {
            Inventory inventory = player.GetInventory();
            int max = Math.Max(1, coin.m_itemData.m_shared.m_maxStackSize);
            int safety = 0;

            // Into the bag while it has room.
            while (amount > 0 && safety++ < 1000)
            {
                // At most a full stack each time, and at most 1000 times, so the loop always ends.
                int give = Math.Min(max, amount);
                if (!inventory.CanAddItem(coin.gameObject, give))
                {
                    break;
                }

                ItemDrop.ItemData added = inventory.AddItem(coin.gameObject.name, give,
                    coin.m_itemData.m_quality, coin.m_itemData.m_variant, 0L, "", false, false);
                if (added == null)
                {
                    break;
                }

                amount -= give;
            }

            safety = 0;
            // What did not fit goes on the ground in front of the player, and nothing is lost.
            while (amount > 0 && safety++ < 1000)
            {
                int give = Math.Min(max, amount);

                // What does not fit is dropped at the player's feet.
                ItemDrop.ItemData item = coin.m_itemData.Clone();
                item.m_stack = give;
                item.m_dropPrefab = coin.gameObject;
                Vector3 position = player.transform.position + player.transform.forward * 0.6f + Vector3.up;
                ItemDrop.DropItem(item, give, position, Quaternion.identity);
                amount -= give;
            }
        }

        internal static int Coins(Player player)
        {
            StoreGui gui = StoreGui.instance;
            return player == null || gui == null || gui.m_coinPrefab == null
                ? 0
                : player.GetInventory().CountItems(gui.m_coinPrefab.m_itemData.m_shared.m_name, -1, true);
        }

        internal static bool Pay(Player player, int price)
        {
            StoreGui gui = StoreGui.instance;
            // Pays nothing unless all of it is carried.
            if (player == null || gui == null || gui.m_coinPrefab == null || Coins(player) < price)
            {
                return false;
            }

            player.GetInventory().RemoveItem(gui.m_coinPrefab.m_itemData.m_shared.m_name, price, -1, true);
            return true;
        }

        internal static int Carried(Player player, string prefab)
        {
            if (player == null || string.IsNullOrEmpty(prefab))
            {
                return 0;
            }

            int total = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab &&
                    !player.IsItemEquiped(item))
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        // ----- Orders -------------------------------

        static List<Trader.TradeItem> OrderList(Trader trader)
        {
            List<Trader.TradeItem> list = new List<Trader.TradeItem>();
            int day = Ledger.Day;
            string who = TraderName(trader);
            List<StockItem> items = Stock.Items;
            if (items == null || items.Count == 0)
            {
                return list;
            }

            // The big orders first, fixed for their stretch of days.
            List<BigOrder> big = BigOrders(who);
            int days = Math.Max(1, WellStockedPlugin.BigOrderDays.Value);
            int start = Market.BigStart(day, days);
            foreach (BigOrder b in big)
            {
                // Keyed by trader and item, so a big order's line stays the same through its
                // stretch of days.
                Trader.TradeItem line = Made("big|" + who + "|" + b.Stock.Prefab, b.Stock.Trade.m_prefab);
                line.m_stack = b.Amount;
                line.m_price = Market.OrderReward(b.Unit, b.Amount, BigShare);
                s_rows[line] = new Row
                {
                    Mode = ShopMode.Orders, Stock = b.Stock, Prefab = b.Stock.Prefab, Unit = b.Unit,
                    Amount = b.Amount, OrderKey = Market.BigKey(start, who, b.Stock.Prefab),
                    Big = true, BigEnds = start + days
                };
                list.Add(line);
            }

            if (WellStockedPlugin.OrdersPerDay.Value <= 0)
            {
                return list;
            }

            HashSet<string> bigPrefabs = new HashSet<string>(big.Select(b => b.Stock.Prefab), StringComparer.Ordinal);
            // Goods a big order wants are not offered as daily orders too.
            List<StockItem> pool = items.Where(s => BossOpen(s) && Orderable(s) &&
                (s.Daily < 0f || s.Daily >= 1f) && !bigPrefabs.Contains(s.Prefab)).
                OrderBy(s => s.Prefab, StringComparer.Ordinal).ToList();
            foreach (int at in Market.PickOrders(pool.Count, WellStockedPlugin.OrdersPerDay.Value,
                Market.Seed(Ledger.World, day, who, "orders")))
            {
                StockItem stock = pool[at];
                float unit = UnitPrice(stock.Prefab, null);
                if (unit <= 0f)
                {
                    continue;
                }

                int amount = Market.OrderAmountFor(unit, stock.Trade.m_prefab.m_itemData.m_shared.m_maxStackSize,
                    stock.Daily);
                Trader.TradeItem line = Made("order|" + who + "|" + stock.Prefab, stock.Trade.m_prefab);
                line.m_stack = amount;
                line.m_price = Market.OrderReward(unit, amount, OrderShare);
                s_rows[line] = new Row
                {
                    Mode = ShopMode.Orders, Stock = stock, Prefab = stock.Prefab, Unit = unit, Amount = amount,
                    OrderKey = Market.OrderKey(day, who, stock.Prefab)
                };
                list.Add(line);
            }

            return list;
        }

        static bool Orderable(StockItem stock)
        {
            if (stock.Category != "Materials" && stock.Category != "Food" && stock.Category != "Trophies")
            {
                return false;
            }

            // A Daily of exactly 0 means not gathered, so it never comes up as an order.
            return stock.Trade.m_price > 0 && stock.Daily != 0f;
        }

        internal sealed class BigOrder
        {
            public StockItem Stock;
            public float Unit;
            public int Amount;
        }

        // The big orders for one trader on this day, with what each pays per unit, or
        // none when the setting is 0. They do not change within the stretch of days
        // they were made for, so the picks are kept until what they depend on changes.
        internal static List<BigOrder> BigOrders(string trader)
        {
            int limit = WellStockedPlugin.BigOrders.Value;
            int days = Math.Max(1, WellStockedPlugin.BigOrderDays.Value);
            int start = Market.BigStart(Ledger.Day, days);
            // The traders are read first, so the prices below and the AskedVersion in the key are
            // current.
            ReadTraders(); // asked before the stock is read, so its prices are the traders'

            // What the picks depend on: the stretch of days, which boss keys are open
            // (the keys a boss hands down are global), what the stock offers and at
            // what price. A change to any of it rebuilds them.
            string kept = Ledger.World + "|" + start + "|" + days + "|" + limit + "|" + Stock.Version +
                "|" + OpenKeys() + "|" + AskedVersion + "|" + WellStockedPlugin.BigOrderSize.Value.ToString(
                    CultureInfo.InvariantCulture);
            // A change in any part of the key drops the picks of every trader.
            if (s_bigFor != kept)
            {
                s_bigs.Clear();
                s_bigFor = kept;
            }

            List<BigOrder> bigs;
            if (s_bigs.TryGetValue(trader ?? "", out bigs))
            {
                return bigs;
            }

            bigs = new List<BigOrder>();
            try
            {
                List<StockItem> items = Stock.Items;
                if (limit > 0 && items != null)
                {
                    // Big orders ask for goods no trader sells, from the top tier
                    // of those and the one below it. Goods a trader sells are left
                    // out, and that is said.
                    List<StockItem> unsold = new List<StockItem>();
                    List<StockItem> sold = new List<StockItem>();
                    foreach (StockItem stock in items)
                    {
                        if (BossOpen(stock) && Orderable(stock))
                        {
                            (TraderSells(stock.Prefab) ? sold : unsold).Add(stock);
                        }
                    }

                    int top = unsold.Count > 0 ? unsold.Max(s => s.Tier) : 0;
                    // Top tier and the one below, and only goods that can be gathered at least 4
                    // times in the stretch, or with no daily rate (negative).
                    Func<StockItem, bool> enough = s => s.Tier >= top - 1 &&
                        (s.Daily < 0f || s.Daily * days >= 4f);
                    List<StockItem> pool = unsold.Where(enough).OrderBy(s => s.Prefab, StringComparer.Ordinal).ToList();

                    foreach (StockItem stock in sold)
                    {
                        // Goods the stock sells are left out quietly; only goods some trader sells
                        // are noted.
                        if (!enough(stock) || Stock.TraderUnit(stock.Prefab) > 0f)
                        {
                            continue;
                        }

                        Asked other = Cheapest(stock.Prefab);
                        if (other != null)
                        {
                            Note("big", stock.Prefab, "Big orders leave out " + ItemName(stock.Prefab) + ": " +
                                Whose(other) + " sells it for " + CoinText(other.Unit) + " each");
                        }
                    }

                    foreach (int i in Market.PickOrders(pool.Count, limit, Market.Seed(Ledger.World, start, trader,
                        "big")))
                    {
                        StockItem stock = pool[i];
                        float unit = UnitPrice(stock.Prefab, null);
                        if (unit <= 0f)
                        {
                            continue;
                        }

                        int amount = Market.OrderAmountFor(unit, stock.Trade.m_prefab.m_itemData.m_shared.m_maxStackSize,
                            stock.Daily);
                        bigs.Add(new BigOrder
                        {
                            Stock = stock, Unit = unit,
                            Amount = Market.BigAmount(amount, WellStockedPlugin.BigOrderSize.Value, stock.Daily, days)
                        });
                    }
                }
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Picking big orders failed: " + exception.Message);
            }

            s_bigs[trader ?? ""] = bigs;
            return bigs;
        }

        // The big orders picked for each trader, kept while what they depend on
        // stays the same, and the goods they want, worked out once per frame.
        static readonly Dictionary<string, List<BigOrder>> s_bigs = new Dictionary<string, List<BigOrder>>(
            StringComparer.OrdinalIgnoreCase);
        static string s_bigFor;
        static int s_wantedFrame = -1;
        static readonly HashSet<string> s_wanted = new HashSet<string>(StringComparer.Ordinal);

        // Which progression keys (those a boss hands down) are set this world, as bits
        // by level - a pick that only depends on them is kept until one of them changes.
        static string OpenKeys()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                return "";
            }

            int bits = 0;
            for (int level = 2; level <= 8; level++)
            {
                string key = Stock.RequiredKey(level);
                if (!string.IsNullOrEmpty(key) && zone.GetGlobalKey(key))
                {
                    bits |= 1 << level;
                }
            }

            return bits.ToString();
        }

        /// <summary>
        /// The goods an unfilled big order of any trader wants, kept off the
        /// traders' lists until it is filled. Empty when "Not sold while wanted"
        /// is off or there are no big orders.
        /// </summary>
        internal static HashSet<string> Wanted()
        {
            // Worked out once per frame, since every list asked for in a frame needs it.
            if (s_wantedFrame == Time.frameCount)
            {
                return s_wanted;
            }

            s_wantedFrame = Time.frameCount;
            s_wanted.Clear();
            if (!WellStockedPlugin.NotSoldWhileWanted.Value || WellStockedPlugin.BigOrders.Value <= 0)
            {
                return s_wanted;
            }

            int days = Math.Max(1, WellStockedPlugin.BigOrderDays.Value);
            int start = Market.BigStart(Ledger.Day, days);
            foreach (string name in WellStockedPlugin.NameSet(WellStockedPlugin.ExtraTraders.Value))
            {
                foreach (BigOrder b in BigOrders(name))
                {
                    // Only unfilled big orders keep their goods off the lists.
                    if (Ledger.Get(Market.BigKey(start, name, b.Stock.Prefab)) < b.Amount)
                    {
                        s_wanted.Add(b.Stock.Prefab);
                    }
                }
            }

            return s_wanted;
        }

        internal static int Brought(Row r)
        {
            return r == null || r.OrderKey == null ? 0 : Ledger.Get(r.OrderKey);
        }

        internal static bool Filled(Row r)
        {
            return r != null && r.OrderKey != null && r.Amount > 0 && Brought(r) >= r.Amount;
        }

        internal static bool Deliver(Row r, Trader trader, out string message)
        {
            message = null;
            Player player = Player.m_localPlayer;
            StoreGui gui = StoreGui.instance;
            Trader.TradeItem line = gui != null ? SelectedField(gui) : null;
            if (player == null || gui == null || gui.m_coinPrefab == null || line == null ||
                r == null || r.Mode != ShopMode.Orders || r.OrderKey == null ||
                r.Prefab == null || r.Amount <= 0)
            {
                return false;
            }

            string name = Stock.Localized(line.m_prefab);
            if (Filled(r))
            {
                message = "This order is filled";
                return false;
            }

            // No more than is still wanted and what the player carries.
            int want = Market.OrderTake(r.Amount, Brought(r), Carried(player, r.Prefab));
            if (want <= 0)
            {
                message = "You have no " + name;
                return false;
            }

            int took = Take(player, r.Prefab, want);
            if (took <= 0)
            {
                message = "You have no " + name;
                return false;
            }

            // Deliveries are counted first, and coins come only with the one that fills the order.
            Ledger.Add(r.OrderKey, took);

            if (Filled(r))
            {
                GiveCoins(player, gui.m_coinPrefab, line.m_price);
                try
                {
                    trader.OnSold();
                }
                catch
                {
                }

                message = (r.Big ? "Big order filled: " : "Order filled: ") + line.m_price + " coins";
                // The filled line has to be drawn again, so the copy on screen is dropped.
                Forget();
            }
            else
            {
                int left = Market.OrderLeft(r.Amount, Brought(r));
                message = "Added " + took + " " + name + ". " + left + " more fill the order; " +
                    "whoever brings them gets the " + line.m_price + " coins";
            }

            return true;
        }

        // The services a trader sells, priced by how many bosses are down,
        // unless a service prices itself.
        static List<Trader.TradeItem> ServiceList(Trader trader)
        {
            List<Trader.TradeItem> list = new List<Trader.TradeItem>();
            string who = TraderName(trader);
            int downed = Ledger.BossesDown();
            foreach (Service service in Services.For(who))
            {
                Trader.TradeItem line = Made("service|" + who + "|" + service.Id, null);
                line.m_prefab = null;
                line.m_icon = service.Icon();
                line.m_name = service.Name;
                string extra = null;
                try
                {
                    extra = service.Extra != null ? service.Extra() : null;
                }
                catch
                {
                }

                line.m_tooltip = string.IsNullOrEmpty(extra) ? service.Description : service.Description + " " + extra;
                line.m_stack = 1;
                float mult = WellStockedPlugin.ServicePriceMultiplier.Value;
                line.m_price = service.Price != null
                    ? service.Price(mult)
                    : Market.ServicePrice(service.BasePrice, downed, mult);
                s_rows[line] = new Row { Mode = ShopMode.Services, Service = service };
                list.Add(line);
            }

            return list;
        }

        internal static bool BuyService(Row r, Trader trader, out string message)
        {
            message = null;
            Player player = Player.m_localPlayer;
            StoreGui gui = StoreGui.instance;
            Trader.TradeItem line = gui != null ? SelectedField(gui) : null;
            if (player == null || line == null || r == null || r.Mode != ShopMode.Services || r.Service == null)
            {
                return false;
            }

            string unavailable = r.Service.Unavailable(player);
            if (unavailable != null)
            {
                message = unavailable;
                return false;
            }

            if (Coins(player) < line.m_price)
            {
                message = "Not enough coins";
                return false;
            }

            // The service is applied before paying, so a failed one costs nothing.
            if (!r.Service.Apply(player, out message))
            {
                return false;
            }

            Pay(player, line.m_price);
            Services.Paid(r.Service, line.m_price);
            try
            {
                trader.OnBought(line);
            }
            catch
            {
            }

            return true;
        }

        internal static string CategoryOf(Trader.TradeItem t)
        {
            return Stock.Category(t != null ? t.m_prefab : null) ?? "Other";
        }

        // ----- Tabs, search and order -------------------------------

        // Keeps what the selected tab and the search text let through.
        static void Filter(List<Trader.TradeItem> list)
        {
            // Tab counting sees every tab, so the selected tab is ignored then.
            string tab = Tabs.Filtering && !CountingAll ? Tabs.Selected : "All";
            list.RemoveAll(t =>
            {
                if (t == null)
                {
                    return true;
                }

                if (tab == DealsTab)
                {
                    Row row = RowOf(t);
                    if (row == null || row.Percent <= 0)
                    {
                        return true;
                    }
                }
                else if (tab != "All" && CategoryOf(t) != tab)
                {
                    return true;
                }

                return !Market.Matches(NameOf(t), Search);
            });
        }

        static void Sort(List<Trader.TradeItem> list)
        {
            Comparison<Trader.TradeItem> byName = (a, b) =>
                string.Compare(NameOf(a), NameOf(b), StringComparison.CurrentCultureIgnoreCase);
            switch (WellStockedPlugin.Sort.Value)
            {
                case SortOrder.Cheapest:
                    StableSort(list, (a, b) =>
                    {
                        int c = a.m_price.CompareTo(b.m_price);
                        return c == 0 ? byName(a, b) : c;
                    });
                    return;
                case SortOrder.Dearest:
                    StableSort(list, (a, b) =>
                    {
                        int c = b.m_price.CompareTo(a.m_price);
                        return c == 0 ? byName(a, b) : c;
                    });
                    return;
                default:
                    StableSort(list, byName);
                    return;
            }
        }

        // A sort that keeps equal lines in the order they came in.
        static void StableSort(List<Trader.TradeItem> list, Comparison<Trader.TradeItem> compare)
        {
            List<KeyValuePair<int, Trader.TradeItem>> indexed =
                list.Select((t, i) => new KeyValuePair<int, Trader.TradeItem>(i, t)).ToList();
            indexed.Sort((x, y) =>
            {
                int c = compare(x.Value, y.Value);
                // Equal lines keep their first place, since List.Sort alone does not keep order.
                return c == 0 ? x.Key.CompareTo(y.Key) : c;
            });
            list.Clear();
            list.AddRange(indexed.Select(p => p.Value));
        }

        // ----- What one goods is called, here -------------------------------

        /// <summary>
        /// What a line is called, in the player's language, cached by the
        /// game's name key.
        /// </summary>
        internal static string NameOf(Trader.TradeItem t)
        {
            if (t == null)
            {
                return "";
            }

            // Lines without an item (services) are named by their own name key.
            string source = t.m_prefab != null ? t.m_prefab.m_itemData.m_shared.m_name : t.m_name ?? "";
            string name;
            if (s_names.TryGetValue(source, out name))
            {
                return name;
            }

            name = Localization.instance != null ? Localization.instance.Localize(source) : source;
            s_names[source] = name;
            return name;
        }

    }
}
