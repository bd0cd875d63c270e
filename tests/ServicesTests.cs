/*
 * Drives the Services tab at Haldor, Hildir and the Bog Witch through text commands and checks
 * blessings, mending, resetting the Forsaken power, map sketches and the fortune. Each test starts
 * from a fresh Session, opens a trader, selects a row and clicks Buy, then reads coins, status
 * effects, map state and messages. A few tests also call the Market price and time formulas
 * directly with fixed numbers.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WellStocked.Tests
{
    // Jobs 13, 14 and 15: blessings, mending, the Forsaken power, map sketches and the fortune.
    public class ServicesTests : Session
    {
        /// <summary>
        /// Remaining seconds of the status effect with this name, or 0 when there is none; Single
        /// throws if two effects share the name, so a duplicate also fails the test.
        /// </summary>
        private static float Left(string name) =>
            Me.GetSEMan().GetStatusEffects().Where(s => s.m_name == name).Select(s => s.GetRemaningTime()).DefaultIfEmpty(0f).Single();

        private static void Open(string trader)
        {
            Run("talk " + trader);
            Run("click Services");
        }

        [Fact]
        public void BlessingsStackToThreeLengthsReplaceEachOtherOutlastLogoutAndEndAtDeath()
        {
            Run("coins 3000");
            Open("Haldor");
            Run("select Pack mule");
            Run("click Buy");
            Run("click Buy");
            // Two buys give 7200 s, so one buy adds 3600 s (60 minutes); the third reaches 10800
            // s, three lengths.
            Assert.Equal(7200f, Left("Pack mule's luck"), 0);
            Run("click Buy");
            Assert.Equal(10800f, Left("Pack mule's luck"), 0);
            // At three lengths Buy turns off, and the tip shows 10800 s as 180 minutes.
            Assert.Contains("[Buy] off tip: It lasts as long as it can (180 minutes left)", Window());
            Assert.Equal(3000 - 3 * 80, Coins());

            // The remaining time must survive logging out and back in.
            Run("logout");
            Run("login");
            Assert.Equal(10800f, Left("Pack mule's luck"), 0);
            Open("Hildir");
            Run("select Light step");
            Assert.Contains("instead of Pack mule's luck", Run("click Buy"));
            // Buying a different blessing removes the old one outright instead of stacking with
            // it.
            Assert.Equal(0f, Left("Pack mule's luck"));
            Assert.Equal(2400f, Left("Light step"), 0);
            Run("die");
            Run("spawn");
            Assert.Empty(Me.GetSEMan().GetStatusEffects());
            Assert.False(Me.m_customData.ContainsKey("sylero_ws_blessing"));
        }

        [Fact]
        public void SavedBlessingTimeIsCappedAndBadValuesAreDropped()
        {
            // A saved time far over the limit is cut down on login to 7200 s, not thrown away.
            Me.m_customData["sylero_ws_blessing"] = "warm|99999";
            Run("logout");
            Run("login");
            Assert.Equal(7200f, Left("Warm lining"), 0);
            // A saved time of 0.5 counts as bad: Restore drops the key.
            Me.m_customData["sylero_ws_blessing"] = "warm|0.5";
            Services.Restore(Me);
            Assert.False(Me.m_customData.ContainsKey("sylero_ws_blessing"));
            // The test expects 120 from these arguments and 60 when the first falls from 100 to
            // 20.
            Assert.Equal(120, Market.BlessingTime(100f, 40f, 3));
            Assert.Equal(60, Market.BlessingTime(20f, 40f, 3));
        }

        [Fact]
        public void MendingAndTheForsakenPowerAreSoldOnlyWhenTheyDoSomething()
        {
            Run("coins 1000");
            Run("give SwordBronze 1");
            Open("Hildir");
            Run("select Mend");
            Assert.Contains("[Buy] off tip: Nothing needs mending", Window());
            // Wearing the sword down to 10 durability makes Mend sellable; one mend restores it to
            // 100 and costs 25 of the 1000 coins.
            Run("wear SwordBronze 10");
            Run("select Mend");
            Assert.Contains("1 item mended", Run("click Buy"));
            Assert.Equal(100f, Me.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_swordbronze").m_durability);
            Assert.Equal(975, Coins());

            Open("BogWitch");
            Run("select Wake");
            Assert.Contains("tip: You have no Forsaken power yet", Window());
            // The power is given a 600 s cooldown, so Wake has something to do; buying it sets the
            // cooldown to 0.
            Run("power GP_Eikthyr 600");
            Run("select Wake");
            Run("click Buy");
            Assert.Equal(0f, Me.m_guardianPowerCooldown);
            Run("select Wake");
            Assert.Contains("[Buy] off tip: Your Forsaken power is ready", Window());
        }

        [Fact]
        public void ServicesCostHalfTheirBaseMorePerBossDown()
        {
            Open("Haldor");
            // With no boss down the blessing costs 80; after two bosses it costs 160, i.e. 80 plus
            // two halves of 80.
            Assert.Contains("Pack mule's luck | 80", Row("Pack mule"));
            Run("boss defeated_eikthyr");
            Run("boss defeated_gdking");
            Open("Haldor");
            Assert.Contains("Pack mule's luck | 160", Row("Pack mule"));
            Assert.Equal(50, Market.ServicePrice(100, 0, 0.5f));
            // The expected values fit 150 times 1.9 per boss: 285 for one boss, and about 7057 for
            // six, expected here as 7060.
            Assert.Equal(7060, Market.FortunePrice(150, 6, 1.9f, 1f));
            Assert.Equal(285, Market.FortunePrice(150, 1, 1.9f, 1f));
        }

        [Fact]
        public void AMapSketchUncoversTheSpotClickedAndADoubleClickDoesNotUseIt()
        {
            Run("coins 200");
            Open("Haldor");
            Run("select traveller");
            Run("click Buy");
            Run("wait 0.5");
            // Buying the sketch closes the shop after a short wait and opens the large map for the
            // player's click.
            Assert.False(StoreGui.IsVisible());
            Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
            Assert.Contains("Click a spot on your map", Messages());

            // A double-click must neither uncover the map nor use up the sketch, which stays at a
            // count of 1.
            Run("map dblclick 3000 3000");
            Assert.False(Minimap.instance.IsExplored(new Vector3(3000f, 0f, 3000f)));
            Assert.Equal(1, MapSketch.Count(Me));
            Run("map click 2000 -2000");
            // The click at (2000, -2000) uncovers a spot 450 units away but not one 600 units
            // away, and the sketch is used up.
            Assert.True(Minimap.instance.IsExplored(new Vector3(2450f, 0f, -2000f)));
            Assert.False(Minimap.instance.IsExplored(new Vector3(2600f, 0f, -2000f)));
            Assert.Equal(0, MapSketch.Count(Me));
        }

        [Fact]
        public void FortuneMarksTheNextBossesAltarOnceAndRefundsWhenThereIsNone()
        {
            Run("coins 20000");
            Open("BogWitch");
            Assert.Contains("Read your fortune | 150", Row("fortune"));
            Run("select fortune");
            Run("click Buy");
            // With no boss down, the fortune pins Eikthyr's altar as the only boss pin.
            Minimap.PinData pin = Minimap.instance.GetPins().Single();
            Assert.Equal(Minimap.PinType.Boss, pin.m_type);
            Assert.Equal(new Vector3(-120f, 0f, 340f), pin.m_pos);
            Run("select fortune");
            Assert.Contains("tip: Your map already shows Eikthyr's altar", Window());
            // Only the first purchase was paid: 20000 minus 150.
            Assert.Equal(19850, Coins());

            foreach (string key in new[] { "eikthyr", "gdking", "bonemass", "dragon", "goblinking", "queen", "fader" })
                Run("boss defeated_" + key);
            Open("BogWitch");
            Run("select fortune");
            int price = Shop.SelectedField(StoreGui.instance).m_price;
            // After all seven bosses the price follows the same formula with seven bosses down.
            Assert.Equal(Market.FortunePrice(150, 7, 1.9f, 1f), price);
            Run("click Buy");
            Assert.Equal(19850 - price, Coins());
            // With no next boss left, the paid coins come back after the wait, with a message
            // naming the amount.
            Run("wait 41");
            Assert.Equal(19850, Coins());
            Assert.Contains("your " + price + " coins are back", Messages());

            // With the map turned off for the game, the fortune is not sold; the flag is set back
            // so later code runs with the map on.
            Game.m_noMap = true;
            Open("BogWitch");
            Run("select fortune");
            Assert.Contains("tip: Your map is turned off", Window());
            Game.m_noMap = false;
        }
    }
}
