/*
 * Checks Haldor's extra stock against the shop settings, the written price list and the How text
 * behind each price, then drives the store window through text commands for tabs, search, sort,
 * selection, Buy all and live setting changes. Each test starts from a fresh Session; settings are
 * changed with set or sync commands while the world runs, and stock is read back through
 * TraderNamed and Stock.Items.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace WellStocked.Tests
{
    // Jobs 2, 3, 6 and 7: the settings, Haldor's extra stock, the window and Buy all.
    public class ShopTests : Session
    {
        [Fact]
        public void ExtraStockFollowsTheSettingsAndWritesThePriceList()
        {
            // Own prices sets Wood to a stack of 50 for 40 coins; the Wood is given so the player
            // has held it.
            Run("set 1 - Shop.Own prices = Wood:50:40");
            Run("give Wood 1");
            // Not for sale keeps Club off the list even though it would be sold otherwise.
            Run("set 1 - Shop.Not for sale = Club");
            var items = TraderNamed("Haldor").GetAvailableItems();
            Assert.Contains(items, t => t.m_prefab.name == "YmirRemains");
            // HeldOrKnown: nothing held yet, so no made good; holding Copper and Tin opens Bronze.
            Assert.DoesNotContain(items, t => t.m_prefab.name == "Bronze");
            Assert.Contains(items, t => t.m_prefab.name == "ArrowWood");
            Run("give Copper 1");
            Run("give Tin 1");
            items = TraderNamed("Haldor").GetAvailableItems();
            Assert.Contains(items, t => t.m_prefab.name == "Bronze");
            Assert.DoesNotContain(items, t => t.m_prefab.name == "Club");
            Assert.Contains(items, t => t.m_prefab.name == "Wood" && t.m_stack == 50 && t.m_price == 40);

            // With Unlock off, goods from at least six categories are on sale without being held
            // first.
            Run("set 1 - Shop.Unlock = Off");
            items = TraderNamed("Haldor").GetAvailableItems();
            Assert.True(items.Select(t => Stock.Category(t.m_prefab)).Distinct().Count() >= 6);
            StockItem bronze = Stock.Items.Single(s => s.Prefab == "Bronze");
            Assert.StartsWith("craft 2 Copper + 1 Tin", bronze.How);
            // Boss-locked goods still wait for their boss with Unlock off: the bell fragment
            // appears only after the queen is down.
            Assert.DoesNotContain(items, t => t.m_prefab.name == "BellFragment");
            Run("boss defeated_queen");
            Assert.Contains(TraderNamed("Haldor").GetAvailableItems(), t => t.m_prefab.name == "BellFragment");

            // The price list starts with one line per sold item, with # lines as notes, up to the
            // first blank line; each sold line must end in a non-blank field after its last bar.
            string[] list = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "sylero.WellStocked.prices.txt"));
            string[] sold = list.TakeWhile(l => l.Length > 0).Where(l => !l.StartsWith("#")).ToArray();
            Assert.Equal(Stock.Items.Count, sold.Length);
            Assert.All(sold, l => Assert.False(string.IsNullOrWhiteSpace(l.Split('|').Last())));
            // Items left out are listed below with the reason, such as the setting that excluded
            // them or a trophy no creature drops.
            Assert.Contains(list, l => l.StartsWith("Left out") && l.Contains("| Club |") && l.EndsWith("in Not for sale"));
            Assert.Contains(list, l => l.Contains("| UnusedTrophy |") && l.EndsWith("trophy no creature drops (an unused item)"));
        }

        [Fact]
        public void HowSaysWhereEachPriceCameFrom()
        {
            Assert.StartsWith("smelt 1 CopperOre + 1 Coal", Stock.Items.Single(s => s.Prefab == "Copper").How);
            Assert.StartsWith("gathering time", Stock.Items.Single(s => s.Prefab == "Wood").How);
            Assert.StartsWith("key item", Stock.Items.Single(s => s.Prefab == "BellFragment").How);
            // With gathering time prices off, Wood's How changes to a biome price instead of
            // gathering time.
            Run("set 1 - Shop.Gathering time prices = false");
            Assert.Equal("one of Haldor's own goods, 0.5 each", Stock.Items.Single(s => s.Prefab == "FishingBait").How);
            Assert.StartsWith("fixed price of a rare item", Stock.Items.Single(s => s.Prefab == "SurtlingCore").How);
            Assert.Equal("biome 1 price, times 0.5 for its kind; from Beech1 in Meadows", Stock.Items.Single(s => s.Prefab == "Wood").How);
            Assert.StartsWith("biome 1 price, times 2 for rarity", Stock.Items.Single(s => s.Prefab == "TrophyDeer").How);
        }

        [Fact]
        public void WindowHasModesTabsSearchSortAndKeepsTheSelection()
        {
            Run("coins 900");
            Run("give Wood 1");
            string window = Run("talk Haldor");
            Assert.Contains("[Orders]", window);
            // With 900 coins and Wood held, nine goods show, one of them a weapon.
            Assert.Contains("[All (9)]", window);
            Assert.Contains("[Weapons (1)]", window);
            Run("click Weapons");
            Assert.Single(Rows());
            Run("click All");

            // The search filter waits before applying: right after typing all nine rows remain,
            // and half a second later two.
            Run("type fish");
            Assert.True(TextInput.IsVisible());
            Assert.Equal(9, Rows().Length);
            Run("wait 0.5");
            Assert.Equal(2, Rows().Length);
            // Esc closes the text box but leaves the store open; the box is gone a moment later.
            Run("key Esc");
            Assert.True(StoreGui.IsVisible());
            Run("wait 0.1");
            Assert.False(TextInput.IsVisible());

            // The sort button moves from A-Z to cheapest and saves the choice in the Sort setting.
            Run("click Sort: A-Z");
            Assert.Contains("Fishing bait", Rows()[0]);
            Assert.Contains("[Sort: cheapest]", Window());
            Assert.Equal(SortOrder.Cheapest, WellStockedPlugin.Sort.Value);

            Run("select Fishing rod");
            Run("click Buy");
            // After a purchase the bought row stays selected, and the panel shows the stock left.
            Assert.StartsWith(" >", Row("Fishing rod"));
            Assert.Contains("title: Fishing rod", Window());
            Assert.Contains("In stock: 1 of 2", Window());
        }

        [Fact]
        public void BuyAllBuysUntilTheCoinsRunOutWithOneMessage()
        {
            // With 125 coins Buy all gets one Ymir flesh and leaves 5, so it stops once the next
            // one can't be paid.
            Run("coins 125");
            Run("talk Haldor");
            Run("select Ymir flesh");
            Run("click Buy all");
            Assert.Equal(1, Count("YmirRemains"));
            Assert.Equal(5, Coins());
            // 50 more coins make 55; 100 bait for 50 leaves 5 again, with a single Bought message
            // for the whole run.
            Run("coins 50");
            Run("select Fishing bait");
            string said = Run("click Buy all");
            Assert.Equal(100, Count("FishingBait"));
            Assert.Equal(5, Coins());
            Assert.Single(said.Split('\n'), l => l.Contains("message: Bought"));
            Assert.Contains("Bought 100 x Fishing bait for 50 coins", said);
            // A bag with no empty slot still takes what fits in its part-filled stacks.
            Run("coins 30");
            Run("give FishingBait 40");
            Run("give Stone 1400");
            // 140 bait are held before this; the bag then reaches 200 bait although the stone
            // fills its empty slots.
            Run("click Buy all");
            Assert.Equal(200, Count("FishingBait"));
        }

        [Fact]
        public void ChangedSettingsRedoTheOpenWindowAndTheShop()
        {
            Run("give Wood 1");
            Run("talk Haldor");
            Assert.Contains("[All (", Window());
            // Turning tabs off redraws the open window at once, with the rows still there.
            Run("set 2 - Window.Category tabs = false");
            Assert.DoesNotContain("[All (", Window());
            Assert.NotNull(Row("Ymir flesh"));
            // Not for sale also takes effect in the open window.
            Run("set 1 - Shop.Not for sale = Club");
            Assert.Null(Row("Club"));
            int version = Stock.Version;
            // A host sync raises Stock.Version and sets the price multiplier, while Sort keeps its
            // value of Name.
            Run("sync 1 - Shop.Price multiplier=2; 2 - Window.Sort=Dearest");
            Assert.True(Stock.Version > version);
            Assert.Equal(2f, WellStockedPlugin.PriceMultiplier.Value);
            Assert.Equal(SortOrder.Name, WellStockedPlugin.Sort.Value);
        }
    }
}
