/*
 * Adds the extra controls to the trader window and keeps them in step with the shop's current
 * mode. Shown builds everything once per window, then re-applies the layout on each showing.
 * Layout, BuyButton, ShowDetails and Decorate are called from outside to refresh placement, the
 * Buy button and the list rows. Update applies typed search text after a short pause and tells the
 * caller whether the game's own keys may act. All state sits in static fields shared by these
 * calls. Any exception in Shown sets s_failed, and TearDown then restores the game's window; it is
 * never rebuilt while the game runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WellStocked
{
    // The extra parts of the trader window: the mode bar (Buy, Sell, Orders, Services), the search box,
    // the sort button and tabs, the details panel, Sell 1 and Buy all. Each button is a copy of the
    // window's own Buy button. The game's Sell button can be made a wide Sell valuables button at the
    // foot of the details column.
    internal static class Window
    {
        /// <summary>
        /// Doubles as the "already built" flag: Shown and Layout test it for null, and a destroyed
        /// GameObject compares equal to null in Unity, so a new trader window is rebuilt.
        /// </summary>
        static GameObject s_modeBar;
        static GameObject s_left;
        static GameObject s_details;
        static Button s_sortButton;
        /// <summary>
        /// One button per mode, filled by Build; Layout walks it to show, hide, place and colour
        /// each button.
        /// </summary>
        static readonly Dictionary<ShopMode, Button> s_modeButtons = new Dictionary<ShopMode, Button>();
        static Button s_sellOne;
        static Button s_buyAll;
        static UITooltip s_buyAllTip;
        /// <summary>
        /// Unscaled time of the last keystroke in the search box, or -1 when no change is waiting;
        /// Update moves s_typed into the filter once 0.3 s have passed.
        /// </summary>
        static float s_searchChangedAt = -1f;
        /// <summary>
        /// Trimmed text of the search box, not yet applied to Shop.Search until the pause in typing
        /// is over.
        /// </summary>
        static string s_typed = "";
        static TMP_InputField s_search;
        // The rectangle the extra parts go in: the trader window itself, or, where the window clips what
        // sticks out of it, a rectangle of its own laid over the window's place.
        static RectTransform s_host;
        static Image s_detailIcon;
        static TMP_Text s_detailTitle;
        static TMP_Text s_detailBody;
        /// <summary>
        /// The Buy button's label as first read by BuyButton, kept so Buy mode can put it back
        /// after Sell, Sell stack or Deliver.
        /// </summary>
        static string s_buyLabel;
        /// <summary>
        /// The last reason BuyButton wrote into the Buy tip; only a tip still equal to it is
        /// cleared, so a tip the game set is left alone.
        /// </summary>
        static string s_buyWhy;
        /// <summary>
        /// Set after the first search box's parts are logged, so the listing appears once per game
        /// run.
        /// </summary>
        static bool s_listedSearch;
        /// <summary>
        /// Together with s_tipCount and s_tipPrice, the item, count and price the Buy all tip was
        /// last written for; -1 means no count is cached.
        /// </summary>
        static Trader.TradeItem s_tipFor;
        static int s_tipCount = -1;
        static int s_tipPrice = -1;
        /// <summary>
        /// Shared buffer for GetWorldCorners, filled bottom-left, top-left, top-right,
        /// bottom-right, so [0] and [2] are opposite corners.
        /// </summary>
        static readonly Vector3[] s_corners = new Vector3[4];
        internal static bool SearchFocused => s_search != null && s_search.isFocused;

        // The search box holds the keyboard while it is typed in, or when it was left this frame or the
        // one before.
        internal static bool Typing => SearchFocused || (Time.frameCount - s_leftSearchFrame <= 1);
        /// <summary>
        /// Starts at -10 so that Typing's check against the frame count is false from the first
        /// frame.
        /// </summary>
        static int s_leftSearchFrame = -10;

        /// <summary>
        /// Called when the trader window opens: builds the extra parts the first time, shows a
        /// separate host again, loads the applied search text and runs Layout.
        /// </summary>
        internal static void Shown(StoreGui gui)
        {
            try
            {
                // After one failure the static flag keeps every later showing on the plain window.
                if (gui == null || s_failed)
                {
                    return;
                }
                if (s_modeBar == null)
                {
                    Build(gui);
                }
                // A separate host is a sibling of the window, so it is not hidden and shown with
                // it and is switched on here; when the host is the window's own panel nothing is
                // needed.
                if (s_host != null && s_host.transform != gui.m_rootPanel.transform)
                {
                    s_host.gameObject.SetActive(true);
                }
                // Text typed but not yet applied is dropped here: the box returns to the filter
                // actually in use.
                s_typed = Shop.Search ?? "";
                if (s_search != null)
                {
                    // SetTextWithoutNotify keeps onValueChanged from firing, which would restart
                    // the search delay and set s_typed again.
                    s_search.SetTextWithoutNotify(s_typed);
                }
                Layout(gui);
                Ledger.Register();
                LogSellButton(gui);
            }
            catch (Exception exception)
            {
                // Marked failed before TearDown so a second exception inside TearDown cannot lead
                // to another build attempt.
                s_failed = true;
                WellStockedPlugin.Log.LogWarning($"The shop's extra buttons failed, the plain window is used: {exception}");
                TearDown(gui);
            }
        }

        static bool s_failed;
        static int s_builds;

        /// <summary>
        /// Called when the window closes: frees the keyboard and hides a separate host, which would
        /// otherwise stay over the closed window's place.
        /// </summary>
        internal static void Hidden()
        {
            Unfocus();
            StoreGui gui = StoreGui.instance;
            if (s_host != null && gui != null && s_host.transform != gui.m_rootPanel.transform)
            {
                s_host.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Undoes Build after a failure. The Sell button revert and the destroying sit in separate
        /// try blocks, so a failure in the first still lets the created objects be removed.
        /// Afterwards the fields are null and the shop is back in Buy mode with the All tab and no
        /// search, and the list is redrawn.
        /// </summary>
        static void TearDown(StoreGui gui)
        {
            try
            {
                RevertSellValuables(gui);
            }
            catch
            {
            }
            try
            {
                // The Sell 1 and Buy all entries are resolved to their GameObjects only when the
                // buttons exist; null entries are skipped in the loop.
                foreach (GameObject go in new GameObject[]
                {
                    s_modeBar, s_left, s_details,
                    s_sellOne != null ? s_sellOne.gameObject : null,
                    s_buyAll != null ? s_buyAll.gameObject : null
                })
                {
                    if (go != null)
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                // Only a host made by Host is destroyed; when the host is the window's own panel
                // it belongs to the game.
                if (s_host != null && gui != null && s_host.transform != gui.m_rootPanel.transform)
                {
                    UnityEngine.Object.Destroy(s_host.gameObject);
                }
                // Layout may have hidden the game's Sell button in Orders or Services mode, so it
                // is shown again for the plain window.
                if (gui != null && gui.m_sellButton != null)
                {
                    gui.m_sellButton.gameObject.SetActive(true);
                }
            }
            catch
            {
            }
            s_details = null;
            s_left = null;
            s_modeBar = null;
            s_search = null;
            s_sellOne = null;
            s_buyAll = null;
            s_buyAllTip = null;
            s_host = null;
            s_sellUsable = false;
            s_sellPanel = null;
            s_sellLabel = null;
            s_sellHint = null;
            s_sellIcon = null;
            s_sellTab = null;
            s_sellTip = null;
            // Kept as the text LogSellButton reports for the game's Sell button from now on.
            s_sellWhy = "left as the game made it (the shop's extra buttons failed)";
            Shop.Mode = ShopMode.Buy;
            Tabs.Selected = "All";
            Shop.Search = "";
            Shop.Forget();
            ShopPatches.RefreshList(toTop: false);
        }

        /// <summary>
        /// Takes focus away from the search box in two steps: DeactivateInputField ends editing,
        /// and clearing the EventSystem selection stops the box from being selected again. Errors
        /// are swallowed because it also runs from Hidden and TearDown.
        /// </summary>
        static void Unfocus()
        {
            try
            {
                if (s_search == null)
                {
                    return;
                }
                if (s_search.isFocused)
                {
                    s_search.DeactivateInputField();
                }
                if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == s_search.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
            catch
            {
            }
        }

        // Whether the game's own keys may act: false while the search box holds the keyboard. The text
        // only goes into the filter a moment after letters stop coming, so the shop isn't rearranged
        // letter by letter.
        internal static bool Update(StoreGui gui)
        {
            // The pending text is applied once no key has come for 0.3 s. For example, with the
            // last key at 10.00 s, a frame at 10.20 s waits and a frame at 10.31 s applies it.
            // Values of 0 or below mean nothing is waiting.
            if (s_searchChangedAt > 0f && Time.unscaledTime - s_searchChangedAt > 0.3f)
            {
                s_searchChangedAt = -1f;
                // Text typed and then deleted back to the current filter causes no refresh.
                if (Shop.Search != s_typed)
                {
                    Shop.Search = s_typed;
                    ShopPatches.RefreshList(toTop: true);
                }
            }
            // Outside the search box, and more than one frame after leaving it, the game's keys
            // act as usual.
            if (!Typing)
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            Trader trader = Shop.TraderOf(gui);
            // When the player is dead, the trader is gone or the player has walked past the
            // window's hide distance, the box gives up the keyboard and the game's keys are
            // allowed again.
            if (player == null || player.IsDead() || trader == null
                || Vector3.Distance(trader.transform.position, player.transform.position) > gui.m_hideDistance)
            {
                // The box shouldn't stay armed for the next visit, where the first key pressed would
                // land in it unseen.
                Unfocus();
                return true;
            }
            // s_leftSearchFrame is set before unfocusing so that Typing stays true this frame and
            // the next, and the Escape or Return that ended typing is not also taken by the game.
            if (SearchFocused && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                // Return and Escape take the keyboard back to the shop.
                s_leftSearchFrame = Time.frameCount;
                Unfocus();
            }
            // False while typing, including on the frame the box is left.
            return false;
        }

        /// <summary>
        /// Creates every extra part under the host. ForgetOldWindow must run first because it reads
        /// the previous window's Sell tab before CheckSellButton clears it. Host must run before
        /// BuildBuyAll and CheckSellButton, which both read s_host.
        /// </summary>
        static void Build(StoreGui gui)
        {
            ForgetOldWindow();
            RectTransform window = Host(gui);
            s_modeBar = new GameObject("sylero_ws_modes", typeof(RectTransform));
            RectTransform bar = (RectTransform)s_modeBar.transform;
            bar.SetParent(window, false);
            // Anchored at the host's top-left with a bottom-left pivot, so the bar stands above
            // the window's top edge, 6 units clear of it.
            bar.anchorMin = bar.anchorMax = new Vector2(0f, 1f);
            bar.pivot = new Vector2(0f, 0f);
            bar.anchoredPosition = new Vector2(0f, 6f);
            bar.sizeDelta = new Vector2(520f, 34f);
            IgnoreLayout(s_modeBar);
            string[] labels = { "Buy", "Sell", "Orders", "Services" };
            // Label i goes to the mode whose value is i. The mode local is declared inside the
            // loop, so each click lambda captures its own mode. Buttons are 120 wide on a 126
            // step, leaving a 6 unit gap.
            for (int i = 0; i < 4; i++)
            {
                ShopMode mode = (ShopMode)i;
                Button button = MakeButton(gui, bar, labels[i], new Vector2(120f, 34f), () => SetMode(mode));
                RectTransform rt = (RectTransform)button.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                rt.pivot = new Vector2(0f, 0f);
                rt.anchoredPosition = new Vector2(i * 126f, 0f);
                s_modeButtons[mode] = button;
            }

            s_left = new GameObject("sylero_ws_left", typeof(RectTransform));
            RectTransform left = (RectTransform)s_left.transform;
            left.SetParent(window, false);
            // Top-left anchor with a top-right pivot puts the column outside the window's left
            // edge, 12 units to the left and 8 down.
            left.anchorMin = left.anchorMax = new Vector2(0f, 1f);
            left.pivot = new Vector2(1f, 1f);
            left.anchoredPosition = new Vector2(-12f, -8f);
            left.sizeDelta = new Vector2(160f, 80f);
            IgnoreLayout(s_left);
            s_search = MakeSearch(left);
            s_sortButton = MakeButton(gui, left, SortLabel(), new Vector2(160f, 32f), CycleSort);
            RectTransform sortRt = (RectTransform)s_sortButton.transform;
            sortRt.anchorMin = sortRt.anchorMax = new Vector2(1f, 1f);
            sortRt.pivot = new Vector2(1f, 1f);
            // With a search box, the sort button sits below it: 32 for the box plus a 6 gap gives
            // -38. The tabs start another 40 lower, at -78, or at -40 when there is no box.
            sortRt.anchoredPosition = new Vector2(0f, s_search != null ? -38f : 0f);
            Tabs.Create(gui, left, s_search != null ? -78f : -40f);

            // The details column is built before CheckSellButton, and SetUpSellButton later takes
            // its position and width for the Sell valuables footer.
            BuildDetails(gui, window);
            BuildSellOne(gui);
            BuildBuyAll(gui);
            CheckSellButton(gui);
        }

        // Counts the builds; a window without a Sell panel from before is a new one, and what was kept
        // about the old one's Sell button is let go.
        internal static void ForgetOldWindow()
        {
            // s_sellPanel is still non-null only if the previous window's Sell tab has not been
            // destroyed, in which case its moved state and saved rectangles stay valid. Otherwise
            // they describe a dead window and are dropped. Logging stops after ten builds.
            s_builds++;
            bool same = s_sellPanel != null;
            bool moved = s_sellMoved;
            if (!same)
            {
                s_sellMoved = false;
                s_sellRects.Clear();
                s_sellSibling = -1;
                s_sellLogged = false;
                s_sellCoverLogged = "";
            }
            if (s_builds <= 10)
            {
                WellStockedPlugin.Log.LogInfo($"Shop window: buttons built for the trader window (build {s_builds} since the game started)"
                    + (s_builds == 1 ? "" : (same
                        ? "; the same window as before, its Sell button left as it is"
                        : (moved
                            ? "; a new window, so its Sell button is set up afresh (the old one's Sell valuables button went with the old window)"
                            : "; a new window"))) + ".");
            }
        }

        // Sell 1 goes below Buy where Buy's parent doesn't clip it; otherwise it stands just after the
        // game's Sell button, in its place.
        static bool s_sellOneBelow;
        const float SellOneGap = 6f;

        /// <summary>
        /// Builds Sell 1 hidden; Layout shows it only in Sell mode.
        /// </summary>
        static void BuildSellOne(StoreGui gui)
        {
            RectTransform buy = gui.m_buyButton != null ? (RectTransform)gui.m_buyButton.transform : null;
            // Clipped checks every ancestor up to the root canvas, so a mask anywhere above Buy
            // rules out the placement below it.
            s_sellOneBelow = buy != null && buy.parent != null && !Clipped(buy.parent);
            if (s_sellOneBelow)
            {
                s_sellOne = MakeButton(gui, buy.parent, "Sell 1", buy.sizeDelta, SellOne);
                IgnoreLayout(s_sellOne.gameObject);
                PlaceSellOne(gui);
            }
            else if (gui.m_sellButton != null)
            {
                RectTransform sell = (RectTransform)gui.m_sellButton.transform;
                // Here Sell 1 takes the game's Sell button's size and anchoring. Its sibling index
                // is one higher, so it is drawn over that spot. In Sell mode Layout hides the
                // game's button unless it became Sell valuables.
                s_sellOne = MakeButton(gui, sell.parent, "Sell 1", sell.sizeDelta, SellOne);
                RectTransform rt = (RectTransform)s_sellOne.transform;
                rt.anchorMin = sell.anchorMin;
                rt.anchorMax = sell.anchorMax;
                rt.pivot = sell.pivot;
                rt.anchoredPosition = sell.anchoredPosition;
                rt.SetSiblingIndex(sell.GetSiblingIndex() + 1);
            }
            else
            {
                return;
            }
            s_sellOne.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only the below-Buy placement follows Buy; the other placement was fixed once in
        /// BuildSellOne.
        /// </summary>
        static void PlaceSellOne(StoreGui gui)
        {
            if (!s_sellOneBelow || s_sellOne == null || gui == null || gui.m_buyButton == null)
            {
                return;
            }
            PlaceBelow(gui, (RectTransform)s_sellOne.transform);
        }

        // Buy all: below Buy where Buy's parent doesn't clip it, otherwise on the host, at Buy's place
        // across. Its tip is the game's own, taken from Buy's.
        static void BuildBuyAll(StoreGui gui)
        {
            RectTransform buy = gui.m_buyButton != null ? (RectTransform)gui.m_buyButton.transform : null;
            if (buy == null)
            {
                return;
            }
            // When Buy's parent clips, Buy all goes on the host. Without a host there is nowhere
            // to put it, and no Buy all is made.
            s_buyAllBelow = buy.parent != null && !Clipped(buy.parent);
            if (!s_buyAllBelow && s_host == null)
            {
                return;
            }
            s_buyAll = MakeButton(gui, s_buyAllBelow ? buy.parent : s_host, "Buy all", buy.sizeDelta, delegate
            {
                // The click reads StoreGui.instance when pressed rather than keeping the gui
                // passed to the build.
                ShopPatches.BuyAll(StoreGui.instance);
            });
            IgnoreLayout(s_buyAll.gameObject);
            // MakeButton removed every tooltip from the copy, so a new UITooltip is added using
            // the prefab from Buy's own tip; without that prefab Buy all has no tip.
            UITooltip origin = gui.m_buyButton.GetComponent<UITooltip>();
            if (origin != null && origin.m_tooltipPrefab != null)
            {
                s_buyAllTip = s_buyAll.gameObject.AddComponent<UITooltip>();
                s_buyAllTip.m_tooltipPrefab = origin.m_tooltipPrefab;
                s_buyAllTip.m_topic = "";
                s_buyAllTip.m_text = BuyAllText;
            }
            PlaceBuyAll(gui);
            s_buyAll.gameObject.SetActive(false);
        }

        /// <summary>
        /// The general tip, used when UpdateBuyAll has no count or other reason to show.
        /// </summary>
        const string BuyAllText = "Buys as much of the selected good as you can in one go: as many as are left, you can pay for and have room for in your bag.";

        static bool s_buyAllBelow;

        /// <summary>
        /// Chooses between the two placements decided when the button was built.
        /// </summary>
        static void PlaceBuyAll(StoreGui gui)
        {
            if (s_buyAll == null || gui == null || gui.m_buyButton == null)
            {
                return;
            }
            if (s_buyAllBelow)
            {
                PlaceBelow(gui, (RectTransform)s_buyAll.transform);
            }
            else
            {
                PlaceOnHost(gui, (RectTransform)s_buyAll.transform);
            }
        }

        // Places a button the size of Buy's under the bottom edge of Buy's parent; nothing is written
        // when it already stands there.
        const float BelowWindow = 20f;

        static void PlaceBelow(StoreGui gui, RectTransform rt)
        {
            RectTransform buy = (RectTransform)gui.m_buyButton.transform;
            RectTransform parent = buy.parent as RectTransform;
            // Falls back to 32 when Buy has no real height yet, as before its first layout pass.
            float height = buy.rect.height > 1f ? buy.rect.height : 32f;
            Vector2 pos;
            // Used when Buy's anchors share one height. Example: parent rect with yMin -300 and
            // height 600, Buy anchored at y 0.5, 40 high with pivot y 0.5. The anchor line is at
            // -300 + 300 = 0. The pivot target is -300 - 20 - 20 = -340, so y = -340. The button
            // spans -360 to -320, its top 20 below the parent's bottom edge.
            if (parent != null && Mathf.Approximately(buy.anchorMin.y, buy.anchorMax.y))
            {
                Rect rect = parent.rect;
                float top = rect.yMin + rect.height * buy.anchorMin.y;
                float bottom = rect.yMin - BelowWindow - height * (1f - buy.pivot.y);
                pos = new Vector2(buy.anchoredPosition.x, bottom - top);
            }
            else
            {
                // With stretched anchors the anchor line is unknown, so the button is put one Buy
                // height plus 6 below Buy.
                pos = buy.anchoredPosition - new Vector2(0f, height + 6f);
            }
            // Repeated calls write nothing when the button already matches, so the RectTransform
            // is not touched each time.
            if (rt.anchorMin == buy.anchorMin && rt.anchorMax == buy.anchorMax && rt.pivot == buy.pivot
                && rt.sizeDelta == buy.sizeDelta && rt.anchoredPosition == pos)
            {
                return;
            }
            rt.anchorMin = buy.anchorMin;
            rt.anchorMax = buy.anchorMax;
            rt.pivot = buy.pivot;
            rt.sizeDelta = buy.sizeDelta;
            rt.anchoredPosition = pos;
        }

        // Whether a mask between t and the root canvas cuts off what sticks out.
        static bool Clipped(Transform t)
        {
            while (t != null)
            {
                if (t.GetComponent<Canvas>() != null && t.parent == null)
                {
                    break;
                }
                if (t.GetComponent<UnityEngine.UI.Mask>() != null || t.GetComponent<RectMask2D>() != null)
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        static void PlaceOnHost(StoreGui gui, RectTransform rt)
        {
            if (s_host == null)
            {
                return;
            }
            ((RectTransform)gui.m_buyButton.transform).GetWorldCorners(s_corners);
            Vector3 a = s_host.InverseTransformPoint(s_corners[0]);
            Vector3 b = s_host.InverseTransformPoint(s_corners[2]);
            var size = new Vector2(b.x - a.x, b.y - a.y);
            // A size under one unit means Buy has not been laid out yet, and the placement is left
            // for a later call.
            if (size.x < 1f || size.y < 1f)
            {
                return;
            }
            Rect r = s_host.rect;
            // With anchors at the host's bottom-left, x is measured from the host's left edge.
            // Example: host xMin -400 and Buy's left edge at local x 150 give x 550. With a top
            // pivot, y -20 puts the button's top 20 below the host's bottom edge.
            var pos = new Vector2(a.x - r.xMin, -20f);
            var zero = Vector2.zero;
            var top = new Vector2(0f, 1f);
            // Nothing is written when anchors and pivot are already set and both size and position
            // lie within 0.1 units (a squared length under 0.01) of the wanted ones.
            if (rt.anchorMin == zero && rt.anchorMax == zero && rt.pivot == top)
            {
                Vector2 drift = rt.sizeDelta - size;
                if (drift.sqrMagnitude < 0.01f)
                {
                    drift = rt.anchoredPosition - pos;
                    if (drift.sqrMagnitude < 0.01f)
                    {
                        return;
                    }
                }
            }
            rt.anchorMax = rt.anchorMin = zero;
            rt.pivot = top;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        // Sell 1: one piece of the selected row sold to the trader.
        static void SellOne()
        {
            StoreGui gui = StoreGui.instance;
            // Works only in Sell mode and on a row of the Sell list.
            if (gui == null || Shop.Mode != ShopMode.Sell)
            {
                return;
            }
            Row row = Shop.RowOf(Shop.SelectedField(gui));
            if (row == null || row.Mode != ShopMode.Sell)
            {
                return;
            }
            string message;
            // message is what to show the player, and sold tells whether something was sold; only
            // then is the list built again.
            bool sold = Shop.SellRow(row, Shop.TraderOf(gui), out message, one: true);
            if (!string.IsNullOrEmpty(message))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message, 0, null);
            }
            if (sold)
            {
                // The list is rebuilt without toTop, unlike a mode change or a new search, which
                // pass true.
                Shop.Forget();
                ShopPatches.RefreshList(false);
            }
        }

        // The game's Sell button as a Sell valuables button: its tab (SellPanel) is laid along the foot
        // of the details column, the tab's image turned off, and the button given a label like the Buy
        // button's. Everything changed is saved first so it can be put back.
        const float SellFooter = 64f;
        /// <summary>
        /// The tip given to the moved Sell button; the original tip is kept in s_sellTipText.
        /// </summary>
        const string SellValuablesTip = "Sells one stack of your valuables (amber, pearls, rubies and the like) per click, for their full worth.";
        /// <summary>
        /// Set by CheckSellButton when every condition for moving the button holds for this window.
        /// </summary>
        static bool s_sellUsable;
        /// <summary>
        /// Whether the button is reshaped now; MoveSellButton and RevertSellValuables each act only
        /// from the opposite state.
        /// </summary>
        static bool s_sellMoved;
        static RectTransform s_sellPanel;
        static TMP_Text s_sellLabel;
        static RectTransform s_sellIcon;
        static RectTransform s_sellHint;
        static Image s_sellTab;
        static UITooltip s_sellTip;
        /// <summary>
        /// s_sellTabOn, s_sellTipText and s_sellLabelWas keep what MoveSellButton changed, so
        /// RevertSellValuables can put it back.
        /// </summary>
        static bool s_sellTabOn;
        static string s_sellTipText;
        static LabelState s_sellLabelWas;
        static bool s_sellLogged;
        /// <summary>
        /// Short reason for the Sell button's state, written into LogSellButton's report.
        /// </summary>
        static string s_sellWhy = "not set up yet";

        /// <summary>
        /// Saved rectangles in the order panel, button, label, then icon and hint when present.
        /// </summary>
        static readonly List<RectState> s_sellRects = new List<RectState>();
        /// <summary>
        /// The tab's original sibling index, or -1 when none has been saved.
        /// </summary>
        static int s_sellSibling = -1;

        /// <summary>
        /// One delegate instance, created once, is both added to and removed from the button's
        /// onClick.
        /// </summary>
        static readonly UnityAction s_afterSell = AfterGameSell;

        // What was last logged as drawn over the game's Sell button.
        static string s_sellCoverLogged = "";

        /// <summary>
        /// Clears what was known about the previous window's Sell button, then tests each condition
        /// in turn and records the first that fails. The host must be the window's own panel and
        /// nothing may clip it, because the footer sticks out below the window. The button must be
        /// the only child of a tab lying directly on the window, with a Text child, and Buy must
        /// have a font to copy. On success the parts are cached; the icon, gamepad hint, tab image
        /// and tip are optional.
        /// </summary>
        static void CheckSellButton(StoreGui gui)
        {
            s_sellUsable = false;
            s_sellPanel = null;
            s_sellLabel = null;
            s_sellHint = null;
            s_sellIcon = null;
            s_sellTab = null;
            s_sellTip = null;
            Button sell = gui.m_sellButton;
            RectTransform root = (RectTransform)gui.m_rootPanel.transform;
            RectTransform tab = sell != null ? sell.transform.parent as RectTransform : null;
            Transform text = sell != null ? sell.transform.Find("Text") : null;
            string problem = null;
            if (sell == null)
            {
                problem = "the window has no Sell button";
            }
            else if (s_host != root || Clipped(root))
            {
                problem = "the window cuts off what sticks out of it";
            }
            else if (tab == null || tab.parent != root)
            {
                problem = "it isn't on a tab of its own on the window (the game's SellPanel)";
            }
            else if (tab.childCount != 1)
            {
                problem = "its tab (" + tab.name + ") holds other things too";
            }
            else if (text == null || text.GetComponent<TMP_Text>() == null)
            {
                problem = "it has no Text child to show a label in";
            }
            else if (gui.m_buyButton == null || gui.m_buyButton.GetComponentInChildren<TMP_Text>(true) == null)
            {
                problem = "the Buy button has no text to take the font from";
            }
            if (problem != null)
            {
                s_sellWhy = "left as the game made it: " + problem;
                // Logged as a warning on each build that finds the button unusable.
                WellStockedPlugin.Log.LogWarning("The game's Sell button can't be made a Sell valuables button, it's left as the game made it: " + problem + ".");
                return;
            }
            s_sellUsable = true;
            s_sellPanel = tab;
            s_sellLabel = text.GetComponent<TMP_Text>();
            s_sellIcon = sell.transform.Find("Image") as RectTransform;
            s_sellHint = sell.transform.Find("gamepad_hint") as RectTransform;
            s_sellTab = tab.GetComponent<Image>();
            s_sellTip = sell.GetComponent<UITooltip>();
        }

        static void SetUpSellButton(StoreGui gui)
        {
            // Runs from every Layout, so switching the setting moves the button or puts it back
            // the next time the window lays out.
            bool wanted = s_sellUsable && WellStockedPlugin.SellValuablesButton.Value;
            if (wanted && !s_sellMoved)
            {
                MoveSellButton(gui);
            }
            else if (!wanted && s_sellMoved)
            {
                RevertSellValuables(gui);
            }
            if (s_sellUsable)
            {
                s_sellWhy = s_sellMoved
                    ? "made the wide Sell valuables button at the bottom of the details column (Buy and Sell tabs)"
                    : "left as the game's icon (Sell valuables button is off)";
            }
            // The rest places the footer and applies only while the button is moved.
            if (!s_sellMoved || s_sellPanel == null)
            {
                return;
            }
            RectTransform details = s_details != null ? (RectTransform)s_details.transform : null;
            // With the details panel on, the footer spans its width; otherwise it keeps a fixed
            // 240. Its x follows the details column, 12 when the column is missing, so both start
            // at the same place right of the window.
            bool wide = details != null && WellStockedPlugin.DetailsPanel.Value;
            var pos = new Vector2(details != null ? details.anchoredPosition.x : 12f, 0f);
            var size = new Vector2(wide ? details.sizeDelta.x : 240f, SellFooter);
            if (s_sellPanel.anchoredPosition != pos)
            {
                s_sellPanel.anchoredPosition = pos;
            }
            if (s_sellPanel.sizeDelta != size)
            {
                s_sellPanel.sizeDelta = size;
            }
        }

        /// <summary>
        /// Everything that is changed is saved first, and s_sellMoved is set before any change, so
        /// a failure halfway can be undone by RevertSellValuables.
        /// </summary>
        static void MoveSellButton(StoreGui gui)
        {
            try
            {
                RectTransform button = (RectTransform)gui.m_sellButton.transform;
                RectTransform label = (RectTransform)s_sellLabel.transform;
                s_sellRects.Clear();
                s_sellRects.Add(RectState.Of(s_sellPanel));
                s_sellRects.Add(RectState.Of(button));
                s_sellRects.Add(RectState.Of(label));
                if (s_sellIcon != null)
                {
                    s_sellRects.Add(RectState.Of(s_sellIcon));
                }
                if (s_sellHint != null)
                {
                    s_sellRects.Add(RectState.Of(s_sellHint));
                }
                s_sellSibling = s_sellPanel.GetSiblingIndex();
                s_sellLabelWas = LabelState.Of(s_sellLabel);
                s_sellTabOn = s_sellTab != null && s_sellTab.enabled;
                s_sellTipText = s_sellTip != null ? s_sellTip.m_text : null;
                s_sellMoved = true;
                if (s_sellTab != null)
                {
                    s_sellTab.enabled = false;
                }
                // Anchors at the window's bottom-right corner with a bottom-left pivot: x 12
                // starts the tab where the details column starts, and it rises 64 from the
                // window's bottom edge.
                s_sellPanel.anchorMin = s_sellPanel.anchorMax = new Vector2(1f, 0f);
                s_sellPanel.pivot = Vector2.zero;
                s_sellPanel.anchoredPosition = new Vector2(12f, 0f);
                s_sellPanel.sizeDelta = new Vector2(340f, SellFooter);
                // Moved to last so it is drawn over the other children of the window, the details
                // column among them.
                s_sellPanel.SetAsLastSibling();
                button.anchorMin = Vector2.zero;
                button.anchorMax = Vector2.one;
                button.pivot = new Vector2(0.5f, 0.5f);
                button.anchoredPosition = Vector2.zero;
                // Stretched over the tab and inset 16 on the left and right and 9.5 at top and
                // bottom: a 64 high tab gives a 45 high button.
                button.sizeDelta = new Vector2(-32f, -19f);
                if (s_sellIcon != null)
                {
                    s_sellIcon.anchorMin = s_sellIcon.anchorMax = s_sellIcon.pivot = new Vector2(0f, 0.5f);
                    s_sellIcon.anchoredPosition = new Vector2(6f, 0f);
                    s_sellIcon.sizeDelta = new Vector2(36f, 36f);
                }
                if (s_sellHint != null)
                {
                    s_sellHint.anchorMin = s_sellHint.anchorMax = Vector2.one;
                    s_sellHint.anchoredPosition = Vector2.zero;
                }
                label.anchorMin = Vector2.zero;
                label.anchorMax = Vector2.one;
                label.pivot = new Vector2(0.5f, 0.5f);
                // With the icon, the label starts at 46: the icon's 6 offset plus its 36 width
                // plus 4 of space. Without it, the label starts at 10.
                label.offsetMin = new Vector2(s_sellIcon != null ? 46f : 10f, 4f);
                label.offsetMax = new Vector2(-10f, -4f);
                TMP_Text buyText = gui.m_buyButton.GetComponentInChildren<TMP_Text>(true);
                s_sellLabel.font = buyText.font;
                s_sellLabel.fontSharedMaterial = buyText.fontSharedMaterial;
                s_sellLabel.enableAutoSizing = true;
                s_sellLabel.fontSizeMin = 10f;
                s_sellLabel.fontSizeMax = 18f;
                s_sellLabel.alignment = TextAlignmentOptions.Center;
                s_sellLabel.text = "Sell valuables";
                s_sellLabel.gameObject.SetActive(true);
                if (s_sellTip != null)
                {
                    s_sellTip.m_text = SellValuablesTip;
                }
                // The listener is added last; AfterGameSell then runs on each click of the game's
                // Sell button.
                gui.m_sellButton.onClick.AddListener(s_afterSell);
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogWarning("Making the game's Sell button a Sell valuables button failed, it's left as the game made it: " + exception.Message);
                try
                {
                    RevertSellValuables(gui);
                }
                catch
                {
                }
                // Marked unusable so SetUpSellButton does not try again for this window; the next
                // Build checks afresh.
                s_sellUsable = false;
                s_sellWhy = "left as the game made it: moving it failed (" + exception.Message + ")";
            }
        }

        static void RevertSellValuables(StoreGui gui)
        {
            if (!s_sellMoved)
            {
                return;
            }
            // Cleared before restoring, so a second call does nothing even if a restore below
            // throws.
            s_sellMoved = false;
            if (gui != null && gui.m_sellButton != null)
            {
                gui.m_sellButton.onClick.RemoveListener(s_afterSell);
            }
            // RectState.Restore skips rectangles that have been destroyed.
            foreach (RectState state in s_sellRects)
            {
                state.Restore();
            }
            s_sellRects.Clear();
            if (s_sellPanel != null && s_sellSibling >= 0)
            {
                s_sellPanel.SetSiblingIndex(s_sellSibling);
            }
            if (s_sellTab != null)
            {
                s_sellTab.enabled = s_sellTabOn;
            }
            if (s_sellLabel != null)
            {
                s_sellLabelWas.Restore(s_sellLabel);
            }
            if (s_sellTip != null && s_sellTipText != null)
            {
                s_sellTip.m_text = s_sellTipText;
            }
        }

        /// <summary>
        /// After the game's Sell button is clicked: in Sell mode the list is rebuilt, since goods
        /// have left the bag. In Buy mode, the only other mode where Layout shows the moved button,
        /// only the details text is redrawn.
        /// </summary>
        static void AfterGameSell()
        {
            try
            {
                StoreGui gui = StoreGui.instance;
                if (gui == null || !Shop.Open(gui))
                {
                    return;
                }
                if (Shop.Mode == ShopMode.Sell)
                {
                    Shop.Forget();
                    ShopPatches.RefreshList(false);
                }
                else
                {
                    ShowDetails(gui);
                }
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("After the game's Sell button: " + exception.Message);
            }
        }

        // Logs where the game's Sell button is on screen and which of the extra parts are drawn over or
        // under it: once, and again when what covers it changes.
        static void LogSellButton(StoreGui gui)
        {
            try
            {
                if (gui == null)
                {
                    return;
                }
                // The reason line is logged after the report, or alone when the window has no Sell
                // button.
                string why = "Game's Sell button: " + s_sellWhy + ".";
                if (gui.m_sellButton == null)
                {
                    if (!s_sellLogged)
                    {
                        WellStockedPlugin.Log.LogInfo(why);
                    }
                    s_sellLogged = true;
                    return;
                }
                RectTransform sell = (RectTransform)gui.m_sellButton.transform;
                Canvas canvas = sell.GetComponentInParent<Canvas>();
                Canvas rootCanvas = canvas != null ? canvas.rootCanvas : null;
                // On a Screen Space Overlay canvas world corners are already screen pixels, so no
                // camera is used.
                Camera cam = rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
                Rect sellRect = ScreenRect(sell, cam);
                // Inactive objects are left out, so only what can be drawn is compared.
                RectTransform[] all = gui.GetComponentsInChildren<RectTransform>(false);
                int sellIndex = Array.IndexOf(all, sell);
                var over = new List<string>();
                var under = new List<string>();
                for (int i = 0; i < all.Length; i++)
                {
                    RectTransform rt = all[i];
                    // Only the plugin's own objects that have a Graphic count, and never ones
                    // inside the Sell button or containing it.
                    if (!rt.name.StartsWith("sylero_ws_", StringComparison.Ordinal) || rt.IsChildOf(sell) || sell.IsChildOf(rt)
                        || rt.GetComponent<Graphic>() == null)
                    {
                        continue;
                    }
                    Rect rect = ScreenRect(rt, cam);
                    if (rect.Overlaps(sellRect))
                    {
                        (sellIndex < 0 || i > sellIndex ? over : under).Add(rt.name + " " + Box(rect));
                    }
                }
                string cover = string.Join(", ", over.ToArray());
                // After the first report, a new one is written only when something non-empty,
                // different from last time, covers the button.
                bool changed = over.Count > 0 && cover != s_sellCoverLogged;
                if (s_sellLogged && !changed)
                {
                    return;
                }
                s_sellLogged = true;
                s_sellCoverLogged = cover;
                string report = "Game's Sell button on screen at " + Box(sellRect) + ", shown: " + sell.gameObject.activeInHierarchy
                    + "; drawn over it: " + (over.Count > 0 ? cover : "nothing")
                    + (under.Count > 0 ? "; under it: " + string.Join(", ", under.ToArray()) : "") + ".";
                // A warning when the extra parts cover the button, otherwise an info line.
                if (over.Count > 0)
                {
                    WellStockedPlugin.Log.LogWarning(report);
                }
                else
                {
                    WellStockedPlugin.Log.LogInfo(report);
                }
                WellStockedPlugin.Log.LogInfo(why);
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Logging the game's Sell button failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Bottom-left and top-right corners in screen pixels; Min and Max order them so the Rect
        /// is valid whatever the projection does to them.
        /// </summary>
        static Rect ScreenRect(RectTransform t, Camera cam)
        {
            t.GetWorldCorners(s_corners);
            Vector2 a = cam != null ? (Vector2)cam.WorldToScreenPoint(s_corners[0]) : (Vector2)s_corners[0];
            Vector2 b = cam != null ? (Vector2)cam.WorldToScreenPoint(s_corners[2]) : (Vector2)s_corners[2];
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        static string Box(Rect r)
        {
            // For example "x 100-300, y 50-90 (200x40)", with values rounded to whole units.
            return string.Format("x {0:0}-{1:0}, y {2:0}-{3:0} ({4:0}x{5:0})", r.xMin, r.xMax, r.yMin, r.yMax, r.width, r.height);
        }

        // The window itself, unless it clips what sticks out of it; then a rectangle of its own beside
        // it, kept over the window's place.
        static RectTransform Host(StoreGui gui)
        {
            // Only the panel's own components are checked here; masks higher up are left to
            // Clipped in CheckSellButton, BuildSellOne and BuildBuyAll.
            RectTransform panel = (RectTransform)gui.m_rootPanel.transform;
            if (panel.GetComponent<UnityEngine.UI.Mask>() == null && panel.GetComponent<RectMask2D>() == null)
            {
                return s_host = panel;
            }
            GameObject go = new GameObject("sylero_ws_host", typeof(RectTransform));
            RectTransform host = (RectTransform)go.transform;
            // Added right after the window among its siblings, so it is drawn over it; Mirror then
            // gives it the window's anchoring, size and scale.
            host.SetParent(panel.parent, false);
            host.SetSiblingIndex(panel.GetSiblingIndex() + 1);
            Mirror(host, panel);
            IgnoreLayout(go);
            s_host = host;
            return host;
        }

        /// <summary>
        /// Copies anchors, pivot, position, size and scale but not rotation; Layout calls it again
        /// so the host follows the window.
        /// </summary>
        static void Mirror(RectTransform host, RectTransform panel)
        {
            host.anchorMin = panel.anchorMin;
            host.anchorMax = panel.anchorMax;
            host.pivot = panel.pivot;
            host.anchoredPosition = panel.anchoredPosition;
            host.sizeDelta = panel.sizeDelta;
            host.localScale = panel.localScale;
        }

        internal static void Layout(StoreGui gui)
        {
            // Does nothing before Build has run or after TearDown.
            if (s_modeBar == null || gui == null)
            {
                return;
            }
            if (s_host != null && s_host.transform != gui.m_rootPanel.transform)
            {
                Mirror(s_host, (RectTransform)gui.m_rootPanel.transform);
            }
            Trader trader = Shop.TraderOf(gui);
            int shown = 0;
            foreach (KeyValuePair<ShopMode, Button> pair in s_modeButtons)
            {
                // Unavailable modes are hidden, and the shown ones are packed from the left. For
                // example, with only Buy and Services available, Services moves to x 126. The
                // current mode's label turns gold.
                bool available = Shop.ModeAvailable(trader, pair.Key);
                pair.Value.gameObject.SetActive(available);
                if (!available)
                {
                    continue;
                }
                ((RectTransform)pair.Value.transform).anchoredPosition = new Vector2(shown * 126f, 0f);
                shown++;
                TMP_Text text = pair.Value.GetComponentInChildren<TMP_Text>(true);
                if (text != null)
                {
                    text.color = pair.Key == Shop.Mode ? new Color(1f, 0.85f, 0.4f) : Color.white;
                }
            }
            // A bar with a single mode would offer no choice and is hidden.
            s_modeBar.SetActive(shown > 1);
            bool goods = Shop.Mode == ShopMode.Buy || Shop.Mode == ShopMode.Sell;
            if (s_search != null)
            {
                // The search box follows only its setting, in every mode; the sort button appears
                // only in Buy and Sell.
                s_search.gameObject.SetActive(WellStockedPlugin.SearchBox.Value);
            }
            if (s_sortButton != null)
            {
                s_sortButton.gameObject.SetActive(goods);
                TMP_Text label = s_sortButton.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = SortLabel();
                }
            }
            Tabs.Refresh(gui, goods);
            if (s_details != null)
            {
                s_details.SetActive(WellStockedPlugin.DetailsPanel.Value);
                RectTransform rt = (RectTransform)s_details.transform;
                float height = ((RectTransform)gui.m_rootPanel.transform).rect.height;
                // The column follows the window's height once the window reports a real one.
                if (height > 100f)
                {
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
                }
            }
            // Runs before the visibility below, which depends on s_sellMoved as this call leaves
            // it.
            SetUpSellButton(gui);
            if (gui.m_sellButton != null)
            {
                // The game's Sell button shows in Buy mode, and in Sell mode only as the Sell
                // valuables button; Orders and Services hide it.
                gui.m_sellButton.gameObject.SetActive(Shop.Mode == ShopMode.Buy || (s_sellMoved && Shop.Mode == ShopMode.Sell));
            }
            if (s_detailBody != null)
            {
                // The details text keeps 72 units free at its foot while the footer shows: the
                // footer's 64 plus 8. activeSelf reads the flag set just above.
                bool footer = s_sellMoved && gui.m_sellButton != null && gui.m_sellButton.gameObject.activeSelf;
                ((RectTransform)s_detailBody.transform).offsetMin = new Vector2(16f, footer ? 72f : 16f);
            }
            if (s_sellOne != null)
            {
                // Sell 1 is placed again before it is shown, in case Buy has moved.
                if (Shop.Mode == ShopMode.Sell)
                {
                    PlaceSellOne(gui);
                }
                s_sellOne.gameObject.SetActive(Shop.Mode == ShopMode.Sell);
            }
            if (s_buyAll != null)
            {
                bool show = Shop.Mode == ShopMode.Buy && WellStockedPlugin.BuyAllButton.Value;
                if (show)
                {
                    PlaceBuyAll(gui);
                }
                s_buyAll.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// A new mode starts on the All tab with nothing selected, and the list is redrawn from the
        /// top.
        /// </summary>
        static void SetMode(ShopMode mode)
        {
            StoreGui gui = StoreGui.instance;
            Shop.Mode = mode;
            Tabs.Selected = "All";
            if (gui != null)
            {
                Shop.SelectedField(gui) = null;
            }
            Shop.Forget();
            Layout(gui);
            ShopPatches.RefreshList(toTop: true);
        }

        static string SortLabel()
        {
            // Any value other than Cheapest and Dearest shows as A-Z.
            switch (WellStockedPlugin.Sort.Value)
            {
                case SortOrder.Cheapest:
                    return "Sort: cheapest";
                case SortOrder.Dearest:
                    return "Sort: dearest";
                default:
                    return "Sort: A-Z";
            }
        }

        static void CycleSort()
        {
            // Steps through the three values and wraps with % 3: 0 → 1 → 2 → 0. The button's label
            // is rewritten by Layout, not here.
            WellStockedPlugin.Sort.Value = (SortOrder)(((int)WellStockedPlugin.Sort.Value + 1) % 3);
        }

        /// <summary>
        /// Keeps a layout group on the parent from moving or resizing the object; an existing
        /// LayoutElement is reused.
        /// </summary>
        static void IgnoreLayout(GameObject go)
        {
            (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).ignoreLayout = true;
        }

        // A copy of the window's Buy button, without its gamepad hints and tip, with a click of its own.
        internal static Button MakeButton(StoreGui gui, Transform parent, string label, Vector2 size, Action onClick)
        {
            // Copying Buy gives the button the window's look and font.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_buyButton.gameObject, parent);
            go.name = "sylero_ws_button_" + label.Replace(' ', '_');
            // DestroyImmediate removes the parts at once, so the lookups later in this method, and
            // the UITooltip BuildBuyAll adds, do not meet leftovers from Buy. Each hint object
            // goes before its pad.
            foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    UnityEngine.Object.DestroyImmediate(pad.m_hint);
                }
                if (pad != null)
                {
                    UnityEngine.Object.DestroyImmediate(pad);
                }
            }
            foreach (UITooltip tip in go.GetComponentsInChildren<UITooltip>(true))
            {
                UnityEngine.Object.DestroyImmediate(tip);
            }
            ((RectTransform)go.transform).sizeDelta = size;
            Button button = go.GetComponent<Button>();
            // A new, empty event drops every handler copied from Buy, so clicking the copy never
            // buys.
            button.onClick = new Button.ButtonClickedEvent();
            // A failing click is logged with the button's label instead of passing the exception
            // on to the UI.
            button.onClick.AddListener(() =>
            {
                try
                {
                    onClick();
                }
                catch (Exception exception)
                {
                    WellStockedPlugin.Log.LogWarning("Shop button '" + label + "' failed: " + exception.Message);
                }
            });
            // Buy may have been disabled when it was copied.
            button.interactable = true;
            TMP_Text text = go.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                text.enableAutoSizing = true;
                text.fontSizeMin = 10f;
                text.fontSizeMax = 18f;
                text.text = label;
            }
            return button;
        }

        // A copy of the build menu's search box.
        static TMP_InputField MakeSearch(RectTransform parent)
        {
            try
            {
                // Uses the HUD's build menu or, failing that, any loaded instance, including
                // inactive ones, found by Resources.FindObjectsOfTypeAll. The private
                // m_searchField is read through reflection.
                BuildUi buildUi = Hud.instance != null ? Hud.instance.m_buildUi : null;
                if (buildUi == null)
                {
                    buildUi = Resources.FindObjectsOfTypeAll<BuildUi>().FirstOrDefault();
                }
                TMP_InputField source = buildUi != null
                    ? AccessTools.Field(typeof(BuildUi), "m_searchField")?.GetValue(buildUi) as TMP_InputField
                    : null;
                if (source == null)
                {
                    WellStockedPlugin.Log.LogInfo("No search box to copy; the shop has no search.");
                    // A null return makes Build put the sort button and tabs at the top of the
                    // left column.
                    return null;
                }
                GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, parent);
                copy.name = "sylero_ws_search";
                copy.SetActive(true);
                foreach (LayoutElement element in copy.GetComponents<LayoutElement>())
                {
                    element.ignoreLayout = true;
                }
                RectTransform rt = (RectTransform)copy.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(160f, 32f);
                TMP_InputField field = copy.GetComponent<TMP_InputField>();
                // All five events are replaced, so the copy no longer calls the build menu's
                // handlers.
                field.onValueChanged = new TMP_InputField.OnChangeEvent();
                field.onSubmit = new TMP_InputField.SubmitEvent();
                field.onEndEdit = new TMP_InputField.SubmitEvent();
                field.onSelect = new TMP_InputField.SelectionEvent();
                field.onDeselect = new TMP_InputField.SelectionEvent();
                field.SetTextWithoutNotify(Shop.Search ?? "");
                // Escape keeps what was typed rather than restoring the earlier text.
                field.restoreOriginalTextOnEscape = false;
                TMP_Text placeholder = field.placeholder as TMP_Text;
                if ((object)placeholder != null)
                {
                    placeholder.text = "Search...";
                }
                field.onValueChanged.AddListener(value =>
                {
                    // Each change only stores the text and restarts the pause; Update applies it.
                    // Surrounding spaces are trimmed, so "  axe " filters as "axe".
                    s_typed = (value ?? "").Trim();
                    s_searchChangedAt = Time.unscaledTime;
                });
                // Leaving the box by ending editing or by losing selection starts Typing's
                // one-frame grace.
                field.onEndEdit.AddListener(_ => s_leftSearchFrame = Time.frameCount);
                field.onDeselect.AddListener(_ => s_leftSearchFrame = Time.frameCount);
                HideExtras(field);
                return field;
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogInfo("Making the search box failed, the shop has no search: " + exception.Message);
                return null;
            }
        }

        // Hides everything on the copied box but its text, placeholder and viewport, and turns off its
        // gamepad hints; the first time, what the box is made of is logged.
        static void HideExtras(TMP_InputField field)
        {
            Transform root = field.transform;
            var keep = new HashSet<Transform>();
            // Adds a transform and each parent up to the box itself, so everything on the way to a
            // kept part stays visible.
            Action<Transform> keepPath = t =>
            {
                for (; t != null && t != root; t = t.parent)
                {
                    keep.Add(t);
                }
            };
            if (field.textViewport != null)
            {
                keepPath(field.textViewport);
            }
            if (field.textComponent != null)
            {
                keepPath(field.textComponent.transform);
            }
            if (field.placeholder != null)
            {
                keepPath(field.placeholder.transform);
            }
            var hidden = new List<string>();
            var parts = new List<string>();
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child == root)
                {
                    continue;
                }
                // Everything under the viewport is kept as well, not just the paths marked above.
                bool kept = keep.Contains(child) || (field.textViewport != null && child.IsChildOf(field.textViewport));
                if (!s_listedSearch)
                {
                    parts.Add(Describe(child, root) + (kept ? "" : " [hidden]"));
                }
                // Only objects still on are switched off and listed.
                if (!kept && child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    hidden.Add(child.name);
                }
            }
            foreach (Behaviour behaviour in root.GetComponents<Behaviour>())
            {
                // The box's own input field, its Image and LayoutElement, and anything already
                // disabled are left untouched.
                if (behaviour == null || behaviour is TMP_InputField || behaviour is Image || behaviour is LayoutElement || !behaviour.enabled)
                {
                    continue;
                }
                string type = behaviour.GetType().Name;
                // Matched by type name: UIGamePad, or any behaviour whose type name holds "Hint"
                // in any case.
                if (type == "UIGamePad" || type.IndexOf("Hint", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    behaviour.enabled = false;
                    hidden.Add(type);
                }
            }
            if (!s_listedSearch)
            {
                s_listedSearch = true;
                string components = string.Join(", ", root.GetComponents<Component>().Select(c => c != null ? c.GetType().Name : "?"));
                WellStockedPlugin.Log.LogInfo("Search box (a copy of the build menu's): " + components
                    + "; parts: " + (parts.Count == 0 ? "none" : string.Join("; ", parts))
                    + (hidden.Count == 0 ? ". Nothing to hide." : ". Hidden: " + string.Join(", ", hidden) + "."));
            }
        }

        static string Describe(Transform t, Transform root)
        {
            // Builds the path from the box down, such as "Text Area/Text", then appends the
            // components other than Transform, an "off" mark when inactive, and the position and
            // size.
            string path = t.name;
            for (Transform parent = t.parent; parent != null && parent != root; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            string components = string.Join("+", t.GetComponents<Component>()
                .Where(c => c != null && !(c is Transform))
                .Select(c => c.GetType().Name));
            RectTransform rt = t as RectTransform;
            string place = (object)rt != null
                ? string.Format(" at {0:0},{1:0} size {2:0}x{3:0}", rt.anchoredPosition.x, rt.anchoredPosition.y, rt.rect.width, rt.rect.height)
                : "";
            return path + " (" + components + (t.gameObject.activeSelf ? "" : ", off") + ")" + place;
        }

        // The details column to the right of the window: the selected good's icon, name and text.
        static void BuildDetails(StoreGui gui, RectTransform panel)
        {
            s_details = new GameObject("sylero_ws_details", typeof(RectTransform));
            RectTransform rt = (RectTransform)s_details.transform;
            rt.SetParent(panel, false);
            // Anchored to the window's top-right corner with a top-left pivot, so the column
            // begins 12 units right of the window.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(12f, 0f);
            // 560 is used when the window has no real height yet; Layout resizes the column later.
            float height = panel.rect.height > 100f ? panel.rect.height : 560f;
            rt.sizeDelta = new Vector2(340f, height);
            Image background = s_details.AddComponent<Image>();
            Image panelImage = gui.m_rootPanel.GetComponent<Image>();
            // Copies the window's sprite, tint and material so the column looks like the window;
            // without a sprite a plain dark colour is used.
            if (panelImage != null && panelImage.sprite != null)
            {
                background.sprite = panelImage.sprite;
                background.type = panelImage.type;
                background.material = panelImage.material;
                background.color = panelImage.color;
                background.pixelsPerUnitMultiplier = panelImage.pixelsPerUnitMultiplier;
            }
            else
            {
                background.color = new Color(0.08f, 0.07f, 0.06f, 0.9f);
            }
            // The background takes pointer events, so clicks on the column do not reach what lies
            // behind it.
            background.raycastTarget = true;
            GameObject icon = new GameObject("icon", typeof(RectTransform));
            RectTransform iconRt = (RectTransform)icon.transform;
            iconRt.SetParent(rt, false);
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 1f);
            iconRt.pivot = new Vector2(0f, 1f);
            iconRt.anchoredPosition = new Vector2(16f, -16f);
            iconRt.sizeDelta = new Vector2(64f, 64f);
            s_detailIcon = icon.AddComponent<Image>();
            s_detailIcon.preserveAspect = true;
            s_detailIcon.raycastTarget = false;
            TMP_Text template = gui.m_coinText;
            // The title starts at x 92: the icon's 16 offset plus its 64 width plus 12 of space.
            s_detailTitle = MakeText(rt, template, "title", new Vector2(92f, -16f), new Vector2(232f, 64f), 22f, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
            s_detailBody = MakeText(rt, template, "body", new Vector2(16f, -92f), new Vector2(308f, height - 108f), 16f, FontStyles.Normal, TextAlignmentOptions.TopLeft);
            RectTransform body = (RectTransform)s_detailBody.transform;
            // Stretched anchors replace the size given to MakeText: the body is inset 16 on the
            // left, right and bottom and 92 from the top, level with the icon's lower edge plus
            // 12.
            body.anchorMin = new Vector2(0f, 0f);
            body.anchorMax = new Vector2(1f, 1f);
            body.offsetMin = new Vector2(16f, 16f);
            body.offsetMax = new Vector2(-16f, -92f);
            IgnoreLayout(s_details);
        }

        /// <summary>
        /// A text anchored at the parent's top-left, with the font and material of the template
        /// when one is given.
        /// </summary>
        static TMP_Text MakeText(RectTransform parent, TMP_Text template, string name, Vector2 pos, Vector2 size, float fontSize, FontStyles style, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (template != null)
            {
                text.font = template.font;
                text.fontSharedMaterial = template.fontSharedMaterial;
            }
            text.fontSize = fontSize;
            // Only "title" shrinks to fit, from the given size down to 12; other texts keep their
            // size and end with an ellipsis when too long.
            text.enableAutoSizing = name == "title";
            text.fontSizeMin = 12f;
            text.fontSizeMax = fontSize;
            text.fontStyle = style;
            text.alignment = align;
            text.color = new Color(0.95f, 0.92f, 0.85f);
            text.richText = true;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        internal static void ShowDetails(StoreGui gui)
        {
            try
            {
                // Nothing is done while the column is hidden by its setting.
                if (s_details == null || !s_details.activeSelf || gui == null)
                {
                    return;
                }
                Trader.TradeItem item = Shop.SelectedField(gui);
                Trader trader = Shop.TraderOf(gui);
                // With no selection, the icon and title are blanked and the body shows the mode's
                // empty-list text.
                if (item == null)
                {
                    s_detailIcon.enabled = false;
                    s_detailTitle.text = "";
                    s_detailBody.text = Empty();
                    return;
                }
                Sprite icon = Details.Icon(item);
                s_detailIcon.sprite = icon;
                s_detailIcon.enabled = icon != null;
                s_detailTitle.text = Details.Title(item);
                s_detailBody.text = Details.Text(item, trader);
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Showing details failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Grey text for an empty list in each mode; Services shows nothing, and Buy and any other
        /// mode say nothing matches.
        /// </summary>
        static string Empty()
        {
            switch (Shop.Mode)
            {
                case ShopMode.Sell:
                    return "<color=#a8a8a8>Nothing you carry is worth anything to this trader. What you wear or hold is never offered.</color>";
                case ShopMode.Orders:
                    return "<color=#a8a8a8>No orders today.</color>";
                case ShopMode.Services:
                    return "";
                default:
                    return "<color=#a8a8a8>Nothing matches.</color>";
            }
        }

        // Marks the game's list rows: discounts, what's left, sold out, no longer wanted, orders'
        // progress and services that can't be had.
        internal static void Decorate(StoreGui gui, List<GameObject> elements)
        {
            try
            {
                Trader trader = Shop.TraderOf(gui);
                if (trader == null || elements == null)
                {
                    return;
                }
                // Rows are paired with the trader's goods by position, stopping at the shorter
                // list, so elements[i] is taken to show items[i].
                List<Trader.TradeItem> items = trader.GetAvailableItems();
                Player player = Player.m_localPlayer;
                int coins = Shop.Coins(player);
                for (int i = 0; i < elements.Count && i < items.Count; i++)
                {
                    GameObject element = elements[i];
                    Trader.TradeItem item = items[i];
                    Row row = Shop.RowOf(item);
                    if (element == null || row == null)
                    {
                        continue;
                    }
                    // The name and icon are looked for as direct children, the price at any depth;
                    // a row without a name is skipped.
                    TMP_Text name = element.transform.Find("name")?.GetComponent<TMP_Text>();
                    TMP_Text price = FindDeep(element.transform, "price")?.GetComponent<TMP_Text>();
                    Image icon = element.transform.Find("icon")?.GetComponent<Image>();
                    if (name == null)
                    {
                        continue;
                    }
                    switch (row.Mode)
                    {
                        case ShopMode.Buy:
                        {
                            int left = Shop.Left(row);
                            // A discounted row gets a gold "-N%" before its name, and a gold price
                            // when the player can pay it.
                            if (row.Percent > 0)
                            {
                                name.text = "<color=#ffcf4a>-" + row.Percent + "%</color> " + name.text;
                                if (price != null && item.m_price <= coins)
                                {
                                    price.color = new Color(1f, 0.81f, 0.29f);
                                }
                            }
                            if (left == 0)
                            {
                                name.text += " <color=#a8a8a8>(sold out)</color>";
                                Dim(name, price, icon);
                            }
                            else if (left > 0 && (row.Percent > 0 || left <= 5))
                            {
                                name.text += " <color=#a8a8a8>(" + left + " left)</color>";
                            }
                            break;
                        }
                        case ShopMode.Sell:
                            // Every Sell row starts white; valuables then turn gold.
                            Bright(name, price, icon);
                            if (row.Valuable)
                            {
                                name.color = new Color(1f, 0.81f, 0.29f);
                            }
                            else if (row.DemandKey != null && row.Step != Market.NoLimit
                                && (Market.DemandFactor(Shop.SoldSoFar(row), row.Step) <= 0f || item.m_price <= 0))
                            {
                                name.text += " <color=#a8a8a8>(wants no more)</color>";
                                Dim(name, price, icon);
                            }
                            break;
                        case ShopMode.Orders:
                        {
                            if (row.Big)
                            {
                                name.text = "<color=#ffcf4a>Big</color> " + name.text;
                            }
                            if (Shop.Filled(row))
                            {
                                name.text += " <color=#a8a8a8>(filled)</color>";
                                Dim(name, price, icon);
                                break;
                            }
                            int carried = Shop.Carried(player, row.Prefab);
                            int brought = Shop.Brought(row);
                            string progress = brought > 0 ? brought + "/" + row.Amount + " brought" : null;
                            // Example: Amount 20 with 5 brought. Carrying 15 or more can finish
                            // it, and the row shows "(5/20 brought)" in white. Carrying 3 shows
                            // "(5/20 brought, you have 3)", still white. Carrying none shows the
                            // same note with "you have 0", dimmed.
                            if (carried > 0 && carried >= row.Amount - brought)
                            {
                                if (progress != null)
                                {
                                    name.text += " <color=#a8a8a8>(" + progress + ")</color>";
                                }
                                Bright(name, price, icon);
                                break;
                            }
                            name.text += " <color=#a8a8a8>(" + (progress != null ? progress + ", " : "") + "you have " + carried + ")</color>";
                            if (carried > 0)
                            {
                                Bright(name, price, icon);
                            }
                            else
                            {
                                Dim(name, price, icon);
                            }
                            break;
                        }
                        case ShopMode.Services:
                            // A non-null reason from Unavailable means the service can't be had,
                            // and the row is dimmed.
                            if (player != null && row.Service.Unavailable(player) != null)
                            {
                                Dim(name, price, icon);
                            }
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Marking the list failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Grey name and price and a half-transparent icon; Bright sets them back to white.
        /// </summary>
        static void Dim(TMP_Text name, TMP_Text price, Image icon)
        {
            name.color = Color.grey;
            if (price != null)
            {
                price.color = Color.grey;
            }
            if (icon != null)
            {
                icon.color = new Color(1f, 1f, 1f, 0.5f);
            }
        }

        static void Bright(TMP_Text name, TMP_Text price, Image icon)
        {
            name.color = Color.white;
            if (price != null)
            {
                price.color = Color.white;
            }
            if (icon != null)
            {
                icon.color = Color.white;
            }
        }

        /// <summary>
        /// Depth-first: each child is checked and then searched through before its next sibling,
        /// and the first match wins.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            foreach (Transform child in root)
            {
                if (child.name == name)
                {
                    return child;
                }
                Transform found = FindDeep(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // The Buy button's label, whether it can be pressed and its tip, for the mode and the selection.
        internal static void BuyButton(StoreGui gui)
        {
            try
            {
                if (gui == null || gui.m_buyButton == null)
                {
                    return;
                }
                TMP_Text text = gui.m_buyButton.GetComponentInChildren<TMP_Text>(true);
                // Read only once, on the first call that finds the text.
                if (text != null && s_buyLabel == null)
                {
                    s_buyLabel = text.text;
                }
                Trader.TradeItem item = Shop.SelectedField(gui);
                Row row = Shop.RowOf(item);
                Player player = Player.m_localPlayer;
                UITooltip tip = gui.m_buyButton.GetComponent<UITooltip>();
                string label = s_buyLabel;
                string why = null;
                bool? enabled = null;
                switch (Shop.Mode)
                {
                    case ShopMode.Buy:
                        // In Buy mode only a sold-out row disables the button; otherwise enabled
                        // stays null and the game's own state is left.
                        if (row != null && Shop.Left(row) == 0)
                        {
                            enabled = false;
                            why = Shop.SoldOutText(row);
                        }
                        break;
                    case ShopMode.Sell:
                        // "Sell stack" when a row without Single holds more than one piece;
                        // otherwise "Sell". The button works only while the selected good has a
                        // price above zero.
                        label = row != null && row.Single == null && row.Amount > 1 ? "Sell stack" : "Sell";
                        enabled = row != null && item != null && item.m_price > 0;
                        if (row != null && item != null && item.m_price <= 0 && row.DemandKey != null)
                        {
                            why = Shop.NoMoreText(Shop.TraderOf(gui), Shop.NameOf(item));
                        }
                        if (s_sellOne != null)
                        {
                            // Sell 1 needs a stack of more than one whose single piece still
                            // fetches more than zero.
                            s_sellOne.interactable = row != null && row.Single == null && row.Amount > 1 && Shop.OnePrice(row) > 0;
                            PlaceSellOne(gui);
                        }
                        break;
                    case ShopMode.Orders:
                        label = "Deliver";
                        if (row == null)
                        {
                            enabled = false;
                        }
                        else if (Shop.Filled(row))
                        {
                            enabled = false;
                            why = "This order is filled";
                        }
                        else if (Shop.Carried(player, row.Prefab) <= 0)
                        {
                            enabled = false;
                            why = "You have none to add";
                        }
                        else
                        {
                            enabled = true;
                        }
                        break;
                    case ShopMode.Services:
                        if (row?.Service == null || player == null)
                        {
                            enabled = false;
                        }
                        else
                        {
                            why = row.Service.Unavailable(player);
                            // When the service itself is available but coins are short, the game's
                            // localized missing-requirement text is used, or "Not enough coins"
                            // without localization.
                            if (why == null && Shop.Coins(player) < item.m_price)
                            {
                                why = Localization.instance != null ? Localization.instance.Localize("$msg_missingrequirement") : "Not enough coins";
                            }
                            enabled = why == null;
                        }
                        break;
                }
                // The label is written only when it differs.
                if (text != null && label != null && text.text != label)
                {
                    text.text = label;
                }
                if (enabled.HasValue)
                {
                    gui.m_buyButton.interactable = enabled.Value;
                }
                // A reason of ours that no longer holds is cleared; a tip the game set is left.
                if (tip != null && why != null)
                {
                    // Remembered as our own reason, so it can be cleared once it no longer
                    // applies.
                    tip.m_text = s_buyWhy = why;
                }
                else if (tip != null && tip.m_text == s_buyWhy)
                {
                    tip.m_text = "";
                }
                if (Shop.Mode == ShopMode.Buy)
                {
                    UpdateBuyAll(gui, item, player, tip);
                }
            }
            catch (Exception exception)
            {
                WellStockedPlugin.Log.LogDebug("Updating the buy button failed: " + exception.Message);
            }
        }

        static void UpdateBuyAll(StoreGui gui, Trader.TradeItem item, Player player, UITooltip buyTip)
        {
            // Does nothing while the button is hidden or while a Buy all is in progress.
            if (s_buyAll == null || !s_buyAll.gameObject.activeSelf || ShopPatches.BuyingAll)
            {
                return;
            }
            PlaceBuyAll(gui);
            // A count is asked for only while Buy can be pressed; otherwise it is 0 and Buy all is
            // disabled too.
            int count = gui.m_buyButton.interactable ? Shop.BuyAllCount(item, player) : 0;
            s_buyAll.interactable = count > 0;
            if (s_buyAllTip == null)
            {
                return;
            }
            if (count > 0)
            {
                // The tip text is rebuilt only when the item, count or price changes.
                if (item == s_tipFor && count == s_tipCount && item.m_price == s_tipPrice)
                {
                    return;
                }
                s_tipFor = item;
                s_tipCount = count;
                s_tipPrice = item.m_price;
                // Example: count 3, PerPurchase 5 and price 40 give "Buys 15 x … for 120 coins".
                // The long keeps count times price from overflowing an int.
                s_buyAllTip.m_text = "Buys " + (count * Shop.PerPurchase(item)) + " x " + Shop.NameOf(item) + " for "
                    + ((long)count * item.m_price) + " coins in one go: as many as are left, you can pay for and have room for in your bag.";
                return;
            }
            s_tipFor = null;
            s_tipCount = -1;
            // Goods that are not plain are bought only one at a time, with Buy.
            if (item != null && !Shop.Plain(item))
            {
                s_buyAllTip.m_text = "This one is bought one at a time, with Buy";
                return;
            }
            // Otherwise Buy's own tip is copied when it has text, such as a sold-out reason;
            // failing that, the general text is used.
            if (item != null && buyTip != null && !string.IsNullOrEmpty(buyTip.m_text))
            {
                s_buyAllTip.m_text = buyTip.m_text;
                return;
            }
            s_buyAllTip.m_text = BuyAllText;
        }

        // What the game's Sell button label was, to be put back.
        struct LabelState
        {
            /// <summary>
            /// The label's state as MoveSellButton found it: active flag, auto sizing, font,
            /// material, sizes, alignment and text.
            /// </summary>
            internal bool Active;
            internal bool Auto;
            internal TMP_FontAsset Font;
            internal Material Shared;
            internal float Size;
            internal float Min;
            internal float Max;
            internal TextAlignmentOptions Align;
            internal string Text;

            internal static LabelState Of(TMP_Text t)
            {
                return new LabelState
                {
                    Active = t.gameObject.activeSelf, Auto = t.enableAutoSizing,
                    Font = t.font, Shared = t.fontSharedMaterial, Size = t.fontSize,
                    Min = t.fontSizeMin, Max = t.fontSizeMax, Align = t.alignment, Text = t.text
                };
            }

            /// <summary>
            /// The size is set after the minimum and maximum, and the object's active flag is set
            /// last.
            /// </summary>
            internal void Restore(TMP_Text t)
            {
                t.font = Font;
                t.fontSharedMaterial = Shared;
                t.enableAutoSizing = Auto;
                t.fontSizeMin = Min;
                t.fontSizeMax = Max;
                t.fontSize = Size;
                t.alignment = Align;
                t.text = Text;
                t.gameObject.SetActive(Active);
            }
        }

        // Where a rectangle was, to be put back.
        struct RectState
        {
            /// <summary>
            /// The rectangle and its anchors, pivot, anchored position and sizeDelta as they were
            /// saved.
            /// </summary>
            internal RectTransform Target;
            internal Vector2 AnchorMin;
            internal Vector2 AnchorMax;
            internal Vector2 Pivot;
            internal Vector2 Position;
            internal Vector2 Size;

            internal static RectState Of(RectTransform t)
            {
                return new RectState { Target = t, AnchorMin = t.anchorMin, AnchorMax = t.anchorMax, Pivot = t.pivot, Position = t.anchoredPosition, Size = t.sizeDelta };
            }

            internal void Restore()
            {
                // A destroyed target compares equal to null in Unity, so a rectangle of a closed
                // window is skipped.
                if (Target == null)
                {
                    return;
                }
                Target.anchorMin = AnchorMin;
                Target.anchorMax = AnchorMax;
                Target.pivot = Pivot;
                Target.anchoredPosition = Position;
                Target.sizeDelta = Size;
            }
        }
    }
}
