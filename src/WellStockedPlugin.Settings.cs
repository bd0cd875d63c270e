using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace WellStocked
{
    public partial class WellStockedPlugin
    {
        // Host settings are bound through these: in the ConfigurationManager window they are
        // greyed out for everyone else (Jotunn's admin options).
        private ConfigEntry<T> Synced<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // Only the window's greying out comes from these attributes; the values themselves
            // reach every player through Jotunn's synchronization, which is why every host setting
            // must be bound here and not through Local.
            var options = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // The note is added to the description before binding, so it shows in the file and in
            // the window alike.
            return Config.Bind(section, key, value, new ConfigDescription(Note(description, HostNote), range, options));
        }

        // Each player's own settings: the window's look.
        private ConfigEntry<T> Local<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // No admin attributes here, so Jotunn leaves these values alone and each player keeps
            // what their own file says.
            return Config.Bind(section, key, value, new ConfigDescription(Note(description, OwnNote), range));
        }

        /// <summary>
        /// The figures follow from the deal discount: a 40% deal sells at 0.6 of the price, and 95%
        /// of that is 0.57; with no deals the full price times 0.95 gives 0.95.
        /// </summary>
        private const string SafeShareNote = "Never more than 95% of the cheapest deal price (0.57 with 40% deals;"
            + " 0.95 with no deals), so deals can't be resold for profit.";

        private const string HostNote = "Set by the host.";
        private const string OwnNote = "Each player's own setting.";

        private static string Note(string description, string note)
        {
            // A description that already carries the note is left as it is, so the note is never
            // doubled. The trailing space is trimmed first, so exactly one space separates the
            // two.
            return description.Contains(note) ? description : description.TrimEnd() + " " + note;
        }

        // A setting that replaced another moves the old value over: on the first start of this
        // version the old entry (still in the file, as an orphan) sets it; afterwards the old
        // entry is gone and so is this.
        private static void Carry(ConfigFile cfg, ConfigEntryBase to, string oldSection, string oldKey)
        {
            // A null result means the orphan list couldn't be reached, and then nothing is carried
            // and nothing is saved.
            var orphans = Orphans(cfg);
            if (orphans == null) return;

            var old = new ConfigDefinition(oldSection, oldKey);
            // Once the old entry has been carried and removed, this returns early on every later
            // start, so the new value is never overwritten again.
            if (!orphans.TryGetValue(old, out var saved)) return;

            // The saved text is parsed as the new setting's type; text that fails to parse leaves
            // the setting as it was.
            try { to.SetSerializedValue(saved); }
            catch { /* A saved value that no longer fits the setting: the default it is. */ }

            // The old entry is removed whether or not its value fitted, so a value that didn't fit
            // isn't tried again on the next start.
            orphans.Remove(old);
            // Saving writes the file without the orphan, and with the carried value under the new
            // name.
            cfg.Save();
        }

        // A setting that was removed takes its old entry with it (the file keeps it as an
        // orphan). On the first start the old entry is still in the file: it is taken out then.
        private static void Drop(ConfigFile cfg, string section, string key)
        {
            var orphans = Orphans(cfg);
            // Remove returns false when the entry isn't in the file, so the file is saved only on
            // the start that actually drops something.
            if (orphans == null || !orphans.Remove(new ConfigDefinition(section, key)))
            {
                return;
            }

            // Written now, so the dropped setting leaves the file.
            cfg.Save();
        }

        // ConfigFile keeps the entries of the file that aren't bound as a dictionary.
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg)
        {
            // The property is looked up by name through reflection, with non-public members
            // included. If the lookup finds nothing, this returns null and both Carry and Drop do
            // nothing.
            var property = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // A value of any other type also gives null, through the as cast.
            return property?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
        }

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Traders;
        internal static ConfigEntry<UnlockMode> Unlock;

        internal static ConfigEntry<float> PriceMultiplier;
        internal static ConfigEntry<float> PriceGrowth;
        internal static ConfigEntry<bool> TimePrices;
        internal static ConfigEntry<float> MinutesPerUnit;
        internal static ConfigEntry<float> LongestTime;
        internal static ConfigEntry<string> SoldCategories;
        internal static ConfigEntry<string> ExcludedItems;
        internal static ConfigEntry<string> ExtraItems;
        internal static ConfigEntry<string> KeyItemsForSale;
        /// <summary>
        /// The key is kept as a constant so that code elsewhere can find this entry by the same
        /// text; changing the text changes the key written to the file.
        /// </summary>
        internal const string KeyItemsKey = "Key items for sale"; // also bound with this exact text

        // Each player's own settings for the trader's window.
        internal static ConfigEntry<bool> ShowTabs;
        internal static ConfigEntry<bool> KeepSelection;
        internal static ConfigEntry<bool> BuyAllButton;
        internal static ConfigEntry<SortOrder> Sort;
        internal static ConfigEntry<bool> SearchBox;
        internal static ConfigEntry<bool> KeepSearch;
        internal static ConfigEntry<bool> DetailsPanel;
        internal static ConfigEntry<bool> SellValuablesButton;

        internal static ConfigEntry<string> ExtraTraders;
        internal static ConfigEntry<bool> SellTab;
        internal static ConfigEntry<float> SellRatio;

        // Goods other mods add to a trader's list (Seasonality's seasonal goods, for one) cost
        // WellStocked's price instead of the other mod's.
        internal static ConfigEntry<bool> OurPrices;
        /// <summary>
        /// The same holds here: the key text and the constant must stay the same.
        /// </summary>
        internal const string OurPricesKey = "Our prices for goods from other mods";
        internal static ConfigEntry<float> Demand;
        internal static ConfigEntry<int> OrdersPerDay;
        internal static ConfigEntry<float> OrderPay;
        internal static ConfigEntry<int> BigOrders;
        internal static ConfigEntry<int> BigOrderDays;
        internal static ConfigEntry<float> BigOrderSize;
        internal static ConfigEntry<float> BigOrderPay;
        internal static ConfigEntry<bool> NotSoldWhileWanted;

        internal static ConfigEntry<float> StockMinutes;
        internal static ConfigEntry<int> DealsPerDay;
        internal static ConfigEntry<int> DealDiscount;
        internal static ConfigEntry<bool> LimitedStock;
        internal static ConfigEntry<bool> LimitAllTraders;
        internal static ConfigEntry<float> StockBudget;
        internal static ConfigEntry<int> GearStock;
        internal static ConfigEntry<int> MostStacks;
        internal static ConfigEntry<int> RestockDays;

        // Services: which ones the traders offer, and their prices.
        internal static ConfigEntry<bool> ServicesOn;
        internal static ConfigEntry<string> ServicesOffered;
        internal static ConfigEntry<float> ServicePriceMultiplier;
        internal static ConfigEntry<int> FortunePrice;
    }
}
