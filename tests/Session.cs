using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Play;
using UnityEngine;
using WellStocked;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellStocked.Tests
{
    // Each test: a fresh world, the plug-in loaded by the Chainloader from WellStocked.dll with the
    // given settings file, and the player spawned, as stubs/Play starts them.
    public abstract class Session : IDisposable
    {
        static Session() { Chainloader.Initialize(Path.Combine(Path.GetTempPath(), "wellstocked-tests")); }

        protected Session(string settings = null)
        {
            foreach (string file in Directory.GetFiles(Paths.ConfigPath)) File.Delete(file);
            if (settings != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "sylero.WellStocked.cfg"), settings);
            Host.Begin(typeof(WellStockedPlugin).Assembly.Location);
            // The plug-in's caches are per process, and the game loads it once; here each test does.
            WellStockedPlugin.Refresh();
        }

        public void Dispose() => Host.Stop();

        protected static Player Me => Player.m_localPlayer;
        protected static string Run(string command) => Host.Run(command);
        protected static string Window() => Host.Window();
        protected static int Coins() => Me.GetInventory().CountItems("$item_coins");
        protected static int Count(string prefab) => Shop.Carried(Me, prefab);
        protected static string Messages() => string.Join("\n", MessageHud.instance.m_shown);
        protected static Trader TraderNamed(string name) =>
            Resources.FindObjectsOfTypeAll<Trader>().First(t => t.gameObject.activeInHierarchy && Utils.GetPrefabName(t.gameObject) == name);
        protected static string[] Rows() => Window().Split('\n').Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^ [ >]\d+\. ")).ToArray();
        protected static string Row(string name) => Rows().FirstOrDefault(l => l.Contains(name));
    }
}
