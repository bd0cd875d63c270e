/*
 * Sets up the mod when the game loads it. Awake binds the settings, with host-controlled ones
 * going through Synced and each player's window options through Local, and it moves or removes
 * entries left under old names. It then saves the file, hooks setting changes and Jotunn's sync
 * event, and applies the Harmony patches in ShopPatches and MapSketch. Update then runs the map
 * sketch every frame and the blessing and fortune checks every ten seconds. A changed setting is
 * handled by its section: the shop section resets stock, shop and details through Refresh, while
 * other sections only drop cached prices and redraw the list and an open window.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WellStocked
{
    [BepInPlugin(Guid, ModName, Version)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    [BepInDependency(Jotunn.Main.ModGuid)] // also loads Jotunn, whose SynchronizationManager carries the host's settings to everyone
    public partial class WellStockedPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid fills the BepInPlugin attribute and also names the Harmony instance, so it must
        /// stay unique. Jotunn's version check compares Version up to its minor part, so with
        /// VersionStrictness.Minor a 1.2.3 client and a 1.2.0 host still match, but a 1.3.0 host
        /// does not.
        /// </summary>
        public const string Guid = "sylero.WellStocked";
        public const string ModName = "WellStocked";
        public const string Version = "1.2.3";

        /// <summary>
        /// Static, so the other classes can write to the same BepInEx log as the plugin. It is null
        /// until Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches this instance applied, and no other
        /// mod's.
        /// </summary>
        private Harmony _harmony;

        // When the blessing and fortune checks run next.
        private float _nextTick;

        /// <summary>
        /// The order matters. Each Carry or Drop call comes after the entry it serves is bound, so
        /// the new entry already exists when an old value is copied into it. Config.Save and the
        /// event hooks come after all binding, so no change event fires for an unhooked setting.
        /// The patches go last, so patched game code never reads a setting that is still null.
        /// </summary>
        private void Awake()
        {
            // Assigned first because every later step in Awake, and any patch, may log through it.
            Log = Logger;

            // Host settings: the ConfigurationManager window greys these out for everyone else,
            // and the host's words are the world's, whatever a player's file says.
            Enabled = Synced("1 - Shop", "Sell more items", true,
                "The traders in 'Traders with extra stock' sell most items in the game, sorted into"
                + " categories, each once you've found it (see Unlock). Prices come from"
                + " what an item is made of and which biome its materials come from, so endgame"
                + " goods are dear.");
            // The default names a single trader. The same comma-separated format takes several
            // names, as the description shows.
            Traders = Synced("1 - Shop", "Traders with extra stock", "Haldor",
                "Which traders sell the extra items and have daily deals (prefab names,"
                + " separated by commas: Haldor, Hildir, BogWitch).");

            // The setting's old name carries its value into the new one's entry; it leaves the
            // file with the rest of its orphan.
            Carry(Config, Traders, "1 - Shop", "Traders");

            // This lives in section "1 - Shop", so changing it goes through OnSettingChanged to a
            // full Refresh, not just a price recalculation.
            Unlock = Synced("1 - Shop", "Unlock", UnlockMode.HeldOrKnown,
                "When an extra item goes on sale. HeldOrKnown: once you've held it or know its"
                + " recipe (each player sees their own)."
                + " Bosses: a biome's goods once the boss before it is dead (Black Forest goods"
                + " after Eikthyr, Swamp after the Elder, Mountain after Bonemass, Plains after"
                + " Moder, Mistlands after Yagluth, Ashlands after the Queen, Deep North after"
                + " Fader)."
                + " Both: both at once. Off: everything from the start. The traders' own goods"
                + " keep their"
                + " own rules. Today's deals can show an item before you've found it, but never"
                + " before its biome's boss is down.");
            // If the file never had the old key, Drop finds no orphan and returns without saving.
            // If the key is there, it is removed and the file is written at once.
            Drop(Config, "1 - Shop", "Unlock with bosses"); // replaced by Unlock

            // AcceptableValueRange makes BepInEx clamp the value, so a file value of 50 is read as
            // 20 and a value of 0 is read as 0.05.
            PriceMultiplier = Synced("1 - Shop", "Price multiplier", 1f,
                "All prices of the extra items times this.", new AcceptableValueRange<float>(0.05f, 20f));

            // Clamped to 1.1 to 3. Since each biome multiplies the one before, a small change here
            // grows across the biomes; the description's figures for 1.9 and 2.2 show the spread
            // by Ashlands.
            PriceGrowth = Synced("1 - Shop", "Price growth per biome", 1.9f,
                "How many times dearer each biome's raw materials are than the biome before (a"
                + " Meadows biome unit is 3 coins). Higher makes endgame much dearer while early"
                + " goods stay cheap: 1.9 makes an Ashlands unit about 140 coins, 2.2 about 340."
                + " With Gathering time prices on, a raw material costs half a unit of its biome"
                + " plus one unit for every few minutes it takes to gather (see Minutes per unit).",
                new AcceptableValueRange<float>(1.1f, 3f));

            // A plain on/off switch. MinutesPerUnit and LongestTime only matter while this is on,
            // going by their descriptions.
            TimePrices = Synced("1 - Shop", "Gathering time prices", true,
                "Prices raw materials by how long one takes to gather, measured by simulating"
                + " gathering trips with the game's own drop tables, rock and tree health, tool"
                + " tiers and spawn rates in a real world: travel out and back, searching,"
                + " harvesting or fighting with the usual gear of the biome. A raw material"
                + " costs half a biome unit (see Price growth per biome) for reaching its biome,"
                + " plus one unit for every Minutes per unit it takes to get one: wood or"
                + " stone hardly more than the half, iron scrap (about 50 seconds) a bit more,"
                + " a trophy that takes ten kills a lot more. Things you can farm (crops,"
                + " honey, eggs, tame boar, wolf, lox and asksvin drops) count halfway between"
                + " hunting and farming them. Made things cost their ingredients, so they"
                + " follow."
                + " The price list shows each material's time and fastest source. Off: the older"
                + " rule (biome price times a rarity guess).");

            // Clamped to 0.5 to 30. With the default of 3, a material that takes 6 minutes to
            // gather adds 2 units on top of the half unit for its biome.
            MinutesPerUnit = Synced("1 - Shop", "Minutes per unit", 3f,
                "With Gathering time prices: how many minutes of gathering cost one biome unit"
                + " (3 coins in the Meadows, about 140 in Ashlands). Lower makes slow, rare"
                + " things (trophies, gemstones, rare drops) dearer while quick bulk goods"
                + " hardly change.",
                new AcceptableValueRange<float>(0.5f, 30f));

            // Together with MinutesPerUnit this caps the time part of a price. With the defaults,
            // 30 / 3 = 10 units is the most time can add on top of the half unit.
            LongestTime = Synced("1 - Shop", "Longest time counted", 30f,
                "With Gathering time prices: anything that takes longer than this many minutes"
                + " to get one of (rare trophies, moulds, gemstones) is priced as this many, so"
                + " the rarest things don't cost a fortune.",
                new AcceptableValueRange<float>(5f, 240f));

            // The default and the description are built from the same Stock.Categories list joined
            // with ", ". A new category added there shows up in both without any edit here.
            // Stock's static data must therefore be usable this early in Awake.
            SoldCategories = Synced("1 - Shop", "Categories for sale", string.Join(", ", Stock.Categories),
                $"Which kinds of items are for sale: {string.Join(", ", Stock.Categories)}.");

            // Empty by default, so this setting adds no exclusions until the host lists some.
            ExcludedItems = Synced("1 - Shop", "Not for sale", "",
                "Items the traders in 'Traders with extra stock' don't add to their goods, as prefab names"
                + " separated by commas (for example SurtlingCore, BlackCore)."
                + " They aren't on deals or orders either. A trader's own goods stay on sale.");

            // Empty by default. Each entry is Item:amount:price, with an optional fourth part
            // naming a boss key, separated by commas.
            ExtraItems = Synced("1 - Shop", "Own prices", "",
                "Your own price or extra items for the traders in 'Traders with extra stock': Item:amount:price,"
                + " separated by commas, where amount is how many one purchase gives"
                + " (for example Wood:50:40, Bronze:5:250),"
                + " at most one full stack of the item (more is cut to a stack, at the same price each)."
                + " An optional fourth part is the game's boss key that unlocks it:"
                + " Iron:10:300:defeated_gdking is on sale after The Elder.");

            // Bound under the KeyItemsKey constant, not a literal, so code elsewhere that looks
            // the entry up by that key stays in step with this binding. The default offers only
            // bell fragments.
            KeyItemsForSale = Synced("1 - Shop", KeyItemsKey, "BellFragment",
                "Boss summons and keys that the traders in 'Traders with extra stock' (Haldor by default)"
                + " sell too, as prefab names separated by commas. Normally none of them are for"
                + " sale, because finding them is part of the game. But some lie only a few times"
                + " in a world and never come back, so a world can run out of them: bell"
                + " fragments, for one, are only found in the bell altar in the tower of each"
                + " charred fortress in the Ashlands, 2 to 4 in each. Each one costs what the"
                + " rarest things of its biome cost, like a boss's drops (half a biome unit plus"
                + " 'Longest time counted' divided by 'Minutes per unit' units: with the default"
                + " settings 1480 coins for a bell fragment). It goes on sale only once the boss"
                + " before its biome is dead (bell fragments once the Queen is dead), whatever"
                + " Unlock says, and then for every player, also one who has never held"
                + " one (with Unlock HeldOrKnown other goods wait for that, but a player who"
                + " comes after the fortresses are emptied never could). They are sold one at a"
                + " time, and with Limited stock the trader has enough for one summon per"
                + " restock (9 bell fragments, for 3 bells). They are never on deals or in"
                + " orders; the Sell tab buys them back like anything else. An item in"
                + " 'Not for sale' stays off the list, and 'Own prices' can give one"
                + " another price. The ones you can add: BellFragment (bell fragment: 3 make a"
                + " bell at the black forge, 3 bells call Fader), AncientSeed (ancient seed: 3 call"
                + " The Elder), WitheredBone (withered bone: 10 call Bonemass), DragonEgg (dragon"
                + " egg: 3 call Moder), GoblinTotem (fuling totem: 5 call Yagluth),"
                + " DvergrKeyFragment (sealbreaker fragment: 9 make the sealbreaker that opens the"
                + " Queen's door) and CryptKey (swamp key: opens the sunken crypts)."
                + " Empty: none of them are for sale, as before 1.2.0.");

            // Local settings are in section "2 - Window". A change to one takes the non-shop path
            // in OnSettingChanged, which lays out an open window again and redraws its list.
            ShowTabs = Local("2 - Window", "Category tabs", true,
                "Show category tabs beside the trader's list (with a Deals tab when there are deals).");
            KeepSelection = Local("2 - Window", "Keep selection after buying", true,
                "After you buy something it stays selected, so you can buy again right away.");
            BuyAllButton = Local("2 - Window", "Buy all button", true,
                "Show a Buy all button just below the trader's window, under the Buy button, so it"
                + " doesn't cover your coins: it buys the selected good over and over in one click,"
                + " as long as there are any left, you can pay and your bag has room, each time"
                + " just as the Buy button would (same price, deal and stock). Off: no button.");
            Sort = Local("2 - Window", "Sort", SortOrder.Name,
                "How the trader's list is sorted: Name (A to Z), Cheapest first or Dearest first."
                + " The Sort button beside the window switches it too.");
            SearchBox = Local("2 - Window", "Search box", true,
                $"Show a search box beside the trader's window. While you type in it, the window's"
                + $" keys (E, Esc and so on) are left alone; Esc or Enter leaves the box.");
            KeepSearch = Local("2 - Window", "Keep search", false,
                $"Keep what you typed in the search box the next time you open a trader."
                + $" Off: the box starts empty.");
            DetailsPanel = Local("2 - Window", "Details panel", true,
                "Show a panel beside the trader's window with the selected line's details: what it"
                + " is, where it comes from, what it's used for, how many you carry, and today's"
                + " deal or stock. What selling pays is shown in the Sell tab only.");
            SellValuablesButton = Local("2 - Window", "Sell valuables button", true,
                "Turn the game's own Sell button into a wide Sell valuables"
                + " button at the bottom of the details panel (with the panel off, at the same spot"
                + " beside the window), in the Buy and Sell tabs. Each click sells one"
                + " stack of your valuables (amber, pearls, rubies and the like) for their full"
                + " worth, as the game's button always has. Off: the game's small Sell"
                + " icon, as before 1.1.5 (the details panel can hide it).");

            // The default lists three traders, while "Traders with extra stock" defaults to one.
            // Sell, Orders and Services can therefore be at traders that don't sell the extra
            // items.
            ExtraTraders = Synced("3 - Trading", "Traders with Sell, Orders and Services", "Haldor, Hildir, BogWitch",
                "Which traders have the Sell, Orders and Services tabs (prefab names,"
                + " separated by commas). Each trader offers its own services.");
            // Runs after the binding above. The first start after the rename copies the "Trader
            // extras" value over, and Carry then removes that orphan and saves. Later starts find
            // nothing and leave the entry alone.
            Carry(Config, ExtraTraders, "3 - Trading", "Trader extras"); // replaced them

            // In section "3 - Trading", like the other settings down to NotSoldWhileWanted. A
            // change here drops cached prices and redraws, but does not reset stock.
            SellTab = Synced("3 - Trading", "Sell tab", true,
                "A Sell tab where the trader buys what you carry. Pick a line: the Sell stack"
                + " button sells a full stack of that item, or all you carry if less"
                + " (as many as the trader still wants today), and the Sell 1 button"
                + " just below the window, under Sell stack, sells just one; a single piece of gear"
                + " has a plain Sell button. What you wear or hold is never offered."
                + " Each trader buys only so much of one item per day (see Trader demand); the"
                + " list shows what he pays now, and greys out what he wants no more of."
                + " Valuables (amber, rubies and the like) are listed first, in gold, and pay their"
                + " full value, as with the game's own Sell button"
                + " (see Sell valuables button).");

            // Clamped to 0.05 to 0.9. The shared SafeShareNote is appended to the text, and Synced
            // then adds the host note after it.
            SellRatio = Synced("3 - Trading", "Sell price", 0.3f,
                "What the trader pays for an item, as a share of its shop price (0.3 = 30%): the"
                + " lowest price any trader asks for it, goods other mods add to a trader"
                + " included. Upgraded gear pays more (half again per quality level);"
                + " wear doesn't matter, since repairing is free. " + SafeShareNote,
                new AcceptableValueRange<float>(0.05f, 0.9f));

            // Bound under OurPricesKey, so other code can refer to the entry by the same key text.
            OurPrices = Synced("3 - Trading", OurPricesKey, true,
                "Goods another mod adds to a trader's list (Seasonality's seasonal goods, for"
                + " one) cost WellStocked's price for them, so they cost the same at every"
                + " trader: a gemstone another mod sells for 1000 costs 1480, as at Haldor"
                + " (with the default settings)."
                + " Only the price changes: how many one purchase gives, and the rest of the"
                + " other mod's line, stay as they are."
                + " A trader's own goods keep their prices, and so do goods"
                + " WellStocked doesn't sell itself (see Not for sale and"
                + " Categories for sale). Selling and orders pay a share of the lowest price"
                + " any trader asks either way, so nothing bought at one trader pays more at"
                + " another. Off: other mods' goods keep the other mod's price, as before 1.1.6.");
            // Clamped to 0 to 100000. Zero is inside the range because the description gives 0 as
            // no limit.
            Demand = Synced("3 - Trading", "Trader demand", 500f,
                "How much of one item a trader buys at full price per day, counted in the coins"
                + " he pays: with 500, Haldor pays full price for about 55 lox meat, then half"
                + " price for the next 55, a quarter for the next 55 and an eighth for the next"
                + " 55, and after that he takes no more lox meat until tomorrow. One item at most"
                + " pays a bit less than twice this per trader per day (500 + 250 + 125 + 62)."
                + " It counts by day, not by restock. Each trader counts on his own, and the"
                + " count is shared by everyone in the world. It keeps farms (bred high-star"
                + " animals, hen pens) from paying for everything in the shop, while selling a"
                + " mix of loot pays as usual. Gear counts too: an expensive sword can be one"
                + " step on its own, so the second of the same sword pays half."
                + " Valuables (amber, rubies and the like) are always bought at full worth, as"
                + " many as you bring. Orders aren't affected. 0 = no limit.",
                new AcceptableValueRange<float>(0f, 100000f));
            // Zero is allowed. Per the description, 0 here and 0 Big orders together mean no
            // Orders tab.
            OrdersPerDay = Synced("3 - Trading", "Orders per day", 4,
                "How many orders each trader posts per day: a pile of one material, food or trophy"
                + " to deliver for a reward, at most about half a day's gathering of it. Orders are"
                + " the same for everyone in the world. Anyone can add what they carry to an order,"
                + " a few at a time; the player who brings the last ones fills it and gets the whole"
                + " reward. New orders every morning. 0 = none (with no big orders either,"
                + " no Orders tab).",
                new AcceptableValueRange<int>(0, 12));
            // Clamped to 0.1 to 2. The 95% ceiling in SafeShareNote is stated in the description,
            // not by this range.
            OrderPay = Synced("3 - Trading", "Order pay", 0.6f,
                $"What an order pays, as a share of the shop price of what you deliver"
                + $" (0.6 = 60%). " + SafeShareNote + " With the default settings an order pays"
                + " 57%, almost twice what selling pays.",
                new AcceptableValueRange<float>(0.1f, 2f));
            // Clamped to 0 to 6. Zero turns big orders off.
            BigOrders = Synced("3 - Trading", "Big orders", 2,
                "How many big orders each trader has up at a time, listed first in the Orders"
                + " tab: a lot of one material, food or trophy from the two furthest biomes opened in"
                + " the world (Big order size times an order), up for several days"
                + " (Big order days) and paying far more (Big order pay). Nobody sells what"
                + " a big order wants until it's filled (see Not sold while wanted). Anyone can add to it;"
                + " whoever brings the last ones gets the whole reward. 0 = no big orders.",
                new AcceptableValueRange<int>(0, 6));
            // Clamped to 1 to 10 in-game days, so a big order is always up for at least one day.
            BigOrderDays = Synced("3 - Trading", "Big order days", 3,
                "How many in-game days a trader's big orders stay up (an in-game day is about"
                + " 30 minutes of play). Then new ones go up, and what was brought for an"
                + " unfilled one is lost.",
                new AcceptableValueRange<int>(1, 10));
            // A float clamped to 1.5 to 20, so a big order always asks for at least half again as
            // much as an ordinary one.
            BigOrderSize = Synced("3 - Trading", "Big order size", 4f,
                $"How much a big order asks for, as times an ordinary order of the same thing"
                + $" (4 = four times as many), but never more than about three quarters of what one"
                + $" player gathers in the days it's up.",
                new AcceptableValueRange<float>(1.5f, 20f));
            // Clamped to 0.1 to 5. The description ties how this limit applies to whether
            // NotSoldWhileWanted is on.
            BigOrderPay = Synced("3 - Trading", "Big order pay", 1f,
                "What a big order pays, as a share of the shop price of what you deliver"
                + " (1 = the full shop price, almost twice what an order pays)."
                + " With Not sold while wanted off, it's held to the same limit as Order pay,"
                + " so deals can't be resold for profit.",
                new AcceptableValueRange<float>(0.1f, 5f));
            // A plain on/off switch. Its description also says how Big order pay is limited when
            // this is off.
            NotSoldWhileWanted = Synced("3 - Trading", "Not sold while wanted", true,
                "While a big order wants something, no trader sells it (not as stock, not as a"
                + " deal), so nobody can buy what a big order pays more for; it's back on sale once"
                + " the order is filled or gone. Off: it stays on sale, and Big order pay is"
                + " held to the Order pay limit.");

            // Section "4 - Deals and stock" starts here. Like section "3 - Trading", its changes
            // drop cached prices and redraw instead of calling Refresh.
            DealsPerDay = Synced("4 - Deals and stock", "Deals per day", 4,
                "How many goods each trader in 'Traders with extra stock' has on sale each day, picked"
                + " from what's on offer in the biomes you've opened. The same deals for"
                + " everyone in the world. 0 = no deals.",
                new AcceptableValueRange<int>(0, 12));

            // An int percent clamped to 10 to 80. With the default 40, a deal falls between 20 and
            // 40 percent off.
            DealDiscount = Synced("4 - Deals and stock", "Deal discount", 40,
                "The biggest discount a deal can have, in percent. Each deal is between half"
                + " this and this (40 = 20% to 40% off). Each deal has 1 to 3 to go round,"
                + " for everyone together (a deal on a weapon, armour or tool is a single"
                + " piece).",
                new AcceptableValueRange<int>(10, 80));

            // A master switch. MostStacks, GearStock and StockMinutes say in their descriptions
            // that they only apply while this is on.
            LimitedStock = Synced("4 - Deals and stock", "Limited stock", true,
                "Every good runs out: the trader has only so many of each until the next"
                + " restock, shared by everyone in the world, the trader's own goods included"
                + " (which traders: see Limited stock at every trader)."
                + " Cheap goods come by the pile (up to Most stacks per restock), dear ones a"
                + " few at a time, and weapons, armour, shields and tools a couple each (see"
                + " Gear in stock)."
                + " The details panel shows how many are left and when the next restock is."
                + " Off: everything is always in stock.");

            // Only matters with LimitedStock on. It decides whether the limit also covers traders
            // outside "Traders with extra stock".
            LimitAllTraders = Synced("4 - Deals and stock", "Limited stock at every trader", true,
                "With Limited stock: every trader's own goods run out too (Haldor's, Hildir's, the"
                + " Bog Witch's and goods other mods give a trader), also at traders not in"
                + " 'Traders with extra stock' and with Sell more items off."
                + " Off: only the traders in 'Traders with extra stock' run out (their own goods and the extra"
                + " items); every other trader's goods are always in stock.");

            // Clamped to 200 to 100000 coins. With 3000, a 1000-coin stack gets 3000 / 1000 = 3 in
            // stock, and anything at 3000 or more gets 1.
            StockBudget = Synced("4 - Deals and stock", "Stock per restock", 3000f,
                "How much of each good the trader has per restock, in coins: a stack costing 1000"
                + " has 3 in stock, one costing 3000 or more has 1, and cheap"
                + " goods as many stacks as this buys, up to Most stacks per restock."
                + " Gear has its own, smaller stock: see Gear in stock.",
                new AcceptableValueRange<float>(200f, 100000f));

            // Clamped to 1 to 100. This caps cheap goods that the coin budget alone would stock by
            // the hundreds.
            MostStacks = Synced("4 - Deals and stock", "Most stacks per restock", 10,
                "The most stacks of one cheap good a trader has per restock (wood, stone, berries,"
                + " arrows...). A stack is what one purchase gives (20 wood, 10 iron...), so 10"
                + " means 200 wood or 100 iron at most until the next restock. Dearer goods have"
                + " fewer (see Stock per restock). Only while Limited stock is on.",
                new AcceptableValueRange<int>(1, 100));

            // Clamped to 1 to 10. The 750 in the description is a quarter of the default Stock per
            // restock (3000 / 4), so it no longer holds if the host changes that setting.
            GearStock = Synced("4 - Deals and stock", "Gear in stock", 2,
                "How many of each weapon, piece of armour, shield, tool or other one-of-a-kind item"
                + " the trader has per restock, shared by everyone in the world. Gear costing more"
                + " than a quarter of Stock per restock (750"
                + " coins by default) has only 1. A trader keeps a couple of each sword or helmet,"
                + " never a pile. Only while Limited stock is on.",
                new AcceptableValueRange<int>(1, 10));

            // Clamped to 0 to 1440 minutes. Zero is allowed, meaning stock is set by price only,
            // per the description.
            StockMinutes = Synced("4 - Deals and stock", "Stock in gathering minutes", 60f,
                "With Limited stock: each good's stock per restock is also at most about what one"
                + " player gathers in this many minutes of play (for made things, what"
                + " they're made of), so things that take long to find come a few at a time:"
                + " with 60, about 10 surtling cores,"
                + " 20 iron and 2 black cores a restock, while wood and stone still come by the"
                + " pile (up to Most stacks per restock). Always at least one. The price list shows"
                + " each good's minutes and stock. 0 = stock by price only, as before 1.1.0.",
                new AcceptableValueRange<float>(0f, 1440f));

            // Clamped to 1 to 30 days. The default of 7 restocks once a week of in-game days.
            RestockDays = Synced("4 - Deals and stock", "Restock every", 7,
                "Days between restocks: the limited stock and gear come back every this many"
                + " in-game days, all on the same morning. 7 = once a week (an in-game day"
                + " is about 30 minutes of play, so a week is about three and a half hours);"
                + " 1 = every morning. Deals, orders and what traders buy (Trader demand)"
                + " still change every day. The details panel says when the next restock is.",
                new AcceptableValueRange<int>(1, 30));

            // Section "5 - Services" is neither "1 - Shop" nor a window section. A change here
            // clears prices and redraws the list but does not call Refresh.
            ServicesOn = Synced("5 - Services", "Services", true,
                $"A Services tab: Haldor packs your load (carry more), mends your gear and"
                + $" sketches a map of any spot you pick on your map; Hildir makes your step light"
                + $" (less stamina for running and jumping), lines your clothes against frost and"
                + $" mends gear; the Bog Witch speeds up your skills, reads your fortune (marks the"
                + $" next boss's altar) and wakes your Forsaken power. Services aren't items: they"
                + $" work at once. Timed blessings last through logging out but end when you die,"
                + $" one at a time: a different one replaces the one you have, and buying the same"
                + $" one again adds its time, up to three times as long.");

            // The default lists eight service ids. A name left out of this list means that service
            // isn't offered.
            ServicesOffered = Synced("5 - Services", "Services offered",
                "mule, mend, map, lightstep, warm, insight, fortune, power",
                "Which services the traders offer, separated by commas: mule (Haldor's Pack mule's"
                + " luck), mend (Mend your gear, at Haldor and Hildir), map (Haldor's A traveller's"
                + " map), lightstep (Hildir's Light step), warm (Hildir's Warm lining), insight (the"
                + " Bog Witch's Witch's insight), fortune (her Read your fortune) and power (her Wake"
                + " your Forsaken power)."
                + " A service not in the list isn't offered; a trader with none left has no"
                + " Services tab.");

            // Clamped to 0.1 to 10. The description says this also multiplies the Fortune price.
            ServicePriceMultiplier = Synced("5 - Services", "Service prices", 1f,
                "All service prices times this. Prices also go up by half the base price for each"
                + " boss defeated in the world (all of them, the Deep North's included), so a service costs"
                + " twice its base price after two bosses. Reading your fortune is priced by the"
                + " boss it finds instead: see Fortune price (this setting multiplies it too).",
                new AcceptableValueRange<float>(0.1f, 10f));

            // Clamped to 10 to 10000. The coin figures in the description are literal text written
            // for the defaults 150 and 1.9. They are not worked out from the current settings, so
            // they only match those defaults.
            FortunePrice = Synced("5 - Services", "Fortune price", 150,
                "What the Bog Witch asks for reading your fortune when the boss she finds is Eikthyr."
                + " Each later boss costs 'Price growth per biome' times more, like the goods of each new"
                + " biome. With the default settings: Eikthyr 150,"
                + " The Elder 285,"
                + " Bonemass 540,"
                + " Moder 1030,"
                + " Yagluth 1950,"
                + " The Queen 3710,"
                + " Fader 7060,"
                + " the Deep North's boss"
                + " 13410"
                + " coins - about one piece of the gear you'd fight that boss in."
                + $" Finding a boss's altar yourself (vegvisirs) is a big part of the game,"
                + $" so the shortcut isn't cheap. She won't take your coins for a boss"
                + $" whose altar your map already shows.",
                new AcceptableValueRange<int>(10, 10000));

            // Bind writes nothing by itself, so without this save a first start would leave
            // settings missing from the file that new entries are meant to appear in.
            Config.Save(); // so a new setting is in the file before anyone opens it

            // Hooked only after all binding and saving, so the binding in Awake raises no change
            // events through this handler.
            Config.SettingChanged += OnSettingChanged;
            // Jotunn raises this once the host's values have replaced the local ones. Everything
            // is rebuilt, whatever section those values are in.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                // The host's settings have arrived: redo the shops.
                Refresh();
            };

            // Patches are applied only after the settings are bound and hooked. Patched game code
            // reads the static entries, which are null before Awake.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(ShopPatches));
            // The map sketch's patches are applied in their own PatchAll call. OnDestroy's
            // UnpatchSelf removes both sets, since both were made under this one Harmony id.
            _harmony.PatchAll(typeof(MapSketch));
            Log.LogInfo($"{ModName} {Version} loaded.");
        }

        /// <summary>
        /// Runs every frame, but only the sketch does per-frame work. The two service checks are
        /// spaced out by _nextTick.
        /// </summary>
        private void Update()
        {
            MapSketch.Tick(); // the sketch while it's lit - not throttled like the checks below

            // _nextTick starts at 0, so the first Update runs both checks at once. After that they
            // run again only once Time.time has moved 10 seconds past the last run.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 10f;
            // Player.m_localPlayer is passed as it is. Any exception from Services.Tick is only
            // logged at debug level, so a failing check never stops the frame.
            try { Services.Tick(Player.m_localPlayer); }
            catch (Exception e) { Log.LogDebug("Blessing check failed: " + e.Message); }
            // A separate try block, so a failure in the blessing check above never keeps the
            // fortune check from running.
            try { Services.FortuneTick(); }
            catch (Exception e) { Log.LogDebug("Fortune check failed: " + e.Message); }
        }

        // A changed setting: what gets worked out again depends on its section.
        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only the "1 - Shop" section gets the full reset. Every other section, the window's
            // included, falls through to the lighter path below.
            if (e.ChangedSetting.Definition.Section == "1 - Shop")
            {
                // Refresh already redraws the list, so returning here avoids running the lighter
                // path a second time.
                Refresh(); // a different kind of thing: redo the shops
                return;
            }

            // Any other section: prices are worked out again, and an open window is laid out
            // anew, since its layout only reads the settings when it's built.
            Shop.Forget();
            // Window.Layout runs only while the trader window is open. A closed window picks up
            // the settings when it is next built.
            if (StoreGui.instance != null && StoreGui.IsVisible()) Window.Layout(StoreGui.instance);
            // toTop scrolls the list back to its start, since a change can reorder or remove the
            // line that was in view.
            ShopPatches.RefreshList(toTop: true);
        }

        /// <summary>
        /// Called for shop setting changes and when the host's settings arrive. Stock, Shop and
        /// Details caches are cleared before the list is redrawn, so the redraw sees the new
        /// settings.
        /// </summary>
        internal static void Refresh()
        {
            Stock.Invalidate();
            Shop.Reset();
            Details.Forget(); // the next look at a line rebuilds from the new settings
            ShopPatches.RefreshList(toTop: true);
        }

        /// <summary>
        /// Undoing the patches on destroy leaves no patched game method pointing into the unloaded
        /// plugin.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        // Comma-separated list from config, ignoring blanks and case.
        internal static HashSet<string> NameSet(string value)
        {
            // Empty and blank entries are dropped, and a null value becomes an empty set. For
            // example " Haldor, ,hildir " gives {"Haldor", "hildir"}, and Contains("HILDIR") is
            // true because of the ignore-case comparer.
            return new HashSet<string>(
                (value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }
    }
}
