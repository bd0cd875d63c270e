/*
 * Checks the day's deals, limited stock and the ledger that counts what was sold, both through the
 * running store and through the Market and Ledger functions with fixed inputs. Purchases write
 * counted keys into the ledger, which is saved to a file per world seed, read back after login and
 * broadcast over the sylero_ws_ledger_all call. Deals and stock limits read those counts to show
 * what is left, and the day command moves time on so deals change, stock restocks and old ledger
 * lines are tidied.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace WellStocked.Tests
{
    // Jobs 4, 5 and 16: the day's deals, limited stock and the ledger behind both.
    public class StockTests : Session
    {
        /// <summary>
        /// One ledger file per world, named by its seed.
        /// </summary>
        private static string LedgerFile => Path.Combine(Paths.ConfigPath, "sylero.WellStocked.ledger." + WorldGenerator.instance.GetSeed() + ".txt");

        [Fact]
        public void DealsAreDiscountedAFewGoRoundAndTheLastOneIsSaid()
        {
            Run("coins 900");
            Run("talk Haldor");
            Run("click Deals");
            string[] deals = Rows();
            Assert.Equal(WellStockedPlugin.DealsPerDay.Value, Shop.Deals(TraderNamed("Haldor")).Count);
            // Each deal row shows a discount from 20 to 49 percent and a single-digit count left.
            Assert.All(deals, r => Assert.Matches(@"-[234]\d% .*\(\d left\)", r));
            Run("select 1");
            Row deal = Shop.RowOf(Shop.SelectedField(StoreGui.instance));
            // The selected deal's price must be the DealPrice of its full price and percent.
            Assert.Equal(Market.DealPrice(deal.FullPrice, deal.Percent), Shop.SelectedField(StoreGui.instance).m_price);
            string said = "";
            // Buying exactly the deal's quantity uses it up: the last buy says so and the row
            // leaves the Deals tab.
            for (int i = 0; i < deal.DealQuantity; i++) said += Run("click Buy");
            Assert.Contains("That was the last one on offer today", said);
            Assert.Equal(deals.Length - 1, Rows().Length);

            Run("day");
            Run("talk Haldor");
            Run("click Deals");
            Assert.NotEqual(deals, Rows());
        }

        [Fact]
        public void DealsAreTheSameForTheSameWorldAndDay()
        {
            // Same world, day and trader give the same picks even when the trader name differs in
            // case; the next day gives others.
            var once = Market.PickDeals(50, 4, 40, Market.Seed(48213, 3, "Haldor", "deals"));
            var again = Market.PickDeals(50, 4, 40, Market.Seed(48213, 3, "haldor", "deals"));
            var tomorrow = Market.PickDeals(50, 4, 40, Market.Seed(48213, 4, "Haldor", "deals"));
            Assert.Equal(once.Select(d => d.Index), again.Select(d => d.Index));
            Assert.NotEqual(once.Select(d => d.Index), tomorrow.Select(d => d.Index));
            // From 50 goods, four distinct picks, each 20 to 40 percent off.
            Assert.All(once, d => Assert.InRange(d.Percent, 20, 40));
            Assert.Equal(4, once.Select(d => d.Index).Distinct().Count());
        }

        [Fact]
        public void LimitedStockSellsOutRefusesAndComesBackWithTheRestock()
        {
            Run("coins 2000");
            Run("talk Haldor");
            Run("select Megingjord");
            Assert.Contains("(1 left)", Row("Megingjord"));
            Run("click Buy");
            // The single Megingjord sells out at 950, leaving 1050 of 2000 coins, and its row is
            // greyed.
            Assert.Contains("(sold out) | 950 | greyed", Row("Megingjord"));
            Run("select Megingjord");
            Assert.Contains("[Buy] off tip: Sold out, more in 6 days", Window());
            // Calling the game's buy method directly, past the turned-off button, is still refused
            // with the sold-out message and takes no coins.
            AccessTools.Method(typeof(StoreGui), "BuySelectedItem").Invoke(StoreGui.instance, null);
            Assert.EndsWith("Sold out, more in 6 days", Messages());
            Assert.Equal(1050, Coins());

            // The Bog Witch's own goods run out too, with Limited stock at every trader.
            Run("talk BogWitch");
            Assert.Equal(10, Shop.Left(Shop.RowOf(TraderNamed("BogWitch").GetAvailableItems().Single(t => t.m_prefab.name == "Fiddleheadfern"))));
            Run("set 4 - Deals and stock.Limited stock at every trader = false");
            // With the setting off, Left gives -1 for the same goods, meaning no limit.
            Assert.Equal(-1, Shop.Left(Shop.RowOf(TraderNamed("BogWitch").GetAvailableItems().Single(t => t.m_prefab.name == "Fiddleheadfern"))));

            // Restocking every day brings Megingjord back after one day.
            Run("set 4 - Deals and stock.Restock every = 1");
            Run("day");
            Run("talk Haldor");
            Assert.Contains("(1 left)", Row("Megingjord"));
        }

        [Fact]
        public void StockLimitsFollowPriceGearAndGatheringTime()
        {
            Assert.Equal(3, Market.StockLimit(1000, 3000f, 10));
            Assert.Equal(10, Market.StockLimit(5, 3000f, 10));
            Assert.Equal(1, Market.StockLimit(5000, 3000f, 10));
            // A second argument of 0 gives -1, no limit.
            Assert.Equal(-1, Market.StockLimit(5, 0f, 10));
            Assert.Equal(1, Market.GearLimit(950, 3000f, 2));
            Assert.Equal(2, Market.GearLimit(300, 3000f, 2));
            Assert.Equal(2, Market.TimeLimit(5f, 6, 60f));
            // Smaller treats -1 as no limit, so it gives the 2.
            Assert.Equal(2, Market.Smaller(-1, 2));
            // The expected values fit 7-day periods: day 11 is 3 days before day 14, and day 13
            // lies in period 1.
            Assert.Equal(3, Market.DaysToRestock(11, 7));
            Assert.Equal(1, Market.Period(13, 7));
        }

        [Fact]
        public void TheLedgerIsSavedReadBackAfterLoggingInAndSentToEveryone()
        {
            string heard = null;
            // Listens for the ledger broadcast to catch the packed text sent to every client.
            ZRoutedRpc.instance.Register<string>("sylero_ws_ledger_all", (sender, packed) => heard = packed);
            Run("coins 2000");
            Run("talk Haldor");
            Run("select Megingjord");
            Run("click Buy");
            string key = Market.StockKey(0, "Haldor", "BeltStrength");
            Assert.Contains(key + "=1", File.ReadAllText(LedgerFile));
            // The packed text holds key=count entries ending in a semicolon.
            Assert.Contains(key + "=1;", heard);

            Run("logout");
            Run("login");
            // After logging back in, the count is read back from the saved ledger and the item
            // still shows sold out.
            Assert.Equal(1, Ledger.Get(key));
            Run("talk Haldor");
            Assert.Contains("(sold out)", Row("Megingjord"));
        }

        [Fact]
        public void StaleLinesAreTidiedAndBadLinesNeverRead()
        {
            // A deal count for day 1 and a stock count for period 0 are added before two days
            // pass.
            string deal = Market.DealKey(1, "Haldor", "Wood");
            Ledger.Add(deal, 2);
            Ledger.Add(Market.StockKey(0, "Haldor", "Wood"), 1);
            Run("day");
            Run("day");
            // Adding a line saves the file, which by then has dropped the day-1 deal but kept the
            // stock and order lines.
            Ledger.Add(Market.OrderKey(3, "Haldor", "Stone"), 5);
            string saved = File.ReadAllText(LedgerFile);
            Assert.DoesNotContain(deal, saved);
            Assert.Contains(Market.StockKey(0, "Haldor", "Wood") + "=1", saved);
            Assert.Contains(Market.OrderKey(3, "Haldor", "Stone") + "=5", saved);

            // Entries split on a semicolon or a newline; only the d and o entries with
            // whole-number values are read, while the junk key, the empty key, the x entry and the
            // non-number value are dropped.
            var read = Ledger.Unpack("sylero_ws_d5_haldor_wood=3;junk=4;=2;sylero_ws_x1_a_b=1;sylero_ws_s1_haldor_wood=x\nsylero_ws_o2_hildir_stone=7").ToList();
            Assert.Equal(new[] { "sylero_ws_d5_haldor_wood", "sylero_ws_o2_hildir_stone" }, read.Select(p => p.Key));
            Assert.Equal(new[] { 3, 7 }, read.Select(p => p.Value));
            Assert.True(Market.Stale('s', 0, 14, 2));
            Assert.False(Market.Stale('s', 1, 14, 2));
            Assert.False(Market.Stale('g', 10, 14, 1, 3));
            Assert.True(Market.Stale('g', 10, 15, 1, 3));
        }
    }
}
