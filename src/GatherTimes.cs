/*
 * Holds a fixed lookup of per-item gathering estimates keyed by item name. Each value pairs a
 * progression tier, a minutes-per-unit figure and a short text saying where the unit comes from.
 * All of the data sits in one static dictionary, filled by a collection initializer the first time
 * the class is touched, and nothing here computes or updates it afterwards. Time is an immutable
 * record whose three readonly fields are set only through its constructor. An entry is reached by
 * its exact key, so the static initialization must succeed before any lookup can work.
 */
namespace WellStocked
{
    // Estimated minutes of regular-world play to obtain one unit.
    internal static class GatherTimes
    {
        /// <summary>
        /// A Time is copied on every read from the dictionary because it is a struct, and its
        /// readonly fields mean neither the copy nor the stored entry can be edited in place;
        /// changing an estimate means storing a new Time under the key. The default value, which
        /// Dictionary.TryGetValue hands back for a missing key, has Tier 0, Minutes 0 and How null.
        /// A miss therefore looks like a zero-cost item in a tier no table entry uses, unless the
        /// boolean result of the lookup is checked.
        /// </summary>
        internal struct Time
        {
            /// <summary>
            /// Progression band of the item, between 1 and 8 for every table entry, stored apart
            /// from the How text, so the two can disagree without anything noticing. In the table
            /// each band lines up with one biome named in How: 1 Meadows, 2 Black Forest, 3 Swamp,
            /// 4 Mountain, 5 Plains, 6 Mistlands, 7 Ashlands, 8 Deep North. Ocean sources such as
            /// Serpent and Leviathan are filed under 3. Entries whose How names no biome, such as
            /// farm-only Carrot or the fishing entries, still carry a tier.
            /// </summary>
            public readonly int Tier;
            /// <summary>
            /// Minutes for a single unit, so a need of 20 Wood at 0.07 comes to 1.4 minutes. Table
            /// values run from 0.05 for Stone to 263110.00 for MoldArmormediumChest, a spread of
            /// about 5.3 million times. Where How also gives a farm figure, Minutes holds the
            /// other, larger one: LeatherScraps stores 0.62 beside "farm 0.31 min", so the farm
            /// rate exists only as text. A farm-only entry stores the farm figure, as Carrot does
            /// with 0.25. Entries marked "no source found" carry 30.00 for Trophy keys and 2.00
            /// otherwise, and fishing entries share one value per tier.
            /// </summary>
            public readonly float Minutes;
            /// <summary>
            /// Readable source note made of segments joined by a middle dot with a space on each
            /// side. The first segment is the source with its action in parentheses, such as chop,
            /// pick, kill, mine or break, chest or loot. The biome follows, then optional parts
            /// such as "farm 0.31 min" or a qualifier like "(rough)", "(estimated)", "set by hand"
            /// or "re-simulated". Some entries have a single segment, such as the fishing notes,
            /// farm-only notes and the charcoal kiln note for Coal. Code that splits on the dot
            /// therefore cannot count on a fixed number of parts.
            /// </summary>
            public readonly string How;
            /// <summary>
            /// Copies the three arguments into the readonly fields without any checks. A negative
            /// or NaN minutes value, a tier outside 1 to 8, or a null How is stored exactly as
            /// given. Every entry in Table is built through this constructor, and it is the only
            /// place the fields are assigned.
            /// </summary>
            public Time(int tier, float minutes, string how)
            {
                Tier = tier;
                Minutes = minutes;
                How = how;
            }
        }

        /// <summary>
        /// Built once, during static initialization of GatherTimes, by a collection initializer
        /// that calls Add for each entry in turn. A repeated key would throw ArgumentException
        /// there, and every later access to the class would then fail with
        /// TypeInitializationException. readonly fixes only the reference: Add, Remove and the
        /// indexer setter still change the one shared dictionary. No comparer is passed, so keys
        /// match ordinally and case-sensitively; "apple" and "MoldArmormediumChest" need exactly
        /// that casing, and the indexer throws KeyNotFoundException for absent names. Entries are
        /// listed by tier, then in ordinal order, but Dictionary does not promise that enumeration
        /// order.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, Time> Table =
            new System.Collections.Generic.Dictionary<string, Time>
            {
                { "Acorn", new Time(1, 1.14f, "Oak1 (chop) · Meadows") },
                { "BeechSeeds", new Time(1, 0.21f, "Beech1 (chop) · Meadows") },
                { "BirchSeeds", new Time(1, 0.26f, "Birch1 (chop) · Meadows") },
                { "BoneFragments", new Time(1, 1.63f, "Dolmen (Bone Pile) · Meadows") },
                { "Dandelion", new Time(1, 0.31f, "Dandelion (pick) · Meadows") },
                { "DeerHide", new Time(1, 0.61f, "Deer (kill) · Meadows") },
                { "DeerMeat", new Time(1, 0.61f, "Deer (kill) · Meadows") },
                { "Feathers", new Time(1, 0.24f, "Seagal (kill) · Meadows · farm 0.13 min") },
                { "FineWood", new Time(1, 0.11f, "Birch1 (chop) · Meadows") },
                { "FirCone", new Time(1, 0.53f, "Fir Tree (chop) · Meadows") },
                { "Fish1", new Time(1, 1.00f, "fishing (estimated)") },
                { "Fish2", new Time(1, 1.00f, "fishing (estimated)") },
                { "Flint", new Time(1, 0.36f, "Flint (pick) · Meadows") },
                { "Honey", new Time(1, 0.42f, "Beehive (mine or break) · Meadows · farm 0.07 min") },
                { "LeatherScraps", new Time(1, 0.62f, "Boar (kill) · Meadows · farm 0.31 min") },
                { "Mushroom", new Time(1, 0.48f, "Mushroom (pick) · Meadows") },
                { "QueenBee", new Time(1, 4.88f, "Beehive (mine or break) · Meadows") },
                { "Raspberry", new Time(1, 0.14f, "Raspberry Bush (pick) · Meadows") },
                { "RawMeat", new Time(1, 0.61f, "Boar (kill) · Meadows · farm 0.31 min") },
                { "Resin", new Time(1, 0.44f, "Beech small1 (mine or break) · Meadows") },
                { "Stone", new Time(1, 0.05f, "rock4 coast (mine or break) · Meadows") },
                { "StoneRock", new Time(1, 1.00f, "Stone Rock (pick) · Meadows · set by hand") },
                { "TrophyBoar", new Time(1, 4.08f, "Boar (kill) · Meadows · farm 2.08 min") },
                { "TrophyDeer", new Time(1, 2.45f, "Deer (kill) · Meadows") },
                { "TrophyNeck", new Time(1, 3.55f, "Neck (kill) · Meadows") },
                { "Wood", new Time(1, 0.07f, "Beech1 (chop) · Meadows") },
                { "apple", new Time(1, 0.87f, "apple tree wild (pick) · Meadows") },
                { "rae_HorseHide", new Time(1, 10.22f, "rae Odin Horse (kill) · Meadows") },
                { "rae_HorseMeat", new Time(1, 10.24f, "rae Odin Horse (kill) · Meadows") },
                { "rae_OdinHorse_Trophy", new Time(1, 98.68f, "rae Odin Horse (kill) · Meadows") },
                { "rk_egg", new Time(1, 1.37f, "Seagal (kill) · Meadows") },
                { "rk_pork", new Time(1, 0.62f, "Boar (kill) · Meadows · farm 0.31 min") },
                { "BjornHide", new Time(2, 3.38f, "Bjorn (kill) · Black Forest") },
                { "BjornMeat", new Time(2, 6.22f, "Bjorn (kill) · Black Forest") },
                { "BjornPaw", new Time(2, 15.57f, "Bjorn (kill) · Black Forest") },
                { "Blueberries", new Time(2, 0.18f, "Blueberry Bush (pick) · Black Forest") },
                { "Carrot", new Time(2, 0.25f, "farm 0.25 min") },
                { "CarrotSeeds", new Time(2, 0.28f, "Seed Carrot (pick) · Black Forest · farm 0.10 min") },
                { "Coal", new Time(2, 0.08f, "charcoal kiln, from wood") },
                { "CopperOre", new Time(2, 0.49f, "rock4 copper (mine or break) · Black Forest") },
                { "Fish5", new Time(2, 1.20f, "fishing (estimated)") },
                { "GreydwarfEye", new Time(2, 1.26f, "Greydwarf (kill) · Black Forest") },
                { "MushroomYellow", new Time(2, 0.56f, "Mushroom yellow (pick) · Black Forest") },
                { "PineCone", new Time(2, 0.31f, "Pinetree 01 (chop) · Black Forest") },
                { "Pukeberries", new Time(2, 2.31f, "Greydwarf Shaman (kill) · Black Forest") },
                { "RoundLog", new Time(2, 0.09f, "Pinetree 01 (chop) · Black Forest") },
                { "SurtlingCore", new Time(2, 5.00f, "Burial chamber (Surtling Core Stand) · Black Forest · set by hand") },
                { "Thistle", new Time(2, 0.68f, "Thistle (pick) · Black Forest") },
                { "TinOre", new Time(2, 0.40f, "Mine Rock Tin (mine or break) · Black Forest") },
                { "TrollBone_TW", new Time(2, 19.31f, "Troll (kill) · Black Forest") },
                { "TrollHide", new Time(2, 4.93f, "Troll (kill) · Black Forest") },
                { "TrophyBjorn", new Time(2, 157.23f, "Bjorn (kill) · Black Forest") },
                { "TrophyForestTroll", new Time(2, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyFrostTroll", new Time(2, 50.35f, "Troll (kill) · Black Forest") },
                { "TrophyGhost", new Time(2, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyGreydwarf", new Time(2, 12.57f, "Greydwarf (kill) · Black Forest") },
                { "TrophyGreydwarfBrute", new Time(2, 59.69f, "Greydwarf Elite (kill) · Black Forest") },
                { "TrophyGreydwarfShaman", new Time(2, 37.00f, "Greydwarf Shaman (kill) · Black Forest") },
                { "TrophySkeletonPoison", new Time(2, 30.00f, "no source found in the game data (estimated)") },
                { "garlic", new Time(2, 5.21f, "Cucumber wild wild (pick) · Black Forest") },
                { "pepper", new Time(2, 0.21f, "Pepper wild (pick) · Black Forest") },
                { "Bloodbag", new Time(3, 0.99f, "Leech (kill) · Swamp") },
                { "Chain", new Time(3, 7.00f, "Sunken crypt (chest) · Swamp") },
                { "Chitin", new Time(3, 0.44f, "Leviathan (mine or break) · Ocean") },
                { "ElderBark", new Time(3, 0.20f, "Swamp Tree1 (chop) · Swamp") },
                { "Entrails", new Time(3, 1.24f, "Draugr (kill) · Swamp") },
                { "Fish3", new Time(3, 1.50f, "fishing (estimated)") },
                { "Fish8", new Time(3, 1.50f, "fishing (estimated)") },
                { "Guck", new Time(3, 0.11f, "Guck Sack (mine or break) · Swamp") },
                { "IronOre", new Time(3, 2.00f, "no source found in the game data (estimated)") },
                { "IronScrap", new Time(3, 0.85f, "Sunken crypt (Muddy Scrap Pile, chest) · Swamp") },
                { "Ooze", new Time(3, 2.36f, "Blob (kill) · Swamp") },
                { "Root", new Time(3, 1.95f, "Abomination (kill) · Swamp") },
                { "RottenPelt_TW", new Time(3, 10.51f, "Draugr (kill) · Swamp") },
                { "SerpentMeat", new Time(3, 14.43f, "Serpent (kill) · Ocean") },
                { "SerpentScale", new Time(3, 11.78f, "Serpent (kill) · Ocean") },
                { "Thunderstone", new Time(3, 2.00f, "no source found in the game data (estimated)") },
                { "TrophyAbomination", new Time(3, 19.55f, "Abomination (kill) · Swamp") },
                { "TrophyBlob", new Time(3, 35.68f, "Blob (kill) · Swamp") },
                { "TrophyDraugr", new Time(3, 12.45f, "Draugr (kill) · Swamp") },
                { "TrophyDraugrElite", new Time(3, 65.95f, "Draugr Elite (kill) · Swamp") },
                { "TrophyDraugrFem", new Time(3, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyKvastur", new Time(3, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyLeech", new Time(3, 9.98f, "Leech (kill) · Swamp") },
                { "TrophySerpent", new Time(3, 295.30f, "Serpent (kill) · Ocean") },
                { "TrophySkeleton", new Time(3, 16.86f, "Skeleton Swamps (kill) · Swamp") },
                { "TrophySurtling", new Time(3, 363.35f, "Surtling (kill) · Swamp") },
                { "TrophyWraith", new Time(3, 38.47f, "Wraith (kill) · Swamp") },
                { "TrophyWrithan", new Time(3, 146.29f, "Writhan (kill) · Swamp") },
                { "Turnip", new Time(3, 0.25f, "farm 0.25 min") },
                { "TurnipSeeds", new Time(3, 0.30f, "Seed Turnip (pick) · Swamp · farm 0.10 min") },
                { "WrithanRoots", new Time(3, 9.90f, "Writhan (kill) · Swamp") },
                { "potato", new Time(3, 0.64f, "Broccoli wild (pick) · Swamp") },
                { "tomato", new Time(3, 0.48f, "Tomato wild (pick) · Swamp") },
                { "Crystal", new Time(4, 0.51f, "Stone Golem (kill) · Mountain") },
                { "Fish4_cave", new Time(4, 2.00f, "fishing (estimated)") },
                { "FreezeGland", new Time(4, 1.23f, "Hatchling (kill) · Mountain") },
                { "JuteRed", new Time(4, 3.75f, "cloth hanging long (mine or break) · Mountain") },
                { "MushroomBlue", new Time(4, 2.00f, "no source found in the game data (estimated)") },
                { "Obsidian", new Time(4, 0.12f, "Mine Rock Obsidian (mine or break) · Mountain") },
                { "Onion", new Time(4, 0.25f, "farm 0.25 min") },
                { "OnionSeeds", new Time(4, 0.27f, "chest mountains (loot) · Mountain · farm 0.10 min") },
                { "SilverOre", new Time(4, 1.10f, "silvervein (mine or break) · Mountain") },
                { "TrophyCultist", new Time(4, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyFenring", new Time(4, 116.86f, "Fenring (kill) · Mountain") },
                { "TrophyHatchling", new Time(4, 20.39f, "Hatchling (kill) · Mountain") },
                { "TrophySGolem", new Time(4, 99.97f, "Stone Golem (kill) · Mountain") },
                { "TrophyUlv", new Time(4, 777.84f, "Ulv (kill) · Mountain") },
                { "TrophyWolf", new Time(4, 7.23f, "Wolf (kill) · Mountain · farm 3.42 min") },
                { "WolfClaw", new Time(4, 18.76f, "Frost cave (loose loot) · Mountain") },
                { "WolfFang", new Time(4, 1.81f, "Wolf (kill) · Mountain · farm 0.86 min") },
                { "WolfMeat", new Time(4, 0.73f, "Wolf (kill) · Mountain · farm 0.34 min") },
                { "WolfPelt", new Time(4, 0.48f, "Wolf (kill) · Mountain · farm 0.23 min") },
                { "rk_dragonegg", new Time(4, 1.87f, "Hatchling (kill) · Mountain") },
                { "Barley", new Time(5, 0.51f, "Barley Wild (pick) · Plains · farm 0.17 min") },
                { "BlackMetalScrap", new Time(5, 1.27f, "Goblin (kill) · Plains") },
                { "ChickenEgg", new Time(5, 0.25f, "farm 0.25 min") },
                { "ChickenMeat", new Time(5, 0.26f, "farm 0.26 min") },
                { "Cloudberry", new Time(5, 0.18f, "Cloudberry Bush (pick) · Plains") },
                { "Fish6", new Time(5, 1.80f, "fishing (estimated)") },
                { "Fish7", new Time(5, 1.80f, "fishing (estimated)") },
                { "Flax", new Time(5, 0.52f, "Flax Wild (pick) · Plains · farm 0.17 min") },
                { "LoxBone_TW", new Time(5, 3.35f, "Lox (kill) · Plains · farm 0.80 min") },
                { "LoxMeat", new Time(5, 0.77f, "Lox (kill) · Plains · farm 0.18 min") },
                { "LoxPelt", new Time(5, 1.54f, "Lox (kill) · Plains · farm 0.36 min") },
                { "Needle", new Time(5, 2.42f, "Fuling village (chest) · Plains") },
                { "RottenMeat", new Time(5, 46.49f, "Unbjorn (kill) · Plains") },
                { "Tar", new Time(5, 0.25f, "Tar pit (Tar) · Plains") },
                { "TrophyBjornUndead", new Time(5, 850.32f, "Unbjorn (kill) · Plains") },
                { "TrophyDeathsquito", new Time(5, 139.42f, "Deathsquito (kill) · Plains") },
                { "TrophyGoblin", new Time(5, 10.65f, "Goblin (kill) · Plains") },
                { "TrophyGoblinBrute", new Time(5, 55.09f, "Goblin Brute (kill) · Plains") },
                { "TrophyGoblinShaman", new Time(5, 58.52f, "Goblin Shaman (kill) · Plains") },
                { "TrophyGrowth", new Time(5, 210.62f, "Blob Tar (kill) · Plains") },
                { "TrophyLox", new Time(5, 21.31f, "Lox (kill) · Plains · farm 4.99 min") },
                { "UndeadBjornRibcage", new Time(5, 41.58f, "Unbjorn (kill) · Plains") },
                { "corn", new Time(5, 0.93f, "Corn wild (pick) · Plains") },
                { "pumpkin", new Time(5, 2.96f, "Pumpkin wild (pick) · Plains") },
                { "rice", new Time(5, 2.62f, "Goblin (kill) · Plains") },
                { "Bilebag", new Time(6, 49.18f, "Gjall (kill) · Mistlands") },
                { "BlackCore", new Time(6, 22.69f, "Infested mine (Black Core Stand) · Mistlands") },
                { "BlackMarble", new Time(6, 0.17f, "giant ribs (mine or break) · Mistlands") },
                { "BugMeat", new Time(6, 3.11f, "Seeker (kill) · Mistlands") },
                { "Carapace", new Time(6, 3.08f, "Seeker (kill) · Mistlands") },
                { "CopperScrap", new Time(6, 1.65f, "giant helmet1 (mine or break) · Mistlands") },
                { "DarkCrystal_TW", new Time(6, 31.71f, "Seeker (kill) · Mistlands") },
                { "Fish9", new Time(6, 2.50f, "fishing (estimated)") },
                { "GiantBloodSack", new Time(6, 22.64f, "Tick (kill) · Mistlands") },
                { "HareMeat", new Time(6, 2.13f, "Hare (kill) · Mistlands") },
                { "Hook", new Time(6, 34.03f, "Dvergr tower (chest) · Mistlands") },
                { "JuteBlue", new Time(6, 2.00f, "no source found in the game data (estimated)") },
                { "Mandible", new Time(6, 26.24f, "Seeker Brute (kill) · Mistlands") },
                { "MushroomJotunPuffs", new Time(6, 0.29f, "Mushroom Jotun Puffs (pick) · Mistlands · farm 0.10 min") },
                { "MushroomMagecap", new Time(6, 0.19f, "Mushroom Magecap (pick) · Mistlands · farm 0.10 min") },
                { "RoyalJelly", new Time(6, 2.26f, "Infested mine (Royal Jelly) · Mistlands") },
                { "Sap", new Time(6, 2.00f, "no source found in the game data (estimated)") },
                { "ScaleHide", new Time(6, 1.07f, "Hare (kill) · Mistlands") },
                { "Softtissue", new Time(6, 0.63f, "Giant skull (giant brain) · Mistlands") },
                { "TrophyDvergr", new Time(6, 146.26f, "Dverger (kill) · Mistlands") },
                { "TrophyGjall", new Time(6, 162.74f, "Gjall (kill) · Mistlands") },
                { "TrophyHare", new Time(6, 42.21f, "Hare (kill) · Mistlands") },
                { "TrophySeeker", new Time(6, 22.58f, "Seeker (kill) · Mistlands") },
                { "TrophySeekerBrute", new Time(6, 252.30f, "Seeker Brute (kill) · Mistlands") },
                { "TrophyTick", new Time(6, 444.23f, "Tick (kill) · Mistlands") },
                { "VenomousFang_TW", new Time(6, 30.05f, "Seeker (kill) · Mistlands") },
                { "Wisp", new Time(6, 2.00f, "no source found in the game data (estimated)") },
                { "YggdrasilWood", new Time(6, 0.23f, "Ygga Shoot1 (chop) · Mistlands") },
                { "AskBladder", new Time(7, 3.30f, "Asksvin (kill) · Ashlands · farm 0.56 min") },
                { "AskHide", new Time(7, 1.33f, "Asksvin (kill) · Ashlands · farm 0.22 min") },
                { "AsksvinMeat", new Time(7, 1.33f, "Asksvin (kill) · Ashlands · farm 0.22 min") },
                { "Blackwood", new Time(7, 0.27f, "Ashlands Tree1 (chop) · Ashlands") },
                { "BoneMawSerpentMeat", new Time(7, 7.01f, "Bonemaw Serpent (kill) · Ashlands") },
                { "BonemawSerpentTooth", new Time(7, 5.55f, "Bonemaw Serpent (kill) · Ashlands") },
                { "CelestialFeather", new Time(7, 57.17f, "Fallen Valkyrie (kill) · Ashlands") },
                { "CharcoalResin", new Time(7, 11.33f, "Ashlands Tree1 (chop) · Ashlands") },
                { "CharredBone", new Time(7, 3.92f, "Ashlands ruin (chest) · Ashlands") },
                { "Charredskull", new Time(7, 1.86f, "Charredskull (pick) · Ashlands") },
                { "Fiddleheadfern", new Time(7, 1.10f, "Fiddlehead (pick) · Ashlands") },
                { "Fish12", new Time(7, 3.00f, "fishing (estimated)") },
                { "FlametalOre", new Time(7, 2.00f, "no source found in the game data (estimated)") },
                { "FlametalOreNew", new Time(7, 1.15f, "Flametal pillar (Flametal Vein) · Ashlands") },
                { "GemstoneBlue", new Time(7, 76.31f, "Charred fortress (chest) · Ashlands") },
                { "GemstoneGreen", new Time(7, 79.10f, "Charred fortress (chest) · Ashlands") },
                { "GemstoneRed", new Time(7, 78.54f, "Charred fortress (chest) · Ashlands") },
                { "Grausten", new Time(7, 0.20f, "cliff ashlands5 (mine or break) · Ashlands") },
                { "MoltenCore", new Time(7, 14.84f, "Putrid hole (Molten Core Stand) · Ashlands") },
                { "MorgenHeart", new Time(7, 675.54f, "Morgen Non Sleeping (kill) · Ashlands") },
                { "MorgenSinew", new Time(7, 368.88f, "Morgen Non Sleeping (kill) · Ashlands") },
                { "MushroomSmokePuff", new Time(7, 2.26f, "Smoke Puff (pick) · Ashlands") },
                { "Pot_Shard_Green", new Time(7, 3.04f, "ashland pot2 red (mine or break) · Ashlands") },
                { "ProustitePowder", new Time(7, 0.86f, "Unstable lava rock (break) · Ashlands · re-simulated") },
                { "SulfurStone", new Time(7, 3.26f, "Sulfur Rock (pick) · Ashlands") },
                { "TrophyAsksvin", new Time(7, 25.95f, "Asksvin (kill) · Ashlands · farm 5.61 min") },
                { "TrophyBlob_Lava", new Time(7, 481.88f, "Blob Lava (kill) · Ashlands") },
                { "TrophyBonemawSerpent", new Time(7, 154.62f, "Bonemaw Serpent (kill) · Ashlands") },
                { "TrophyCharredArcher", new Time(7, 573.04f, "Charred Archer (kill) · Ashlands") },
                { "TrophyCharredMage", new Time(7, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyCharredMelee", new Time(7, 525.33f, "Charred Melee (kill) · Ashlands") },
                { "TrophyFallenValkyrie", new Time(7, 2616.95f, "Fallen Valkyrie (kill) · Ashlands") },
                { "TrophyMorgen", new Time(7, 10591.50f, "Morgen Non Sleeping (kill) · Ashlands") },
                { "TrophyVolture", new Time(7, 127.97f, "Volture (kill) · Ashlands") },
                { "Vineberry", new Time(7, 0.23f, "Vine Ash (pick) · Ashlands · farm 0.10 min") },
                { "VineberrySeeds", new Time(7, 0.44f, "Vine Ash (pick) · Ashlands · farm 0.10 min") },
                { "VoltureEgg", new Time(7, 5.88f, "Volture Egg (pick) · Ashlands") },
                { "VoltureMeat", new Time(7, 12.70f, "Volture (kill) · Ashlands") },
                { "BarkaBranch", new Time(8, 285.42f, "Barka (kill) · Deep North (rough)") },
                { "ElakingHairBundle", new Time(8, 24.43f, "Elaking (kill) · Deep North (rough)") },
                { "FirConeFrost", new Time(8, 0.30f, "Snow Fir Tree (chop) · Deep North (rough)") },
                { "Fish10", new Time(8, 3.00f, "fishing (estimated)") },
                { "Fish11", new Time(8, 3.00f, "fishing (estimated)") },
                { "FrostCore", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "Frostwood", new Time(8, 0.30f, "Pinetree Snow dead (chop) · Deep North (rough)") },
                { "FrozenFuel", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "GlowWorm", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "GoldOre", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "Ice", new Time(8, 0.15f, "Ice Shore 1 (mine or break) · Deep North (rough)") },
                { "Kale", new Time(8, 0.10f, "farm 0.10 min (rough)") },
                { "KaleSeeds", new Time(8, 0.47f, "Seed Kale (pick) · Deep North · farm 0.10 min (rough)") },
                { "Leatherstraps", new Time(8, 2466.83f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "Lingonberry", new Time(8, 0.55f, "Lingonberry Bush (pick) · Deep North (rough)") },
                { "MemorialCoal", new Time(8, 26515.20f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "MoldArmorGoldChest", new Time(8, 191090.00f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "MoldArmorGoldHelmet", new Time(8, 174337.00f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "MoldArmorGoldLegs", new Time(8, 140707.00f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "MoldArmorMageChest", new Time(8, 170728.00f, "Jotun Witch (kill) · Deep North (rough)") },
                { "MoldArmorMageHelmet", new Time(8, 150773.00f, "Jotun Witch (kill) · Deep North (rough)") },
                { "MoldArmorMageLegs", new Time(8, 126553.00f, "Jotun Witch (kill) · Deep North (rough)") },
                { "MoldArmorMediumHelmet", new Time(8, 158058.00f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "MoldArmorMediumLegs", new Time(8, 174551.00f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "MoldArmormediumChest", new Time(8, 263110.00f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "MoldKeys", new Time(8, 183.92f, "Elaking (kill) · Deep North (rough)") },
                { "MoleClaws", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "MooseHide", new Time(8, 160.18f, "Moose (kill) · Deep North (rough)") },
                { "MooseMeat", new Time(8, 80.16f, "Moose (kill) · Deep North (rough)") },
                { "MooseSinew", new Time(8, 165.27f, "Moose (kill) · Deep North (rough)") },
                { "NornThread", new Time(8, 3627.50f, "Jotun Witch (kill) · Deep North (rough)") },
                { "Oat", new Time(8, 0.10f, "farm 0.10 min (rough)") },
                { "OatSeeds", new Time(8, 0.10f, "farm 0.10 min (rough)") },
                { "OozeMork", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "OrbFrostFire", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "OrbThunderBlood", new Time(8, 2.00f, "no source found in the game data (estimated)") },
                { "Poteitr", new Time(8, 0.10f, "farm 0.10 min (rough)") },
                { "PoteitrSeeds", new Time(8, 0.10f, "farm 0.10 min (rough)") },
                { "SealBlubber", new Time(8, 4.33f, "Seal (kill) · Deep North (rough)") },
                { "SealHide", new Time(8, 4.26f, "Seal (kill) · Deep North (rough)") },
                { "TrophyBarka", new Time(8, 3236.94f, "Barka (kill) · Deep North (rough)") },
                { "TrophyBlob_Frost", new Time(8, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyBlob_Morkhalla", new Time(8, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyElaking", new Time(8, 361.61f, "Elaking (kill) · Deep North (rough)") },
                { "TrophyJotunWarrior", new Time(8, 52527.10f, "Jotun Warrior (kill) · Deep North (rough)") },
                { "TrophyJotunWitch", new Time(8, 73080.40f, "Jotun Witch (kill) · Deep North (rough)") },
                { "TrophyMole", new Time(8, 30.00f, "no source found in the game data (estimated)") },
                { "TrophyMoose", new Time(8, 4007.81f, "Moose (kill) · Deep North (rough)") },
                { "TrophySeal", new Time(8, 101.18f, "Seal (kill) · Deep North (rough)") },
            };
    }
}
