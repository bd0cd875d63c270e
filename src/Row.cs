using System;
using UnityEngine;

namespace WellStocked
{
    /// One row in a trader's list: an item or a service, with its price.
    internal sealed class Row
    {
        /// <summary>
        /// Mode tells an item row from a service row; Service is set only for services.
        /// </summary>
        public ShopMode Mode;
        public StockItem Stock;
        public int Percent, DealQuantity;
        public string DealKey;
        public bool Gear, Valuable;
        public int Value, FullPrice;
        public string StockKey, Prefab, DemandKey, OrderKey;
        public float Unit;
        public ItemDrop.ItemData Single; // the piece for sale
        public int Amount;
        public float UnitPay;
        public bool Big;
        /// <summary>
        /// Limit -1 means no limit; Step Market.NoLimit means the count never grows in steps.
        /// </summary>
        public int BigEnds, Limit = -1, Step = Market.NoLimit;
        public Service Service;
    }

}
