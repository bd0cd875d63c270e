/*
 * Builds and maintains a column of category tab buttons on the shop panel: All, Deals, then each
 * of Stock.Categories. Selected holds the chosen tab, and Filtering reports when it should narrow
 * the list. Clicking a tab sets Selected, clears Shop's cached state, refreshes the list and
 * recounts. UpdateCounts fetches the trader's items with CountingAll set, tallies them per
 * category, and hides, re-stacks and relabels the buttons. Refresh and UpdateCounts do nothing
 * until Create has built the bar.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WellStocked
{
    // Category tabs down the right edge of the shop's own panel.
    internal static class Tabs
    {
        /// <summary>
        /// Label of the unfiltered tab, the default selection and its key in s_buttons.
        /// </summary>
        internal const string All = "All";

        /// <summary>
        /// Falls back to All whenever the bar hides or the chosen category empties.
        /// </summary>
        internal static string Selected = All;

        private static GameObject s_root;
        /// <summary>
        /// Set while UpdateCounts runs, so any nested call returns at once instead of recounting.
        /// </summary>
        private static bool s_counting;
        private static float s_top;

        private static readonly Dictionary<string, Button> s_buttons = new Dictionary<string, Button>();

        /// <summary>
        /// True only when tabs are enabled, a tab other than All is chosen, and the bar is actually
        /// visible.
        /// </summary>
        internal static bool Filtering => WellStockedPlugin.ShowTabs.Value
             && Selected != All && s_root != null && s_root.activeInHierarchy;

        internal static void Create(StoreGui gui, RectTransform parent, float top)
        {
            s_top = top;
            s_root = new GameObject("sylero_ws_tabs", typeof(RectTransform));
            var rect = (RectTransform)s_root.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(0f, top);
            // Buttons are 32 tall and spaced 36 apart, so the third (i = 2) sits at -72.
            rect.sizeDelta = new Vector2(160f, 11f * 40f);

            var names = new[] { All, "Deals" }.Concat(Stock.Categories).ToArray();
            for (var i = 0; i < names.Length; i++)
            {
                var name = names[i];
                // The lambda captures this iteration's own name, so each button selects its own
                // tab.
                var button = Window.MakeButton(gui, rect, name, new Vector2(160f, 32f), () => Select(name));
                var r = (RectTransform)button.transform;
                r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
                r.pivot = new Vector2(1f, 1f);
                r.anchoredPosition = new Vector2(0f, -i * 36f);
                s_buttons[name] = button;
            }
        }

        internal static void Refresh(StoreGui gui, bool lists)
        {
            if (s_root == null)
            {
                return;
            }
            // A hidden bar drops the selection back to All so no invisible filter lingers.
            var show = WellStockedPlugin.ShowTabs.Value && lists;
            s_root.SetActive(show);
            if (!show && Selected != All)
            {
                Selected = All;
            }
            UpdateCounts(gui);
        }

        private static void Select(string tab)
        {
            Selected = tab;
            var gui = StoreGui.instance;
            // Cached state is cleared before the list refresh so the new filter takes effect.
            Shop.Forget();
            ShopPatches.RefreshList(true);
            UpdateCounts(gui);
        }

        internal static void UpdateCounts(StoreGui gui)
        {
            if (s_counting || gui == null || s_root == null || !s_root.activeSelf)
            {
                return;
            }
            var trader = Shop.TraderOf(gui);
            if (trader == null)
            {
                return;
            }

            s_counting = true;
            try
            {
                // No filter applies while we're counting, so every category
                // holds its own membership.
                List<Trader.TradeItem> items;
                // The finally clears the flag even if GetAvailableItems throws.
                Shop.CountingAll = true;
                try
                {
                    items = trader.GetAvailableItems();
                }
                finally
                {
                    Shop.CountingAll = false;
                }

                var categories = new Dictionary<string, int>();
                var deals = 0;
                foreach (var item in items)
                {
                    if (item == null) { continue; }
                    var row = Shop.RowOf(item);
                    // A discounted item counts under Deals and also under its own category.
                    if (row != null && row.Percent > 0) { deals++; }
                    var category = Stock.Category(item.m_prefab) ?? "Other";
                    categories.TryGetValue(category, out var n);
                    categories[category] = n + 1;
                }

                // Deals gets a key only when at least one item is discounted.
                if (deals > 0)
                {
                    categories["Deals"] = deals;
                }

                // Whatever was showing is gone. Back to All rather than an
                // empty view.
                if (Selected != All && !categories.ContainsKey(Selected))
                {
                    Selected = All;
                    Shop.Forget();
                    ShopPatches.RefreshList(false);
                }

                // Stacked straight down, sized to what's there. An empty tab's
                // gone rather than greyed, and the bar's away at one category.
                var shown = 0;
                foreach (var pair in s_buttons)
                {
                    int n;
                    var count = pair.Key == All ? items.Count
                        : categories.TryGetValue(pair.Key, out n) ? n : 0;
                    var show = pair.Key == All || count > 0;
                    // With fewer than two category keys, every button hides, All included, e.g.
                    // five items all in one category.
                    pair.Value.gameObject.SetActive(show && categories.Count > 1);
                    if (!show)
                    {
                        continue;
                    }
                    ((RectTransform)pair.Value.transform).anchoredPosition = new Vector2(0f, -shown * 36f);
                    shown++;

                    var label = pair.Value.GetComponentInChildren<TMP_Text>(true);
                    if (label != null)
                    {
                        label.text = $"{pair.Key} ({count})";
                        // The selected tab's colour wins over the Deals colour.
                        label.color = pair.Key == Selected ? new Color(1f, 0.85f, 0.4f)
                                    : pair.Key == "Deals" ? new Color(1f, 0.81f, 0.29f)
                                    : Color.white;
                    }
                }
            }
            finally
            {
                s_counting = false;
            }
        }
    }
}
