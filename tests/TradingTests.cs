/*
 * Drives selling, the Sell valuables button, prices for goods another mod adds, delivery orders
 * and big orders through text commands at a running store, and checks the Market formulas behind
 * demand, shares, order sizes and rewards with fixed numbers. Each test starts from a fresh
 * Session; rows of the window are read back as Row objects through Shop.RowOf to compare on-screen
 * prices with the formulas.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WellStocked.Tests
{
    // Jobs 8 to 12: the Sell tab, the Sell valuables button, our prices, orders and big orders.
    public class TradingTests : Session
    {
        /// <summary>
        /// Row behind the current selection in the store window.
        /// </summary>
        private static Row Selected() => Shop.RowOf(Shop.SelectedField(StoreGui.instance));

        [Fact]
        public void SellTabListsValuablesFirstLeavesHeldGearOutAndSells()
        {
            Run("give Ruby 2");
            Run("give Wood 50");
            Run("give RawMeat 40");
            Run("give SwordBronze 1");
            Run("give SwordIron 1");
            Run("equip SwordIron");
            Run("talk Haldor");
            Run("click Sell");
            // Valuables head the Sell tab: two rubies for 40 come first, and the equipped iron
            // sword is not offered.
            Assert.Contains("Ruby x2 | 40", Rows()[0]);
            Assert.Null(Row("Iron sword"));
            Run("select Bronze sword");
            Assert.Contains("[Sell]", Window());
            Run("select Wood");
            int before = Coins();
            // Sell stack sells the whole stack, Sell 1 just one piece.
            Run("click Sell stack");
            Assert.Equal(0, Count("Wood"));
            Assert.True(Coins() > before);
            Run("select Boar meat");
            Run("click Sell 1");
            Assert.Equal(39, Count("RawMeat"));

            // Trader demand: a small day's demand halves the pay step by step, then he wants no more.
            Run("set 3 - Trading.Trader demand = 2");
            Run("select Boar meat");
            Run("click Sell stack");
            // From 39 meat, Sell stack stops after 11 once the low demand is used up; the row
            // greys and the button explains why.
            Assert.Equal(28, Count("RawMeat"));
            Assert.Contains("(wants no more) | 0 | greyed", Row("Boar meat"));
            Run("select Boar meat");
            Assert.Contains("[Sell stack] off tip: Haldor has bought all the Boar meat he wants until tomorrow", Window());
            // A new day resets what the trader has bought.
            Run("day");
            Run("talk Haldor");
            Run("click Sell");
            Assert.DoesNotContain("wants no more", Row("Boar meat"));
        }

        [Fact]
        public void SellValuablesButtonSellsOneStackAndGivesWayToTheGamesButton()
        {
            Run("give Ruby 2");
            Run("give Amber 3");
            Run("talk Haldor");
            Assert.Contains("[Sell valuables]", Window());
            // Each click sells one stack, rubies first for 40; after switching to the Sell tab the
            // next click sells the amber, making 55.
            Run("click Sell valuables");
            Assert.Equal(40, Coins());
            Assert.Equal(0, Count("Ruby"));
            Run("click Sell");
            Run("click Sell valuables");
            Assert.Equal(55, Coins());
            // With the button off, the game's own Sell button shows instead.
            Run("set 2 - Window.Sell valuables button = false");
            Run("talk Haldor");
            Assert.DoesNotContain("[Sell valuables]", Window());
            Assert.Contains("[Sell] tip: Sell", Window());
        }

        [Fact]
        public void GoodsAnotherModAddsCostOurPrice()
        {
            Run("talk Hildir");
            // Hildir's five bronze, which lists at 400 in the other mod's entry, costs our
            // computed price instead, while the hat keeps its 250.
            int ours = Stock.Items.Single(s => s.Prefab == "Bronze").Trade.m_price;
            Assert.Contains("Bronze x5 | " + ours, Row("Bronze"));
            Assert.NotEqual(400, ours);
            Assert.Contains("| 250 |", Row("Hat"));
            Run("set 3 - Trading.Our prices for goods from other mods = false");
            Assert.Contains("Bronze x5 | 400", Row("Bronze"));
        }

        [Fact]
        public void OrdersTakeWhatIsCarriedAndPayWhoeverFillsThem()
        {
            Run("talk Haldor");
            Run("click Orders");
            Row order = Shop.RowOf(TraderNamed("Haldor").GetAvailableItems().First(t => !Shop.RowOf(t).Big));
            // Selects the first order that is not big; rows are numbered from 1.
            Run("select " + (Rows().ToList().FindIndex(r => !r.Contains("Big ")) + 1));
            Assert.Contains("[Deliver] off tip: You have none to add", Window());
            // One short of the amount is delivered in part, so the order stays open and nothing is
            // paid.
            Run("give " + order.Prefab + " " + (order.Amount - 1));
            string said = Run("click Deliver");
            Assert.Contains("Added " + (order.Amount - 1), said);
            Assert.Contains("(" + (order.Amount - 1) + "/" + order.Amount + " brought, you have 0)", Window());
            // Of 5 more, only the one still needed is taken; the reward is paid and 4 stay in the
            // bag.
            Run("give " + order.Prefab + " 5");
            int reward = Shop.SelectedField(StoreGui.instance).m_price;
            said = Run("click Deliver");
            Assert.Contains("Order filled: " + reward + " coins", said);
            Assert.Equal(reward, Coins());
            Assert.Equal(4, Count(order.Prefab));
            Assert.Contains("(filled)", Rows().First(r => r.Contains(" >")));
        }

        [Fact]
        public void BigOrdersComeFirstPayMoreAndKeepTheirGoodsOffSale()
        {
            Run("set 1 - Shop.Unlock = Off");
            Run("talk Haldor");
            Run("click Orders");
            // Big orders are listed first and selected, and their goods are not sold in the Buy
            // tab while wanted.
            Assert.StartsWith(" >1. Big ", Rows()[0]);
            Row big = Selected();
            Assert.True(big.Big);
            Assert.Contains(big.Prefab, Shop.Wanted());
            Assert.DoesNotContain(TraderNamed("Haldor").GetAvailableItems(), t => t.m_prefab?.name == big.Prefab && Shop.RowOf(t)?.Mode == ShopMode.Buy);
            float bigShare = WellStockedPlugin.BigOrderPay.Value;
            Assert.Equal(Market.OrderReward(big.Unit, big.Amount, bigShare), Shop.SelectedField(StoreGui.instance).m_price);
            // Big orders pay a larger share than ordinary ones.
            Assert.True(bigShare > Shop.OrderShare);

            Run("give " + big.Prefab + " " + big.Amount);
            Run("click Deliver");
            // Once delivered, the goods are no longer wanted and go back on sale.
            Assert.DoesNotContain(big.Prefab, Shop.Wanted());
            Run("click Buy #2");
            Assert.Contains(TraderNamed("Haldor").GetAvailableItems(), t => t.m_prefab?.name == big.Prefab);
        }

        [Fact]
        public void DemandHalvesThePayStepByStepThenStops()
        {
            // Steps of 4: 4 at full pay, 4 at half, 4 at a quarter, 4 at an eighth, then nothing.
            Assert.Equal(6, Market.DemandPay(1f, 10, 0, 4, out int taken));
            Assert.Equal(10, taken);
            // 16 already sold is past all four steps, so nothing is taken or paid.
            Assert.Equal(0, Market.DemandPay(1f, 5, 16, 4, out taken));
            Assert.Equal(0, taken);
            // From 14 sold, only 2 more fit in the last step, paying 1.
            Assert.Equal(1, Market.DemandPay(1f, 5, 14, 4, out taken));
            Assert.Equal(2, taken);
            // A zero second argument gives no limit, and with no limit the factor stays 1.
            Assert.Equal(Market.NoLimit, Market.DemandStep(3f, 0f));
            Assert.Equal(1f, Market.DemandFactor(1000, Market.NoLimit));
        }

        [Fact]
        public void SellAndOrderSharesStayUnderTheCheapestDeal()
        {
            // 40 percent off the cheapest deal leaves 0.6 of the price; a share of 0.6 is cut to
            // 0.95 × 0.6 = 0.57, while 0.3 is already below it.
            Assert.Equal(0.57f, Market.SafeShare(0.6f, 40), 3);
            Assert.Equal(0.3f, Market.SafeShare(0.3f, 40), 3);
            // With no deal the cap is 0.95.
            Assert.Equal(0.95f, Market.SafeShare(2f, 0), 3);
            Assert.Equal(0.57f, Shop.OrderShare, 3);
            // With no deals per day there is nothing to stay under, so the order share is its full
            // 0.6.
            Run("set 4 - Deals and stock.Deals per day = 0");
            Assert.Equal(0.6f, Shop.OrderShare, 3);
        }

        [Fact]
        public void OrderAmountsFollowPriceStackAndGatheringAndRewardsTheShare()
        {
            Assert.Equal(40, Market.OrderAmount(1f, 50));
            Assert.Equal(3, Market.OrderAmount(1f, 1));
            Assert.Equal(5, Market.OrderAmountFor(1f, 50, 10f));
            Assert.Equal(10, Market.OrderAmountFor(1f, 50, -1f));
            Assert.Equal(41, Market.BigAmount(40, 4f, 10f, 3));
            // 2.5 a unit times 40 units times a 0.57 share gives 57.
            Assert.Equal(57, Market.OrderReward(2.5f, 40, 0.57f));
        }

        [Fact]
        public void CoinsThatDoNotFitAreDroppedAtThePlayersFeet()
        {
            // 32 swords fill every bag slot, so none of the coins can go in.
            for (int i = 0; i < 32; i++) Run("give SwordBronze 1");
            Run("talk Haldor");
            Shop.GiveCoins(Me, StoreGui.instance.m_coinPrefab, 1500);
            ItemDrop[] ground = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy).ToArray();
            // All 1500 coins lie on the ground, within 2 units of the player.
            Assert.Equal(1500, ground.Sum(d => d.m_itemData.m_stack));
            Assert.All(ground, d => Assert.True(Vector3.Distance(d.transform.position, Me.transform.position) < 2f));
        }
    }
}
