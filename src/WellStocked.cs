/*
 * Patches the game's trader store window through Harmony and hands list building, drawing,
 * selection and buying to Shop, Window, Tabs, Ledger and Services. Most patches catch exceptions,
 * so a failure either lets the game's own method run or is only logged. A normal purchase is split
 * in two: the prefix stores the row in s_buying and the coin count in s_coinsBefore, the game's
 * own purchase runs, and the postfix counts it in the Ledger only if coins went down. BuyAll calls
 * the game's update-button and buy methods again and again by reflection while BuyingAll is true,
 * which makes the list-filling and pickup-message patches stand aside until it ends. Way and
 * PriceSettings only hold data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WellStocked
{
    internal static class ShopPatches
    {
        /// <summary>
        /// Row handed from BuyPrefix to BuyPostfix; it is set only on the path where the game's own
        /// purchase is allowed to run in Buy mode, and each postfix clears it.
        /// </summary>
        private static Row s_buying;
        /// <summary>
        /// True only inside BuyAll's loop; while set, FillList is skipped entirely, local pickup
        /// messages are hidden and the postfix's "last one" messages stay quiet.
        /// </summary>
        internal static bool BuyingAll;

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on GetAvailableItems, so
        /// Shop.Available sees the list as they leave it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        private static void Available(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            try { Shop.Available(__instance, ref __result); }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("Trader list failed: " + ex.Message); }
        }

        /// <summary>Keeps the chosen item selected when the list is drawn again.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "GetSelectedItemIndex")]
        private static bool SelectedIndex(StoreGui __instance, ref int __result)
        {
            try
            {
                // Returning true lets the game's own GetSelectedItemIndex run instead.
                if (!WellStockedPlugin.KeepSelection.Value) { return true; }
                var trader = Shop.TraderOf(__instance);
                var selected = Shop.SelectedField(__instance);
                if (trader == null || selected == null) { return true; }
                var items = trader.GetAvailableItems();
                // The match is tried in three steps: the same object, then the same prefab and
                // stack, then the same prefab alone. This finds the item again after the list is
                // rebuilt with new TradeItem objects.
                var index = items.IndexOf(selected);
                if (index < 0 && selected.m_prefab != null)
                {
                    index = items.FindIndex(t => t != null && t.m_prefab == selected.m_prefab && t.m_stack == selected.m_stack);
                }
                if (index < 0 && selected.m_prefab != null)
                {
                    index = items.FindIndex(t => t != null && t.m_prefab == selected.m_prefab);
                }
                // When nothing matches, index stays -1 and becomes 0, so the first row is
                // reported.
                __result = Mathf.Max(0, index);
                return false;
            }
            catch { return true; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            try
            {
                // The value is thrown away; only reading the Stock.Items getter is wanted, and
                // only when the mod is enabled.
                if (WellStockedPlugin.Enabled.Value) { _ = Stock.Items; }
                Ledger.Join();
                Services.Restore(__instance);
            }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("Getting the shop ready at spawn failed: " + ex.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void GameStart()
        {
            try { Ledger.Register(); }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("Registering shop messages failed: " + ex.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "Show")]
        private static void ShowPrefix()
        {
            // Every opening starts in Buy mode on the All tab; the search text survives only when
            // KeepSearch is on.
            Shop.Mode = ShopMode.Buy;
            Tabs.Selected = "All";
            if (!WellStockedPlugin.KeepSearch.Value) { Shop.Search = ""; }
            Shop.Forget();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "Show")]
        private static void Shown(StoreGui __instance)
        {
            Window.Shown(__instance);
            Window.ShowDetails(__instance);
            // Puts the list scroll at 1, the same value RefreshList uses when asked to go to the
            // top.
            if (__instance.m_listScroll != null) { __instance.m_listScroll.value = 1f; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "Hide")]
        private static void Hidden() => Window.Hidden();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "Update")]
        private static bool UpdatePrefix(StoreGui __instance)
        {
            // Window.Update's result decides whether the game's Update runs; an exception lets it
            // run.
            try { return Window.Update(__instance); }
            catch { return true; }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "FillList")]
        private static bool Filling()
        {
            // During BuyAll the game's redraw is skipped on each purchase; BuyAll redraws once at
            // the end through RefreshList.
            if (BuyingAll) { return false; }
            Shop.Drawing();
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "FillList")]
        private static void Filled(StoreGui __instance, List<GameObject> ___m_itemList)
        {
            if (BuyingAll) { return; }
            try
            {
                Window.Decorate(__instance, ___m_itemList);
                Tabs.UpdateCounts(__instance);
                Window.ShowDetails(__instance);
            }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("After drawing the list: " + ex.Message); }
        }

        /// <summary>An index outside the list clears the selection instead of selecting.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "SelectItem")]
        private static bool SelectPrefix(StoreGui __instance, int index)
        {
            try
            {
                var trader = Shop.TraderOf(__instance);
                if (trader == null) { return true; }
                var count = trader.GetAvailableItems().Count;
                // Example: with 5 items, indices 0 to 4 go to the game; 5 or -1 clear the
                // selection and skip it.
                if (index >= 0 && index < count) { return true; }
                Shop.SelectedField(__instance) = null;
                return false;
            }
            catch { return true; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "SelectItem")]
        private static void Selected(StoreGui __instance) => Window.ShowDetails(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "UpdateBuyButton")]
        private static void BuyButton(StoreGui __instance) => Window.BuyButton(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static bool BuyPrefix(StoreGui __instance)
        {
            // Cleared first so that a row from an earlier click can never be counted by the
            // postfix.
            s_buying = null;
            try
            {
                var trader = Shop.TraderOf(__instance);
                var row = Shop.RowOf(Shop.SelectedField(__instance));
                var player = Player.m_localPlayer;
                string message = null;
                // A row belonging to another mode does nothing, and a selection with no row is
                // accepted only in Buy mode.
                if (row != null && row.Mode != Shop.Mode) { return false; }
                if (row == null && Shop.Mode != ShopMode.Buy) { return false; }
                bool done;
                switch (Shop.Mode)
                {
                    case ShopMode.Sell:
                        done = Shop.SellRow(row, trader, out message, false);
                        break;
                    case ShopMode.Orders:
                        done = Shop.Deliver(row, trader, out message);
                        break;
                    case ShopMode.Services:
                        done = Shop.BuyService(row, trader, out message);
                        break;
                    default:
                        // A sold-out row is refused with a message before the game can take coins
                        // for it.
                        if (row != null && Shop.Left(row) == 0)
                        {
                            if (player != null) { player.Message(MessageHud.MessageType.Center, Shop.SoldOutText(row), 0, null, false); }
                            return false;
                        }
                        s_buying = row;
                        // The postfix compares against this snapshot to tell whether the purchase
                        // really happened.
                        s_coinsBefore = Shop.Coins(player);
                        return true;
                }
                if (!string.IsNullOrEmpty(message) && player != null)
                {
                    player.Message(MessageHud.MessageType.Center, message, 0, null, false);
                }
                // A completed sell, delivery or service changes what the list shows, so the list
                // is redrawn in place without scrolling.
                if (done)
                {
                    Shop.Forget();
                    RefreshList(false);
                }
                return false;
            }
            catch (Exception ex)
            {
                WellStockedPlugin.Log.LogWarning("Shop action failed: " + ex);
                // After an exception, only Buy mode falls back to the game's own purchase.
                return Shop.Mode == ShopMode.Buy;
            }
        }

        /// <summary>Counts a purchase that took coins against the day's deals or the limited stock.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static void BuyPostfix(StoreGui __instance)
        {
            try
            {
                var row = s_buying;
                s_buying = null;
                if (row == null || Shop.Mode != ShopMode.Buy) { return; }
                // Example: 120 coins before and 120 after means nothing was bought, so nothing is
                // counted.
                if (Shop.Coins(Player.m_localPlayer) >= s_coinsBefore) { return; }
                // Deal rows (Percent above 0) count against DealKey, rows with a Limit of 0 or
                // more against StockKey, and any other row is unlimited and leaves the list
                // untouched.
                if (row.Percent > 0)
                {
                    Ledger.Add(row.DealKey, 1);
                    if (Shop.Left(row) == 0 && !BuyingAll)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That was the last one on offer today", 0, null, false);
                    }
                }
                else if (row.Limit >= 0)
                {
                    Ledger.Add(row.StockKey, 1);
                    if (Shop.Left(row) == 0 && !BuyingAll)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That was the last one; more " + Shop.StockBack, 0, null, false);
                    }
                }
                else
                {
                    return;
                }
                Shop.Forget();
                RefreshList(false);
            }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("Counting a purchase failed: " + ex.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ShowPickupMessage")]
        private static bool PickupMessage(Character __instance)
        {
            // Pickup messages are hidden only for the local player and only while buying all.
            return !BuyingAll || __instance != Player.m_localPlayer;
        }

        /// <summary>Buys the selected item again and again, silently, until the shop or the player cannot go on.</summary>
        internal static void BuyAll(StoreGui gui)
        {
            // Nothing happens if a buy-all is already running, the store is closed, the mode is
            // not Buy, or a reflected method or the buy button is missing.
            if (BuyingAll || !Shop.Open(gui) || Shop.Mode != ShopMode.Buy || BuySelected == null || UpdateBuy == null || gui.m_buyButton == null) { return; }
            var player = Player.m_localPlayer;
            var item = Shop.SelectedField(gui);
            var row = Shop.RowOf(item);
            if (player == null || !Shop.Plain(item) || row != null && row.Mode != ShopMode.Buy) { return; }
            var trader = Shop.TraderOf(gui);
            // The item must have at least one purchase possible before the loop starts.
            if (Shop.BuyAllCount(item, player) <= 0) { return; }

            var price = item.m_price;
            var bought = 0;
            var spent = 0;
            // The original effect lists are kept so that the finally block can put them back.
            var guiEffects = gui.m_buyEffects;
            var playerEffects = item.m_buyPlayerEffects;
            var traderEffects = trader.m_randomBuyFX;
            BuyingAll = true;
            try
            {
                // Market.BuyAllMost caps the number of purchases in a single run.
                for (var i = 0; i < Market.BuyAllMost; i++)
                {
                    UpdateBuy.Invoke(gui, null);
                    // The run stops when the buy button turns off, the selection moves to another
                    // item or the price changes, so it never buys at a different price.
                    if (!gui.m_buyButton.interactable || Shop.SelectedField(gui) != item || item.m_price != price) { break; }
                    var before = Shop.Coins(player);
                    BuySelected.Invoke(gui, null);
                    // Example: 200 coins before and 170 after gives a payment of 30; a payment of
                    // 0 or less means the purchase failed and the loop ends.
                    var paid = before - Shop.Coins(player);
                    if (paid <= 0) { break; }
                    spent += paid;
                    bought++;
                    // Effects are silenced only after the first purchase, so the first one still
                    // plays its effects and the rest are quiet.
                    gui.m_buyEffects = Silent;
                    item.m_buyPlayerEffects = Silent;
                    trader.m_randomBuyFX = Silent;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from MethodInfo.Invoke arrive wrapped, so the inner exception is the
                // one logged.
                WellStockedPlugin.Log.LogWarning("Buy all stopped: " + (ex.InnerException ?? ex));
            }
            finally
            {
                gui.m_buyEffects = guiEffects;
                item.m_buyPlayerEffects = playerEffects;
                trader.m_randomBuyFX = traderEffects;
                // Runs even after an exception, so the effects and the flag are always restored.
                BuyingAll = false;
            }

            try
            {
                if (bought > 0)
                {
                    // Example: 4 purchases of 5 items each gives 20.
                    var amount = bought * Shop.PerPurchase(item);
                    var text = "Bought " + amount + " x " + Shop.NameOf(item) + " for " + spent + " coins";
                    if (row != null && Shop.Left(row) == 0)
                    {
                        text += row.Percent > 0 ? ". That was the last on offer today" : ". That was the last; more " + Shop.StockBack;
                    }
                    else if (!player.GetInventory().HaveEmptySlot() && Shop.Coins(player) >= price)
                    {
                        text += ". Your bag is full";
                    }
                    player.Message(MessageHud.MessageType.Center, text, 0, null, false);
                    player.ShowPickupMessage(item.m_prefab.m_itemData, amount);
                }
            }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("Telling what Buy all bought failed: " + ex.Message); }
            // Because FillList was skipped during the loop, a single redraw here shows the final
            // state.
            Shop.Forget();
            RefreshList(false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "DiscoverLocation")]
        private static void LocationFound(Vector3 pos, Minimap.PinType type, string name, bool __result)
        {
            try { Services.FortuneArrived(pos, type, name, __result); }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("Checking the fortune's pin failed: " + ex.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void Died(Player __instance)
        {
            try
            {
                if (__instance == Player.m_localPlayer) { Services.Clear(__instance); }
            }
            catch { }
        }

        /// <summary>Keeps the game from taking keys while the search box is being typed in.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TextInput), "IsVisible")]
        private static void TextInputVisible(ref bool __result)
        {
            if (!__result && Window.Typing) { __result = true; }
        }

        internal static void RefreshList(bool toTop = false)
        {
            try
            {
                var gui = StoreGui.instance;
                if (!Shop.Open(gui)) { return; }
                // Invoking FillList by reflection still runs this class's Filling and Filled
                // patches.
                FillList.Invoke(gui, null);
                if (toTop && gui.m_listScroll != null) { gui.m_listScroll.value = 1f; }
            }
            catch (Exception ex) { WellStockedPlugin.Log.LogDebug("Refreshing the trader's list failed: " + ex.Message); }
        }

        /// <summary>
        /// Starts at -1 and is set again before each purchase the game is allowed to run.
        /// </summary>
        private static int s_coinsBefore = -1;
        private static readonly MethodInfo BuySelected = AccessTools.Method(typeof(StoreGui), "BuySelectedItem");
        private static readonly MethodInfo UpdateBuy = AccessTools.Method(typeof(StoreGui), "UpdateBuyButton");
        /// <summary>
        /// An empty effect list that is put in place of the real ones to silence the repeated buys
        /// in BuyAll.
        /// </summary>
        private static readonly EffectList Silent = new EffectList();
        private static readonly MethodInfo FillList = AccessTools.Method(typeof(StoreGui), "FillList");
    }

    /// <summary>One way of making an item: what comes out, how many, and what goes in.</summary>
    internal sealed class Way
    {
        public string Output;
        public WayKind Kind;
        public int OutputAmount = 1;
        public readonly List<KeyValuePair<string, int>> Inputs = new List<KeyValuePair<string, int>>();

        public Way(string output, int amount, WayKind kind)
        {
            Output = output;
            // An amount below 1 is raised to 1, so 0 or -3 both become 1.
            OutputAmount = Math.Max(1, amount);
            Kind = kind;
        }

        public Way In(string item, int amount)
        {
            // Ignores empty names, amounts of 0 or less, and an input equal to the output. It
            // returns the same Way so calls can be chained, as in new Way("x", 2, kind).In("a",
            // 3).In("b", 1).
            if (!string.IsNullOrEmpty(item) && amount > 0 && item != Output)
            {
                Inputs.Add(new KeyValuePair<string, int>(item, amount));
            }
            return this;
        }
    }

    /// <summary>
    /// Holds public fields with default values only; nothing in this class checks them, so any
    /// value, including a negative one, is accepted.
    /// </summary>
    internal sealed class PriceSettings
    {
        public float BaseRaw = 3f;
        public float Growth = 1.9f;
        public float CraftMarkup = 1.3f;
        public float SmeltMarkup = 1.5f;
        public float ProcessMarkup = 1.2f;
        public float CookMarkup = 1.4f;
        public float FermentMarkup = 1.5f;
        public float TimeBase = 0.5f;
        public float TimeUnit = 3f;
        public float TimeCap = 30f;
    }
}
