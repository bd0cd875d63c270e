/*
 * Static lookup tables describe the goods a merchant may stock. They give a biome tier for raw
 * materials and trophies, fixed prices for a few rare items, a shared factor for bulk, plant and
 * farm goods, and a set of items never offered. KeyItems adds the boss summons and keys, each with
 * its tier and the count one summon needs. Parse turns a comma-separated setting into canonical
 * key names, WhyNot gives the first reason a key gets no offer, and Unit and How price a key at
 * its tier through PriceBook.CapPrice and describe that price. Every table is built when its type
 * is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WellStocked {
    /// <summary>
    /// Tiers, Prices, Kinds and NotForSale are separate lookups keyed by prefab name with the
    /// default case-sensitive comparer, so names must match exactly. One item can appear in several
    /// of them: Coins has a tier, a price of 1, and is also never for sale.
    /// </summary>
    internal static class RawTable {
        // biome tier (1 to 8) of each raw material and trophy
        internal static readonly Dictionary<string, int> Tiers = new Dictionary<string, int> {
            { "Coins", 1 }, { "Wood", 1 }, { "Stone", 1 }, { "Resin", 1 }, { "Flint", 1 },
            { "LeatherScraps", 1 }, { "DeerHide", 1 }, { "RawMeat", 1 }, { "DeerMeat", 1 },
            { "NeckTail", 1 }, { "Feathers", 1 }, { "Raspberry", 1 }, { "Mushroom", 1 }, { "Honey", 1 },
            { "Dandelion", 1 }, { "BoneFragments", 1 }, { "QueenBee", 1 }, { "Acorn", 1 },
            { "BeechSeeds", 1 }, { "BirchSeeds", 1 }, { "Fish1", 1 }, { "Fish2", 1 },
            { "FineWood", 2 }, { "RoundLog", 2 }, { "CopperOre", 2 }, { "TinOre", 2 }, { "Coal", 2 },
            { "SurtlingCore", 2 }, { "GreydwarfEye", 2 }, { "TrollHide", 2 }, { "Blueberries", 2 },
            { "Thistle", 2 }, { "Carrot", 2 }, { "CarrotSeeds", 2 }, { "MushroomYellow", 2 },
            { "FirCone", 2 }, { "PineCone", 2 }, { "BjornHide", 2 }, { "BjornPaw", 2 }, { "BjornMeat", 2 },
            { "CopperScrap", 2 }, { "Fish5", 2 }, { "Pukeberries", 2 },
            { "IronScrap", 3 }, { "IronOre", 3 },
            { "ElderBark", 3 }, { "Guck", 3 }, { "Ooze", 3 }, { "Entrails", 3 }, { "Bloodbag", 3 },
            { "Root", 3 }, { "Turnip", 3 }, { "TurnipSeeds", 3 }, { "Chain", 3 },
            { "SerpentScale", 3 }, { "SerpentMeat", 3 }, { "Chitin", 3 }, { "Thunderstone", 3 },
            { "Fish3", 3 }, { "Fish8", 3 }, { "WrithanRoots", 3 },
            { "SilverOre", 4 }, { "Obsidian", 4 }, { "WolfPelt", 4 }, { "WolfFang", 4 }, { "WolfClaw", 4 },
            { "WolfMeat", 4 }, { "FreezeGland", 4 }, { "Crystal", 4 }, { "Onion", 4 }, { "OnionSeeds", 4 },
            { "JuteRed", 4 }, { "Fish4_cave", 4 }, { "MushroomBlue", 4 },
            { "BlackMetalScrap", 5 }, { "Flax", 5 }, { "Barley", 5 }, { "Tar", 5 }, { "Needle", 5 },
            { "LoxPelt", 5 }, { "LoxMeat", 5 }, { "Cloudberry", 5 }, { "ChickenEgg", 5 },
            { "ChickenMeat", 5 }, { "Fish6", 5 },
            { "Softtissue", 6 }, { "BlackMarble", 6 }, { "YggdrasilWood", 6 }, { "Carapace", 6 },
            { "Mandible", 6 }, { "Sap", 6 }, { "RoyalJelly", 6 }, { "MushroomJotunPuffs", 6 },
            { "MushroomMagecap", 6 }, { "GiantBloodSack", 6 }, { "Bilebag", 6 }, { "ScaleHide", 6 },
            { "BlackCore", 6 }, { "Wisp", 6 }, { "HareMeat", 6 }, { "BugMeat", 6 }, { "JuteBlue", 6 },
            { "Fish9", 6 }, { "Hook", 6 },
            { "FlametalOreNew", 7 }, { "FlametalOre", 7 }, { "Blackwood", 7 }, { "AskHide", 7 },
            { "AskBladder", 7 }, { "CharredBone", 7 }, { "CelestialFeather", 7 }, { "MorgenSinew", 7 },
            { "MorgenHeart", 7 }, { "ProustitePowder", 7 }, { "SulfurStone", 7 }, { "VoltureEgg", 7 },
            { "VoltureMeat", 7 }, { "AsksvinMeat", 7 }, { "BonemawSerpentTooth", 7 }, { "BoneMawSerpentMeat", 7 },
            { "Fiddleheadfern", 7 }, { "MushroomSmokePuff", 7 }, { "Vineberry", 7 }, { "VineberrySeeds", 7 }, { "MoltenCore", 7 },
            { "GemstoneRed", 7 }, { "GemstoneBlue", 7 }, { "GemstoneGreen", 7 }, { "Grausten", 7 },
            { "CharcoalResin", 7 }, { "Fish12", 7 },
            { "MooseHide", 8 }, { "MooseMeat", 8 }, { "MooseSinew", 8 }, { "SealHide", 8 }, { "SealBlubber", 8 },
            { "ElakingHairBundle", 8 }, { "NornThread", 8 }, { "Leatherstraps", 8 }, { "OozeMork", 8 },
            { "MoleClaws", 8 }, { "FrostCore", 8 }, { "FrozenFuel", 8 }, { "Ice", 8 }, { "Frostwood", 8 },
            { "BarkaBranch", 8 }, { "FirConeFrost", 8 }, { "Kale", 8 }, { "KaleSeeds", 8 }, { "Oat", 8 },
            { "OatSeeds", 8 }, { "Poteitr", 8 }, { "PoteitrSeeds", 8 }, { "Lingonberry", 8 }, { "GoldOre", 8 },
            { "OrbFrostFire", 8 }, { "OrbThunderBlood", 8 }, { "GlowWorm", 8 }, { "Fish10", 8 }, { "Fish11", 8 },
            { "TrophyDeer", 1 }, { "TrophyBoar", 1 }, { "TrophyNeck", 1 },
            { "TrophyGreydwarf", 2 }, { "TrophyGreydwarfBrute", 2 }, { "TrophyGreydwarfShaman", 2 },
            { "TrophySkeleton", 2 }, { "TrophySkeletonPoison", 2 }, { "TrophyForestTroll", 2 }, { "TrophyGhost", 2 },
            { "TrophyBjorn", 2 }, { "TrophyFrostTroll", 2 },
            { "TrophyDraugr", 3 }, { "TrophyDraugrElite", 3 }, { "TrophyDraugrFem", 3 }, { "TrophyBlob", 3 },
            { "TrophyLeech", 3 }, { "TrophySurtling", 3 }, { "TrophyWraith", 3 },
            { "TrophyAbomination", 3 }, { "TrophyKvastur", 3 }, { "TrophySerpent", 3 }, { "TrophyWrithan", 3 },
            { "TrophyWolf", 4 }, { "TrophyFenring", 4 }, { "TrophyCultist", 4 }, { "TrophySGolem", 4 },
            { "TrophyUlv", 4 }, { "TrophyHatchling", 4 },
            { "TrophyGoblin", 5 }, { "TrophyGoblinBrute", 5 }, { "TrophyGoblinShaman", 5 },
            { "TrophyDeathsquito", 5 }, { "TrophyLox", 5 }, { "TrophyGrowth", 5 }, { "TrophyBjornUndead", 5 },
            { "TrophySeeker", 6 }, { "TrophySeekerBrute", 6 }, { "TrophyGjall", 6 },
            { "TrophyTick", 6 }, { "TrophyHare", 6 }, { "TrophyDvergr", 6 },
            { "TrophyCharredMelee", 7 }, { "TrophyCharredArcher", 7 }, { "TrophyCharredMage", 7 },
            { "TrophyAsksvin", 7 }, { "TrophyVolture", 7 },
            { "TrophyMorgen", 7 }, { "TrophyFallenValkyrie", 7 }, { "TrophyBonemawSerpent", 7 },
            { "TrophyBlob_Lava", 7 },
            { "TrophyBarka", 8 }, { "TrophyElaking", 8 }, { "TrophyMole", 8 }, { "TrophyMoose", 8 },
            { "TrophySeal", 8 }, { "TrophyJotunWarrior", 8 }, { "TrophyJotunWitch", 8 },
            { "TrophyBlob_Frost", 8 }, { "TrophyBlob_Morkhalla", 8 }
        };

        // fixed prices for rare items
        internal static readonly Dictionary<string,float> Prices = new Dictionary<string,float> {
            { "Coins", 1f }, { "Coal", 4f }, { "SurtlingCore", 40f }, { "GreydwarfEye", 3f },
            { "QueenBee", 25f }, { "Thunderstone", 60f }, { "Crystal", 30f }, { "FreezeGland", 30f },
            { "BlackCore", 400f }, { "Wisp", 60f }, { "RoyalJelly", 80f }, { "MoltenCore", 600f },
            { "GemstoneRed", 1200f }, { "GemstoneBlue", 1200f }, { "GemstoneGreen", 1200f },
            { "MorgenHeart", 600f }, { "CelestialFeather", 250f },
            { "DyrnwynBladeFragment", 10000f }, { "DyrnwynHiltFragment", 10000f }, { "DyrnwynTipFragment", 10000f }
        };

        /// <summary>
        /// Each Kinds entry holds one of these three values rather than its own number, so changing
        /// a constant here changes every item of that kind at once.
        /// </summary>
        internal const float Bulk = 0.5f, Plant = 0.4f, Farm = 0.33f;
        /// <summary>
        /// Only the items listed here have a kind. Wood, stone, ice and resin are Bulk, berries,
        /// mushrooms, crops and seeds are Plant, and ChickenEgg alone is Farm. Ores and trophies,
        /// for example, have no entry.
        /// </summary>
        internal static readonly Dictionary<string, float> Kinds = new Dictionary<string, float>
        {
            { "Wood", Bulk }, { "FineWood", Bulk }, { "RoundLog", Bulk }, { "ElderBark", Bulk },
            { "YggdrasilWood", Bulk }, { "Blackwood", Bulk }, { "Frostwood", Bulk },
            { "Stone", Bulk }, { "Grausten", Bulk }, { "BlackMarble", Bulk }, { "Ice", Bulk },
            { "Resin", Bulk }, { "Raspberry", Plant }, { "Blueberries", Plant }, { "Cloudberry", Plant },
            { "Lingonberry", Plant }, { "Vineberry", Plant }, { "Pukeberries", Plant },
            { "Mushroom", Plant }, { "MushroomYellow", Plant }, { "MushroomBlue", Plant },
            { "MushroomJotunPuffs", Plant }, { "MushroomMagecap", Plant }, { "MushroomSmokePuff", Plant },
            { "Fiddleheadfern", Plant }, { "Dandelion", Plant }, { "Thistle", Plant }, { "Carrot", Plant },
            { "Turnip", Plant }, { "Onion", Plant }, { "Barley", Plant }, { "Flax", Plant }, { "Kale", Plant },
            { "Oat", Plant }, { "Poteitr", Plant }, { "CarrotSeeds", Plant }, { "TurnipSeeds", Plant },
            { "OnionSeeds", Plant }, { "VineberrySeeds", Plant }, { "KaleSeeds", Plant }, { "OatSeeds", Plant },
            { "PoteitrSeeds", Plant }, { "ChickenEgg", Farm }, { "Acorn", Plant }, { "BeechSeeds", Plant },
            { "BirchSeeds", Plant }, { "FirCone", Plant }, { "PineCone", Plant }, { "FirConeFrost", Plant }
        };

        // never offered for sale
        internal static readonly HashSet<string> NotForSale = new HashSet<string>
        {
            "AncientSeed", "WitheredBone", "DragonEgg", "GoblinTotem",
            "DvergrKeyFragment", "BellFragment", "CryptKey", "Coins",
            "Tankard", "TankardAnniversary", "Wishbone", "YmirRemains",
            "DyrnwynBladeFragment", "DyrnwynHiltFragment", "DyrnwynTipFragment"
        };

        // upgrader prefabs count as loot
        internal static bool IsLoot(string prefab) {
            // This is an ordinal prefix test, so case matters: "UpgraderArmor" counts as loot but
            // "upgraderArmor" does not. The prefab must not be null, since StartsWith is called on
            // it.
            return prefab.StartsWith("Upgrader", StringComparison.Ordinal);
        }
    }

    // Summoning and crafting keys for boss altars and sealed doors.
    internal static class KeyItems {
        /// <summary>
        /// Keyed with an ordinal comparer, so lookups here are case-sensitive; Parse does the
        /// case-insensitive matching and returns the spelling used here. Tiers run from 2 to 7, and
        /// the second Info argument is the number of items one summon or craft takes.
        /// </summary>
        internal static readonly Dictionary<string,Info> Known = new Dictionary<string,Info>(StringComparer.Ordinal)
        {
            { "AncientSeed", new Info(2, 3, "Found in greydwarf nests and on greydwarf brutes in the Black Forest", "3 call The Elder") },
            { "CryptKey", new Info(3, 1, "Dropped by The Elder", "Opens the sunken crypts in the Swamp") },
            { "WitheredBone", new Info(3, 10, "Found in the sunken crypts in the Swamp", "10 call Bonemass") },
            { "DragonEgg", new Info(4, 3, "Found in drake nests on mountain peaks", "3 call Moder") },
            { "GoblinTotem", new Info(5, 5, "Found on the totem poles of fuling villages in the Plains, sometimes on a fuling berserker", "5 call Yagluth") },
            { "DvergrKeyFragment", new Info(6, 9, "Found in the infested citadels in the Mistlands", "9 make the sealbreaker that opens the Queen's door") },
            { "BellFragment", new Info(7, 9, "Found in charred fortresses in the Ashlands: 2 to 4 in the bell altar in each fortress's tower, and they never come back", "3 make a bell at the black forge; 3 bells call Fader") }
        };

        /// <summary>
        /// Keeps known key names in order of first appearance and returns the unmatched entries in
        /// unknown. A null value is read as empty, giving two empty lists. For example, "cryptkey,
        /// AncientSeed,,Bogus, CRYPTKEY" yields keys [CryptKey, AncientSeed] and unknown [Bogus].
        /// </summary>
        internal static List<string> Parse(string value, out List<string> unknown) {
            var keys = new List<string>();
            unknown = new List<string>();
            foreach (var raw in (value ?? "").Split(',')) {
                // Trimming lets "a, b" match. Empty pieces from ",," or a trailing comma are then
                // skipped.
                var text = raw.Trim();
                if (text.Length == 0) continue;
                string match = null;
                // This is a linear scan with an ignore-case comparison, since Known's own comparer
                // is case-sensitive; match takes the dictionary's spelling, not the setting's.
                foreach (var key in Known.Keys) if (string.Equals(key, text, StringComparison.OrdinalIgnoreCase)) { match = key; break; }
                // Unknown entries keep the setting's spelling and are deduplicated
                // case-sensitively, so "Foo" and "foo" are both reported.
                if (match == null) { if (!unknown.Contains(text)) unknown.Add(text); continue; }
                // Known keys are deduplicated after canonicalizing, so repeats in different cases
                // collapse to one entry.
                if (!keys.Contains(match)) keys.Add(match);
            }
            return keys;
        }

        // Why a boss key makes no offer (null when it does), in the order the build checks in: known
        // key, icon to show, not refused, in a sold category.
        internal static string WhyNot(string name, bool icon, ICollection<string> notForSale, string category, ICollection<string> categories)
        {
            // The name must already be in Known's exact spelling, such as a name returned by
            // Parse.
            if (!Known.ContainsKey(name)) return "not a boss summon or key WellStocked knows";
            if (!icon) return "no icon";
            // A null notForSale skips this check, while a null categories fails the last check for
            // every key.
            if (notForSale != null && notForSale.Contains(name)) return "in Not for sale";
            // A null category is reported before the category list is consulted. Otherwise the
            // message names the category, so "Materials" gives "Materials not in Categories for
            // sale".
            if (category == null) return "not an item to sell";
            if (categories == null || !categories.Contains(category)) return category + " not in Categories for sale";
            return null;
        }

        // Each key is priced as the rarest things of its biome, at the time cap.
        internal static float Unit(string name, PriceSettings s) {
            Info info;
            // Unknown names cost 0. A known key is priced by PriceBook.CapPrice at its tier, so
            // AncientSeed uses tier 2 and BellFragment tier 7, and keys sharing a tier cost the
            // same.
            return Known.TryGetValue(name, out info) ? PriceBook.CapPrice(info.Tier, s) : 0f;
        }

        internal static string How(string name, PriceSettings s) {
            Info info;
            // Returns an empty string for unknown names. The cap shown is TimeCap floored at 1 and
            // printed with at most two decimals in invariant culture: 0.5 shows as 1, 7.5 as 7.5
            // and 12.345 as 12.35. PerSummon is reported as the restock size.
            return Known.TryGetValue(name, out info) ? "key item, priced as the rarest things of biome " + info.Tier + " (the " + Math.Max(1f, s.TimeCap).ToString("0.##", CultureInfo.InvariantCulture) + "-minute cap, like a boss's drops); one per purchase, " + info.PerSummon + " per restock (one summon)" : "";
        }

        /// <summary>
        /// An immutable record for one key. Tier uses the same 1-to-8 biome scale as RawTable.Tiers
        /// and PerSummon is the count one summon or craft uses. Where and Use are player-facing
        /// text on where the key is found and what it does.
        /// </summary>
        internal sealed class Info {
            public readonly int Tier;
            public readonly int PerSummon;
            public readonly string Where;
            public readonly string Use;

            public Info(int tier, int perSummon, string where, string use) {
                Tier = tier;
                PerSummon = perSummon;
                Where = where;
                Use = use;
            }
        }
    }
}
