using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WellStocked
{
    /// <summary>
    /// Haldor's maps. Buy a map and the next time you click the world map, that spot is opened up around where you clicked, as if every point
    /// of it had been walked.
    /// </summary>
    internal static class MapSketch
    {
        /// <summary>
        /// Metres around the clicked spot, passed straight to Explore.
        /// </summary>
        internal const int Radius = 500;

        private const string Key = "sylero_ws_sketches";

        // Explore() is the call the game uses for land that has been walked, so the sketched land is kept like any other.
        private static readonly MethodInfo ExploreMethod = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
        private static readonly MethodInfo ScreenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new[] { typeof(Vector3) });
        private static readonly MethodInfo ClosestPin = AccessTools.Method(typeof(Minimap), "GetClosestPin", new[] { typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly PropertyInfo PinRadius = AccessTools.Property(typeof(Minimap), "PinInteractRadius");

        /// <summary>
        /// A second click within this time turns into a double click, which clears the wait before
        /// Place runs.
        /// </summary>
        private const float DoubleClickWait = 0.35f; // a click waits this long to see whether it is the first half of a double click
        private static bool s_waiting;
        private static Vector3 s_waitAt;
        private static float s_waitSince;
        private static float s_openAt = -1f;

        /// <summary>
        /// Both reflected methods are needed to place a sketch; without them clicks are left alone
        /// and sketches stay unspent.
        /// </summary>
        internal static bool Works { get { return ExploreMethod != null && ScreenToWorld != null; } }

        internal static int Count(Player player)
        {
            string raw;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(Key, out raw)) return 0;
            int count;
            // A negative or unreadable value counts as zero sketches.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ? Mathf.Max(0, count) : 0;
        }

        internal static void Add(Player player, int n)
        {
            if (player == null || player.m_customData == null) return;
            int count = Count(player) + n;
            // The key is removed at zero, so no empty entry stays in the player's saved data.
            if (count <= 0) player.m_customData.Remove(Key);
            else player.m_customData[Key] = count.ToString(CultureInfo.InvariantCulture);
        }

        internal static string Hint(Player player)
        {
            int n = Count(player);
            return "Click a spot on your map: Haldor sketches the land " + Radius + " m around it" + (n > 1 ? " (" + n + " sketches)" : "");
        }

        // Buying a sketch closes the shop and opens the world map a moment later, so the sketch can be placed.
        internal static void OpenSoon()
        {
            // About 0.15 s later; Tick does the opening, after the purchase has finished.
            s_openAt = Time.time + 0.15f;
        }

        internal static void Tick()
        {
            // Checked before the map-opening wait, so a pending click is placed even when no map
            // is due to open.
            if (s_waiting && Time.time - s_waitSince >= DoubleClickWait) Place();
            if (s_openAt < 0f || Time.time < s_openAt) return;
            // Reset before opening so an exception below does not retry every frame.
            s_openAt = -1f;
            try
            {
                if (StoreGui.instance != null && StoreGui.IsVisible()) StoreGui.instance.Hide();
                if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            }
            catch (Exception e) { WellStockedPlugin.Log.LogDebug("Opening the map failed: " + e.Message); }
        }

        private static void Place()
        {
            s_waiting = false;
            try
            {
                Player player = Player.m_localPlayer;
                Minimap map = Minimap.instance;
                if (player == null || map == null || Count(player) <= 0 || !Works) return;
                // The spot was taken at click time, so moving the map during the wait does not
                // move the sketch.
                ExploreMethod.Invoke(map, new object[] { s_waitAt, (float)Radius });
                // One sketch is spent only after Explore returned without throwing.
                Add(player, -1);
                int more = Count(player);
                player.Message(MessageHud.MessageType.Center, "Haldor's sketch is on your map" + (more > 0 ? " (" + more + " more to place)" : ""));
            }
            catch (Exception e) { WellStockedPlugin.Log.LogDebug("Placing a map sketch failed: " + e.Message); }
        }

        // A left click on the map waits to be placed, and a double click (OnMapDblClick) cancels it.
        // Prefixes, so the map's own click still happens and only the sketch is added.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        [HarmonyPrefix]
        private static void LeftClick(Minimap __instance)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || Count(player) <= 0 || !Works) return;
                Vector3 at = (Vector3)ScreenToWorld.Invoke(__instance, new object[] { ZInput.pointerPosition });
                // A click on a pin is left to that pin
                if (ClosestPin != null && PinRadius != null && ClosestPin.Invoke(__instance, new object[] { at, (float)PinRadius.GetValue(__instance), true }) != null) return;
                s_waiting = true;
                s_waitAt = at;
                s_waitSince = Time.time;
            }
            catch (Exception e)
            {
                // A failed click must not leave an older spot waiting to be placed.
                s_waiting = false;
                WellStockedPlugin.Log.LogDebug("Placing a map sketch failed: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        [HarmonyPrefix]
        private static void DoubleClick()
        {
            // Only cancels; the double click itself is still handled by the map.
            s_waiting = false;
        }

        // Opening the large map says how to place the sketches still waiting
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        [HarmonyPostfix]
        private static void MapOpened(Minimap.MapMode mode)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (mode == Minimap.MapMode.Large && player != null && Count(player) > 0)
                    player.Message(MessageHud.MessageType.Center, Hint(player));
            }
            catch { }
        }
    }
}
