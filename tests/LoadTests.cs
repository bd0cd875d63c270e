/*
 * Starts the plug-in from a settings file in an older layout and checks what loading writes back:
 * the five current sections, the host and player notes, the old Traders value moved under Traders
 * with extra stock, and both old keys gone. It then checks the StoreGui.Show patch and the load
 * line in the log, destroys the plug-in and expects its patch removed.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace WellStocked.Tests
{
    public class LoadTests : Session
    {
        public LoadTests() : base("[1 - Shop]\nTraders = Haldor, Hildir\nUnlock with bosses = true\n") { }

        [Fact]
        public void LoadsCarriesOldValuesPatchesAndUnpatchesOnDestroy()
        {
            string file = File.ReadAllText(Path.Combine(Paths.ConfigPath, "sylero.WellStocked.cfg"));
            foreach (string section in new[] { "1 - Shop", "2 - Window", "3 - Trading", "4 - Deals and stock", "5 - Services" })
                Assert.Contains("[" + section + "]", file);
            Assert.Contains("Set by the host.", file);
            Assert.Contains("Each player's own setting.", file);
            Assert.Contains("Traders with extra stock = Haldor, Hildir", file);
            Assert.DoesNotContain("Unlock with bosses", file);
            // The leading newline matches the old key only at the start of a line.
            Assert.DoesNotContain("\nTraders =", file);
            Assert.Contains(WellStockedPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(StoreGui), "Show")).Owners);
            // FileShare.ReadWrite lets the read open the log even while another handle still holds
            // it open for writing.
            using (var log = new StreamReader(new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("WellStocked 1.2.3 loaded.", log.ReadToEnd());

            UnityEngine.Object.Destroy(Play.Host.Plugin);
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(StoreGui), "Show"))?.Owners.FirstOrDefault(o => o == WellStockedPlugin.Guid));
        }
    }
}
