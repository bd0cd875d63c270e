using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WellStocked
{
    /// <summary>
    /// How many of each shop line we have bought in this world, since the last refresh.
    ///
    /// The count is kept for everybody. It lives on the host: a player tells the host what was bought, and the host sends its counts back
    /// to everybody.
    ///
    /// It is saved per world, so a refresh survives a log out.
    /// </summary>
    internal static class Ledger
    {
        private const string RpcAdd = "sylero_ws_ledger_add"; // a player bought: { key, amount }
        private const string RpcAll = "sylero_ws_ledger_all"; // the host's copy of the counts
        private const string RpcAsk = "sylero_ws_ledger_ask"; // a player wants the host's counts

        private static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Lines a player bought in the last few seconds, and what the host said back. The host's answer arrives a moment late, and until it
        // does the local copy is missing what was just bought - so a refresh of the counts put the stock back.
        private static readonly Dictionary<string, KeyValuePair<int, float>> s_pending = new Dictionary<string, KeyValuePair<int, float>>(StringComparer.Ordinal);
        private static readonly List<KeyValuePair<string, int>> s_unsent = new List<KeyValuePair<string, int>>(); // bought before the host had the mod
        private static ZRoutedRpc s_registeredOn;
        private static bool s_hostHasMod;
        private static long s_loadedWorld = long.MinValue;
        private static int s_cleanedDay = int.MinValue;

        internal static int Day { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }

        /// <summary>A number that is the same for every player in this world and changes when the world is remade.</summary>
        internal static long World
        {
            get
            {
                // The seed comes first; the world id is only used when the generator is not up
                // yet, and 0 means neither could be read.
                try { if (WorldGenerator.instance != null) return WorldGenerator.instance.GetSeed(); } catch { }
                try { if (ZNet.instance != null) return ZNet.instance.GetWorldUID(); } catch { }
                return 0;
            }
        }

        private static bool IsHost { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        internal static int Get(string key)
        {
            int count;
            return !string.IsNullOrEmpty(key) && s_counts.TryGetValue(key, out count) ? count : 0;
        }

        /// <summary>One line of the shop was bought. Keep the count, and tell the host.</summary>
        internal static void Add(string key, int amount)
        {
            if (string.IsNullOrEmpty(key) || amount == 0) return;
            try
            {
                Register();
                Load();
                // The local copy rises at once so the shop shows the purchase before any answer
                // from the host.
                s_counts[key] = Get(key) + amount;
                if (IsHost)
                {
                    Tidy();
                    Save();
                    Broadcast(0); // everybody else gets the new count
                }
                else
                {
                    // Remembers the count this player expects the host to reach, and when, so
                    // OnAll can keep it for up to ten seconds.
                    s_pending[key] = new KeyValuePair<int, float>(s_counts[key], Time.realtimeSinceStartup);
                    // Before the host has the mod its copy of the count is still zero, so a refresh of the list would put the stock back.
                    if (s_hostHasMod) ZRoutedRpc.instance?.InvokeRoutedRPC(RpcAdd, key, amount);
                    else
                    {
                        // Capped at 500 entries so a host without the mod cannot make the list
                        // grow without end; purchases past that are only in the local save.
                        if (s_unsent.Count < 500) s_unsent.Add(new KeyValuePair<string, int>(key, amount));
                        Save();
                    }
                }
            }
            catch (Exception e) { WellStockedPlugin.Log.LogDebug("Counting a purchase failed: " + e.Message); }
        }

        internal static void Register()
        {
            ZRoutedRpc zrpc = ZRoutedRpc.instance;
            // Registration is per routed-RPC object: a new one means a new session, so the counts
            // of the old one are dropped and reloaded.
            if (zrpc == null || s_registeredOn == zrpc) return;
            s_registeredOn = zrpc; // every player registers, so nobody has to wait for a join event to know
            s_hostHasMod = false;
            // Counts, pending purchases and unsent purchases all belong to the previous session
            // and must not leak into the new world.
            s_counts.Clear(); s_pending.Clear(); s_unsent.Clear();
            // Forces the next Load to read the save again even if the world number is unchanged.
            s_loadedWorld = long.MinValue;
            zrpc.Register<string, int>(RpcAdd, OnAdd);
            zrpc.Register<string>(RpcAll, OnAll);
            zrpc.Register(RpcAsk, OnAsk);
        }

        /// <summary>Called when somebody joins the world, and once when this one starts.</summary>
        internal static void Join()
        {
            try
            {
                Register();
                Load();
                // The host needs no answer from anybody, so it never asks.
                if (IsHost) return; // the host counts its own purchases directly
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcAsk); // has to reach the host even if this player is not in its join radius
            }
            catch (Exception e) { WellStockedPlugin.Log.LogDebug("Asking for shop counts failed: " + e.Message); }
        }

        private static void OnAdd(long sender, string key, int amount)
        {
            // A client could post anything under this key, so it is only believed for a line that does exist and a sane amount.
            char kind; int when;
            // Amounts are only believed from 1 to 1000, and only for a key ParseKey accepts;
            // anything else is dropped without reply.
            if (!IsHost || string.IsNullOrEmpty(key) || amount <= 0 || amount > 1000 || !Market.ParseKey(key, out kind, out when)) return;
            Load();
            s_counts[key] = Get(key) + amount;
            Tidy();
            Save();
            Broadcast(0);
            // The shop's cached view is dropped and the open list rebuilt, so the stock shown
            // reflects another player's purchase.
            Shop.Forget();
            ShopPatches.RefreshList(false); // somebody else bought it while this shop is open
        }

        /// <summary>Somebody wants the host's counts. Send them.</summary>
        private static void OnAsk(long sender)
        {
            if (!IsHost) return;
            Load();
            Tidy();
            Broadcast(sender);
        }

        private static void Broadcast(long target)
        {
            // A target of 0 is passed for everybody; OnAsk passes the asking player's id so only
            // that player gets the answer.
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, RpcAll, Pack());
        }

        private static void OnAll(long sender, string packed)
        {
            if (IsHost) return; // the host is the authority; a copy coming back is always an older answer to a refresh it had
            // Read before s_hostHasMod is set, so the unsent purchases are sent only on the first
            // answer from the host.
            bool firstWord = !s_hostHasMod;
            s_hostHasMod = true; // so a purchase is counted by the host from now on, not waited on
            // The host's copy replaces the local one entirely; lines it does not have are dropped.
            s_counts.Clear();
            foreach (KeyValuePair<string, int> pair in Unpack(packed)) s_counts[pair.Key] = pair.Value;
            // A purchase the host has not counted yet is kept for a few seconds, until the host's count catches up.
            float now = Time.realtimeSinceStartup;
            foreach (string key in s_pending.Keys.ToList())
            {
                KeyValuePair<int, float> entry = s_pending[key];
                // A pending line ends once the host has caught up with it or ten seconds have
                // passed; until then the higher local count wins.
                if (Get(key) >= entry.Key || now - entry.Value > 10f) s_pending.Remove(key);
                else s_counts[key] = entry.Key;
            }
            // The host has started saying how many were bought, so a purchase made before it did can be counted too.
            if (firstWord && s_unsent.Count > 0)
            {
                foreach (KeyValuePair<string, int> pair in s_unsent) ZRoutedRpc.instance?.InvokeRoutedRPC(RpcAdd, pair.Key, pair.Value);
                s_unsent.Clear();
            }
            Shop.Forget();
            ShopPatches.RefreshList(false);
        }

        internal static string Pack()
        {
            StringBuilder sb = new StringBuilder();
            // Ordinal order makes the same counts always pack to the same text.
            foreach (KeyValuePair<string, int> pair in s_counts.OrderBy(p => p.Key, StringComparer.Ordinal))
                sb.Append(pair.Key).Append('=').Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append(';');
            return sb.ToString();
        }

        internal static IEnumerable<KeyValuePair<string, int>> Unpack(string packed)
        {
            // Newlines are accepted as separators too, because Save writes one entry per line.
            foreach (string part in (packed ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int cut = part.IndexOf('=');
                // A part with no '=' or with nothing before it is skipped.
                if (cut <= 0) continue;
                string key = part.Substring(0, cut).Trim();
                int value;
                char kind; int when;
                if (int.TryParse(part.Substring(cut + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                    && Market.ParseKey(key, out kind, out when)) yield return new KeyValuePair<string, int>(key, value);
            }
        }

        private static string FilePath(long world)
        {
            // A client saves to its own ".mine" file, so a player who also hosts the same world
            // keeps two files apart.
            return Path.Combine(Paths.ConfigPath, "sylero.WellStocked.ledger." + world.ToString(CultureInfo.InvariantCulture) + (IsHost ? "" : ".mine") + ".txt");
        }

        private static void Load()
        {
            long world = World;
            // Loads once per world; changing world reads the new file on the next call.
            if (world == s_loadedWorld) return;
            s_loadedWorld = world;
            // Once the host has answered, its copy is the count and the local file is not read.
            if (!IsHost && s_hostHasMod) return; // the host's copy is coming
            try
            {
                string path = FilePath(world);
                if (!File.Exists(path)) return;
                foreach (KeyValuePair<string, int> pair in Unpack(File.ReadAllText(path)))
                    if (!s_counts.ContainsKey(pair.Key)) s_counts[pair.Key] = pair.Value;
                Tidy();
            }
            catch (Exception e) { WellStockedPlugin.Log.LogDebug("Reading shop counts failed: " + e.Message); }
        }

        private static void Save()
        {
            if (!IsHost && s_hostHasMod) return; // the next answer from the host would put it back
            // Written one entry per line; Unpack reads both forms.
            try { File.WriteAllText(FilePath(World), Pack().Replace(";", "\n")); }
            catch (Exception e) { WellStockedPlugin.Log.LogDebug("Saving shop counts failed: " + e.Message); }
        }

        /// <summary>Forget the lines that are not bought in any more - a refresh has passed them by - so the save does not grow for ever.</summary>
        internal static void Tidy()
        {
            int day = Day;
            // Runs at most once per game day, since staleness only changes when the day does.
            if (day == s_cleanedDay) return;
            s_cleanedDay = day;
            int period = Market.Period(day, WellStockedPlugin.RestockDays.Value);
            foreach (string key in s_counts.Keys.ToList())
            {
                char kind; int when;
                if (Market.ParseKey(key, out kind, out when) && Market.Stale(kind, when, day, period, WellStockedPlugin.BigOrderDays.Value)) s_counts.Remove(key);
            }
        }

        /// <summary>How many of the game's bosses are dead in this world - worldkeys only, no knowledge of who defeated them.</summary>
        internal static int BossesDown()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null) return 0;
            string[] keys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };
            int count = 0;
            // Counts set keys only, so a boss killed twice still counts once.
            foreach (string key in keys) if (zone.GetGlobalKey(key)) count++;
            return count;
        }

    }
}
