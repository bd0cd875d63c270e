using System;
using UnityEngine;

namespace WellStocked {
    // One offer in the merchant's list.
    internal sealed class Service {
        public string Id;                // the offer's id
        public string Name;              // the merchant's line, where the player picks or buys it
        public string Description;       // the moused-over text
        public int BasePrice;            // store price before the player's sales markup
        public string[] Icons;           // item prefabs whose sprite heads the line (first present)
        // taken with payment already charged; message is the warnings it built
        public ApplyFn Apply;
        // the line's price for the given amount
        public Func<float, int> Price;
        // small hints after the price
        public Func<string> Extra;
        // what each part of the price rests on
        public Func<string> PriceNote;
        // why the offer isn't available right now; null = available
        public Func<Player, string> Unavailable = p => null;
        /// <summary>
        /// Holds the resolved sprite after the first successful lookup.
        /// </summary>
        private Sprite _icon;
        /// <summary>
        /// Caches the first sprite found. While ObjectDB or every prefab is missing, the result is
        /// not cached, so later calls try again once the database loads.
        /// </summary>
        public Sprite Icon() {
            if (_icon != null) return _icon;
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            // Icons are tried in order. A prefab that is missing, has no ItemDrop, or has an empty
            // icon array is skipped.
            if (Icons != null) foreach (string prefab in Icons) {
                GameObject go = db.GetItemPrefab(prefab);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    return _icon = drop.m_itemData.m_shared.m_icons[0];
            }
            // When no listed prefab has an icon, falls back to the Coins icon so the line still
            // shows something. A null result here is stored and retried on the next call.
            GameObject coins = db.GetItemPrefab("Coins");
            return _icon = coins != null ? coins.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
        }

        // ok false: warnings for the player in message, nothing taken
        public delegate bool ApplyFn(Player player, out string message);
    }
}
