using System;
using System.Collections.Generic;
using System.Linq;

namespace WellStocked
{
    /// <summary>
    /// Everything that decides what a shop is selling and at what price, and nothing that asks the game about it.
    /// </summary>
    internal static class Market
    {
        internal const int BuyAllMost = 500; // a single Buy All is capped at this many buys, whatever the other limits say
        internal const int DemandSteps = 4; // a line has this many "steps" before the shop stops paying anything for more of it

        /// <summary>"No limit" for a buy count, where which is smaller has to work the way it reads.</summary>
        internal const int NoLimit = int.MaxValue;
        // Our own prefix, so a line can be found in the save file.
        internal const string KeyPrefix = "sylero_ws_";

        /// <summary>FNV-1a, 64 bit. Deterministic across runs and platforms, unlike string.GetHashCode.</summary>
        internal static ulong Hash(string text)
        {
            // FNV-1a 64-bit offset basis; with the prime below, changing either changes every seed
            // and every pick.
            ulong hash = 14695981039346656037UL;
            string value = text ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                hash ^= value[i];
                hash *= 1099511628211UL;
            }
            return hash;
        }

        /// <summary>One world, one day, one trader, one question: the answer never changes while that holds.</summary>
        internal static ulong Seed(long world, int day, string trader, string what)
        {
            // The trader name is lowered so case does not change the seed; the world, day and
            // question are used as given.
            return Hash(world + "|" + day + "|" + (trader ?? "").ToLowerInvariant() + "|" + what);
        }

        /// <summary>A line the shop is running a deal on today.</summary>
        internal struct Deal
        {
            public int Index;    // which line of the pool
            public int Percent;  // off the price
            public int Quantity; // how many
        }

        /// <summary>
        /// Which lines the shop is running a deal on today.
        /// </summary>
        internal static List<Deal> PickDeals(int poolCount, int count, int maxPercent, ulong seed)
        {
            List<Deal> deals = new List<Deal>();
            if (poolCount <= 0 || count <= 0 || maxPercent <= 0) return deals;
            Dice dice = new Dice(seed);
            HashSet<int> taken = new HashSet<int>();
            // Between half the most and the most, in steps of five.
            int most = Math.Max(5, Math.Min(90, maxPercent)), floor = Math.Max(5, most / 2), steps = ((most - floor) / 5) + 1;
            // Tries are capped at 20 per wanted deal, so with repeats fewer deals than asked can
            // come back.
            for (int tried = 0; deals.Count < count && deals.Count < poolCount && tried < count * 20; tried++)
            {
                int index = dice.Below(poolCount);
                if (!taken.Add(index)) continue;
                // Quantity is 1 to 3.
                deals.Add(new Deal { Index = index, Percent = floor + 5 * dice.Below(steps), Quantity = 1 + dice.Below(3) });
            }
            return deals;
        }

        /// <summary>
        /// A price with a deal's percent taken off, never less than one coin.
        /// </summary>
        internal static int DealPrice(int price, int percent)
        {
            // Example: price 7 at 30% off is 4.9, rounded to 5.
            return Math.Max(1, (int)Math.Round(price * (100 - percent) / 100.0));
        }

        /// <summary>
        /// How many of a line a limited shop has - the most its gold can pay for, between 1 and the shop's cap. -1 when stock is not limited.
        /// </summary>
        internal static int StockLimit(int stackPrice, float budget, int mostStacks)
        {
            if (budget <= 0f) return -1;
            // A stack price under one is treated as one, so a free line cannot divide by zero.
            double affordable = Math.Floor(budget / Math.Max(1, stackPrice));
            return (int)Math.Max(1, Math.Min(Math.Max(1, mostStacks), affordable));
        }

        /// <summary>Which period a day is in.</summary>
        internal static int Period(int day, int restockDays)
        {
            return day / Math.Max(1, restockDays);
        }

        /// <summary>
        /// How many of an item fit the minutes the shop is paying for in one go, at this amount of work per item. -1 when time is not limited.
        /// </summary>
        internal static int TimeLimit(float minutesPerUnit, int stack, float budgetMinutes)
        {
            if (budgetMinutes <= 0f || minutesPerUnit <= 0f || float.IsNaN(minutesPerUnit)) return -1;
            // the rounding stops a line costing 100.0000001 minutes from silently losing a stack, and a huge rate cannot overflow
            // on the way to the (huge) answer
            double afford = Math.Floor(budgetMinutes / ((double)minutesPerUnit * Math.Max(1, stack)) + 1e-6);
            // Capped at 100000 and never below one.
            return (int)Math.Max(1, Math.Min(100000, afford));
        }

        /// <summary>The smaller of two limits, where -1 means "no limit" ranks as the largest.</summary>
        internal static int Smaller(int a, int b)
        {
            // Example: Smaller(-1, 3) is 3, and Smaller(-1, -1) stays -1.
            return a < 0 ? b : (b < 0 ? a : Math.Min(a, b));
        }

        /// <summary>
        /// How many of a line a Buy All buys in one click - as many as the shop's limits, the visitor's coins and the visitor's pouch allow. A purchase can
        /// be left with a partial stack, so a pouch that is almost full still takes another one.
        /// </summary>
        internal static int BuyAllCount(int left, int price, int coins, int stack, int maxStack, int emptySlots, int room)
        {
            // A negative left means no limit on the shop's side; zero means nothing is left.
            if (left == 0 || price <= 0 || stack <= 0) return 0;
            int fullStack = Math.Max(1, maxStack); // a stack is never worth more than what one slot can hold, as InventoryGui counts them
            stack = Math.Min(stack, fullStack);
            room = Math.Max(0, room);
            long money = Math.Max(0, coins);
            int count = 0;
            while (count < BuyAllMost && (left < 0 || count < left) && money >= price && (emptySlots > 0 || room >= stack))
            {
                // Each buy tops up room in part-filled slots first; any remainder takes an empty
                // slot and leaves its free space as room.
                int filled = Math.Min(room, stack);
                room -= filled;
                int loose = stack - filled;
                // Example: stack 20, max 50, room 5: 5 go into room, 15 take a new slot, and 35
                // room is left there.
                if (loose > 0) { emptySlots--; room += fullStack - loose; }
                money -= price;
                count++;
            }
            return count;
        }

        /// <summary>How many items one buy of a line puts in the inventory - what the shop's tooltip reports.</summary>
        internal static int Gives(int stack, int maxStack)
        {
            return Math.Max(1, Math.Min(stack, Math.Max(1, maxStack)));
        }

        /// <summary>
        /// What one buy of a line costs - the unit price times what it gives, rounded up, at least one coin. 0 when the unit price is not a price.
        /// </summary>
        internal static int OurPrice(float ourUnit, int stack, int maxStack)
        {
            if (!(ourUnit > 0f) || float.IsInfinity(ourUnit)) return 0;
            // The 0.001 stops a float product like 10.0000004 from rounding up to 11.
            double price = Math.Ceiling((double)ourUnit * Gives(stack, maxStack) - 0.001);
            return (int)Math.Max(1, Math.Min(1000000000.0, price));
        }

        /// <summary>How many days until the shop's next stock - always at least one.</summary>
        internal static int DaysToRestock(int day, int restockDays)
        {
            int days = Math.Max(1, restockDays);
            // Example: day 7 with 5-day refreshes is in period 1, so 10 - 7 = 3 days are left.
            return (Period(Math.Max(0, day), days) + 1) * days - Math.Max(0, day);
        }

        /// <summary>
        /// How many of a weapon or armour a limited shop takes in one visit - what half its gold pays for, never fewer than one and never more
        /// than the cap.
        /// </summary>
        internal static int GearLimit(int price, float budget, int most)
        {
            int cap = Math.Max(1, most);
            if (budget <= 0f) return cap; // gold is not limited
            // Only half the gold is spent on one piece of gear: budget 100 at price 20 gives 2.
            int affordable = (int)Math.Floor(budget / (2.0 * Math.Max(1, price)));
            return Math.Max(1, Math.Min(cap, affordable));
        }

        /// <summary>What the shop pays for these - the sell price times the trade's ratio, condition and quality.</summary>
        internal static int SellPrice(float unitBuy, int amount, float ratio, float condition, int quality)
        {
            if (unitBuy <= 0f || amount <= 0 || ratio <= 0f) return 0;
            // never below half with no durability left, and quality only counts from the second level up
            float durability = 0.5f + 0.5f * Math.Max(0f, Math.Min(1f, condition));
            float upgrades = 1f + 0.5f * Math.Max(0, quality - 1);
            // Example: 10 each, ratio 0.5, 2 items at condition 0 and quality 2: 10*0.5*2*0.5*1.5
            // = 7.5, paid 7.
            return Math.Max(1, (int)Math.Floor(unitBuy * ratio * amount * durability * upgrades));
        }

        /// <summary>What one item is paid - the sell price times the trade's ratio, condition and quality.</summary>
        internal static float SellUnit(float unitBuy, float ratio, float condition, int quality)
        {
            if (unitBuy <= 0f || ratio <= 0f) return 0f;
            float durability = 0.5f + 0.5f * Math.Max(0f, Math.Min(1f, condition));
            float upgrades = 1f + 0.5f * Math.Max(0, quality - 1);
            return unitBuy * ratio * durability * upgrades;
        }

        /// <summary>
        /// How many of a line the shop pays the full price for today - one step of it. Measured in what the line is worth, so a pebble and an
        /// ore are charged the same amount of demand; NoLimit when there is no demand or no pay.
        /// </summary>
        internal static int DemandStep(float unitPay, float demand)
        {
            if (demand <= 0f || unitPay <= 0f) return NoLimit;
            // Capped at a fifth of int.MaxValue so step times DemandSteps in DemandLeft cannot
            // overflow.
            return (int)Math.Max(1, Math.Min(int.MaxValue / 5, Math.Floor(demand / unitPay + 0.0001)));
        }

        /// <summary>What part of the price a bought-now-and-again line pays - the full price for the first step, then halved and halved again until nothing.</summary>
        internal static float DemandFactor(int sold, int step)
        {
            if (step == NoLimit) return 1f;
            int halvings = Math.Max(0, sold) / Math.Max(1, step);
            // Example: step 10: sold 0-9 pays 1, 10-19 pays 0.5, 20-29 0.25, 30-39 0.125, and 40
            // on pays 0.
            return halvings < DemandSteps ? 1f / (1 << halvings) : 0f;
        }

        /// <summary>How many more of a line the shop will pay anything for today.</summary>
        internal static int DemandLeft(int sold, int step)
        {
            return step == NoLimit ? NoLimit : Math.Max(0, step * DemandSteps - Math.Max(0, sold));
        }

        /// <summary>How many more of a line are still paid the SAME rate - the rest of the current step, since the rate falls when it ends. NoLimit when never.</summary>
        internal static int DemandLeftInStep(int sold, int step)
        {
            if (step == NoLimit) return NoLimit;
            // past the last step it pays nothing at all, so nothing is left in it
            if (DemandFactor(sold, step) <= 0f) return 0;
            // Example: step 10, sold 13: 7 more are paid at half price.
            return step - Math.Max(0, sold) % Math.Max(1, step);
        }

        /// <summary>
        /// What a batch of one line pays, and how much of the batch is actually taken: a step ends where the pay does, so one that crosses steps
        /// is paid part by part, and past the last step a batch is not taken at all.
        /// </summary>
        internal static int DemandPay(float unitPay, int count, int sold, int step, out int taken)
        {
            taken = 0;
            if (unitPay <= 0f || count <= 0) return 0;
            double total = 0;
            for (int i = 0; i < count; i++)
            {
                float factor = DemandFactor(sold + i, step);
                // Stops at the first item that pays nothing, so taken can be less than count.
                if (factor <= 0f) break;
                total += (double)unitPay * factor;
                taken++;
            }
            return taken <= 0 ? 0 : Math.Max(1, (int)Math.Floor(total + 0.01));
        }

        /// <summary>What a share of the price is in words.</summary>
        internal static string ShareWords(float f)
        {
            if (f >= 0.99f) return "full price";
            if (f >= 0.49f) return "half price";
            if (f >= 0.24f) return "a quarter of the price";
            return f > 0f ? "an eighth of the price" : "nothing";
        }

        /// <summary>How many of an item an order asks for - the dearer the item, the fewer.</summary>
        internal static int OrderAmount(float unitBuy, int maxStack)
        {
            // Example: an item worth 16 asks for 200 / 8 = 25, then capped by twice its stack, at
            // most 40.
            double amount = 200.0 / Math.Pow(Math.Max(0.5, unitBuy), 0.75);
            // Items that do not stack are capped at 3.
            int cap = Math.Max(2, Math.Min(40, maxStack > 1 ? maxStack * 2 : 3));
            return (int)Math.Max(2, Math.Min(cap, Math.Round(amount)));
        }

        /// <summary>How many of an item an order will wait for - the size an order is picked at, scaled to the shop's production rate.</summary>
        internal static int OrderAmountFor(float unitBuy, int maxStack, float daily)
        {
            int amount = OrderAmount(unitBuy, maxStack);
            // With a production rate the order asks at most half a day's output; a negative rate
            // caps it at 10.
            if (daily > 0f) amount = Math.Min(amount, Math.Max(1, (int)Math.Round(daily * 0.5)));
            else if (daily < 0f) amount = Math.Min(amount, 10);
            return Math.Max(1, amount);
        }

        /// <summary>
        /// How many of an item a shop's big order asks for - its order's amount times the factor, and where the shop produces the item, at most
        /// about three-quarters of its output over the days given.
        /// </summary>
        internal static int BigAmount(int orderAmount, float size, float daily, int days)
        {
            int amount = (int)Math.Round(Math.Max(1, orderAmount) * Math.Max(1f, size));
            if (daily > 0f) amount = Math.Min(amount, (int)Math.Round(daily * Math.Max(1, days) * 0.75));
            // Always at least one more than the plain order, even when production would cap it
            // lower.
            return Math.Max(Math.Max(1, orderAmount) + 1, amount);
        }

        /// <summary>The start of the period a day is in - what ties every shop's big order to one period rather than to each shop's own day.</summary>
        internal static int BigStart(int day, int days)
        {
            return Period(Math.Max(0, day), Math.Max(1, days)) * Math.Max(1, days);
        }

        /// <summary>How many more days a shop's big order runs - at least one, through to the next refresh.</summary>
        internal static int BigDaysLeft(int day, int days)
        {
            return DaysToRestock(day, days);
        }

        /// <summary>What is left of an order after what has already been brought in.</summary>
        internal static int OrderLeft(int amount, int brought)
        {
            return Math.Max(0, amount - Math.Max(0, brought));
        }

        /// <summary>How much of what you are carrying goes on an order - it takes only what it still wants.</summary>
        internal static int OrderTake(int amount, int brought, int carried)
        {
            return Math.Max(0, Math.Min(Math.Max(0, carried), OrderLeft(amount, brought)));
        }

        /// <summary>What the shop pays for an order - the items' price times the order's rate, at least one coin.</summary>
        internal static int OrderReward(float unitBuy, int amount, float pay)
        {
            return Math.Max(1, (int)Math.Round(unitBuy * amount * Math.Max(0f, pay)));
        }

        /// <summary>
        /// Pick which items the shop's next orders are for - the same choice for the same seed, and never two orders for one item.
        /// </summary>
        internal static List<int> PickOrders(int poolCount, int count, ulong seed)
        {
            List<int> picked = new List<int>();
            if (poolCount <= 0 || count <= 0) return picked;
            Dice dice = new Dice(seed);
            HashSet<int> seen = new HashSet<int>();
            for (int tried = 0; picked.Count < count && picked.Count < poolCount && tried < count * 20; tried++)
            {
                int index = dice.Below(poolCount);
                // A repeated index uses up a try, so fewer than count may be picked, as in
                // PickDeals.
                if (seen.Add(index)) picked.Add(index);
            }
            return picked;
        }

        /// <summary>
        /// The new time left after a blessing adds one turn to what is already running - never past the turns it may stack to.
        /// </summary>
        internal static float BlessingTime(float left, float seconds, int turns)
        {
            // Example: 30 s turns stacking to 3, with 80 s left: min(110, 90) = 90.
            return Math.Min(Math.Max(0f, left) + Math.Max(0f, seconds), Math.Max(0f, seconds) * Math.Max(1, turns));
        }

        /// <summary>What a service costs - 50% more for each boss down in the world, times the multiplier.</summary>
        internal static int ServicePrice(int basePrice, int bossesDown, float multiplier)
        {
            // Example: base 100 with 2 bosses at multiplier 1 costs 200; the multiplier never goes
            // below 0.05.
            return Math.Max(1, (int)Math.Round(basePrice * (1f + 0.5f * Math.Max(0, bossesDown)) * Math.Max(0.05f, multiplier)));
        }

        /// <summary>
        /// What a coin flip costs - the base price grown once for each boss, rounded to fives from a hundred coins and to tens from a thousand.
        /// </summary>
        internal static int FortunePrice(int basePrice, int bossIndex, float growth, float multiplier)
        {
            double raw = Math.Max(1, basePrice) * Math.Pow(Math.Max(1f, growth), Math.Max(0, bossIndex)) * Math.Max(0.05f, multiplier);
            if (raw < 100.0) return Math.Max(1, (int)Math.Round(raw));
            if (raw < 1000.0) return (int)(Math.Round(raw / 5.0) * 5.0);
            // Capped at about half of int.MaxValue so a large growth cannot overflow the cast.
            return (int)Math.Min(1073741823.0, Math.Round(raw / 10.0) * 10.0);
        }

        /// <summary>
        /// Lowered and with spaces turned to underscores, so a key has no spaces for ParseKey to
        /// cut at.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").ToLowerInvariant().Replace(' ', '_'); }

        /// <summary>Where a line's number of buys is kept this period.</summary>
        internal static string StockKey(int period, string trader, string prefab)
        {
            // The single letter after the prefix is the kind ParseKey and Stale read; a new key
            // kind has to be added to both.
            return KeyPrefix + "s" + period + "_" + Clean(trader) + "_" + Clean(prefab);
        }

        /// <summary>Where a shop's deal is kept for the day.</summary>
        internal static string DealKey(int day, string trader, string prefab)
        {
            return KeyPrefix + "d" + day + "_" + Clean(trader) + "_" + Clean(prefab);
        }

        internal static string OrderKey(int day, string trader, string prefab)
        {
            return KeyPrefix + "o" + day + "_" + Clean(trader) + "_" + Clean(prefab);
        }

        internal static string BigKey(int start, string trader, string prefab)
        {
            return KeyPrefix + "g" + start + "_" + Clean(trader) + "_" + Clean(prefab);
        }

        /// <summary>Where what a shop has bought of a line is kept for the day.</summary>
        internal static string SoldKey(int day, string trader, string prefab)
        {
            return KeyPrefix + "b" + day + "_" + Clean(trader) + "_" + Clean(prefab);
        }

        /// <summary>A share kept under what a deal can leave of a line, and never below one percent.</summary>
        internal static float SafeShare(float share, int maxDealPercent)
        {
            float cap = (100 - Math.Max(0, Math.Min(90, maxDealPercent))) / 100f; // what a deal can leave of a line
            // Kept to 95% of what the largest deal leaves, so a share stays below a fully
            // discounted price.
            return Math.Max(0.01f, Math.Min(share, cap * 0.95f));
        }

        /// <summary>Which kind of entry a key is and in which period or day it was made, pulled back out of one - "s97_haldor_ladle".</summary>
        internal static bool ParseKey(string key, out char kind, out int when)
        {
            kind = ' '; when = 0;
            if (string.IsNullOrEmpty(key)) return false;
            string value = key.ToLowerInvariant();
            // A key can be followed by a space and more text; ParseKey reads only what comes
            // before it.
            int space = value.IndexOf(' '); // anything after a space is not part of the key
            if (space >= 0) value = value.Substring(0, space);
            if (!value.StartsWith(KeyPrefix, StringComparison.Ordinal) || value.Length < KeyPrefix.Length + 2) return false;
            kind = value[KeyPrefix.Length];
            if (kind != 's' && kind != 'd' && kind != 'o' && kind != 'b' && kind != 'g') return false;
            int start = KeyPrefix.Length + 1, cut = value.IndexOf('_', start);
            if (cut <= start) return false;
            // The number has to end at the first underscore after the kind letter:
            // "s97_haldor_ladle" gives 's' and 97.
            return int.TryParse(value.Substring(start, cut - start), out when);
        }

        /// <summary>Whether an entry is old enough that the shop has moved past it.</summary>
        internal static bool Stale(char kind, int when, int day, int period, int bigDays = 1)
        {
            // Stock keys hold a period, not a day, so they are kept one period longer than the
            // current one.
            if (kind == 's') return when < period - 1; // two periods - the current one and the one still being read out
            // Example: bigDays 3 started on day 10 is dropped from day 15 onward.
            if (kind == 'g') return when + Math.Max(1, bigDays) < day - 1; // a big order runs for its days, and this is the day after
            return when < day - 1;                     // the day a deal or an order was taken, and the day after to still read it out
        }

        /// <summary>Does an item match what is typed - every word has to appear somewhere in its name, in any order.</summary>
        internal static bool Matches(string name, string search)
        {
            if (string.IsNullOrEmpty(search)) return true;
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string want in search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (name.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        /// <summary>
        /// A small random source that gives the same answers in every game and on every machine. xorshift times an odd constant, warmed up
        /// once because the first outputs of plain xorshift are poorly mixed.
        /// </summary>
        internal sealed class Dice
        {
            private ulong _state;

            public Dice(ulong seed)
            {
                // A zero state would stay zero for ever with xorshift, so a fixed nonzero constant
                // replaces it.
                _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;
                Next();
            }

            public ulong Next()
            {
                _state ^= _state >> 12;
                _state ^= _state << 25;
                _state ^= _state >> 27;
                return _state * 2685821657736338717UL;
            }

            /// <summary>A value from 0 up to, but not including, max. A max of one or less is always 0.</summary>
            public int Below(int max)
            {
                // The modulo has a slight bias toward small values; picks depend on it, so
                // changing it changes every world's deals and orders.
                return max <= 1 ? 0 : (int)(Next() % (ulong)max);
            }
        }
    }
}
