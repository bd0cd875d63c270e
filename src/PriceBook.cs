/*
 * Builds a price list for every item a recipe set touches. Compute first gives each item an unlock
 * tier from the tier tables, then keeps sweeping recipes and first uses until no tier moves. It
 * then prices raw items, caps smelting ores against cheaper ones, and fills in made items from
 * their cheapest recipe. Findings are collected as text notes on the book. The static helpers hold
 * the price formulas, and Round and StackFor turn a unit price into a shop price and a stack size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WellStocked
{
    /// Turning recipes into prices.
    ///
    /// Raws get their unlock tier from the shop tables, the biomes, the
    /// gathering times or the bosses; anything a recipe makes takes the
    /// highest tier among its inputs, because you can't unlock an item until
    /// you've unlocked what it's made of. Inputs with no other source are
    /// guessed from what they are first used with.
    ///
    /// Raws are priced from their gathering time, the shop table, or their tier;
    /// boss drops are priced at the time cap. An ore is capped at the price of a
    /// cheaper raw that smelts into the same thing. Made items take the cheapest
    /// way to make them, with the configured markup for its kind. Ways that lean
    /// on guessed inputs are only used where nothing else makes the item, and
    /// the cheaper ones that were skipped are noted.
    internal sealed class PriceBook
    {
        /// <summary>
        /// item → unlock tier; each write here also sets TierSource, so a tiered item always has a
        /// source.
        /// </summary>
        public readonly Dictionary<string, int> Tier = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// item → unit price before rounding; raws are filled first, then made items.
        /// </summary>
        public readonly Dictionary<string, float> Price = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// item → where its tier came from: "table", "biome", "time", "boss", "made", "use" or
        /// "trader"; "use" marks a guessed origin.
        /// </summary>
        public readonly Dictionary<string, string> TierSource = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Items that are priced as gathered or bought rather than from a recipe; once here, an
        /// item is never priced from a recipe.
        /// </summary>
        public readonly HashSet<string> Raw = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Made item → the recipe its price was taken from, which is the cheapest one allowed.
        /// </summary>
        public readonly Dictionary<string, Way> Made = new Dictionary<string, Way>(StringComparer.Ordinal);
        /// <summary>
        /// Only holds rarities above 1, the ones that actually raised a price.
        /// </summary>
        public readonly Dictionary<string, float> Rarity = new Dictionary<string, float>(StringComparer.Ordinal);
        /// item → the kind multiplier applied to its raw price.
        public readonly Dictionary<string, float> Kind = new Dictionary<string, float>(StringComparer.Ordinal);
        /// item → its gathering time, when that is known.
        public readonly Dictionary<string, GatherTimes.Time> Timed = new Dictionary<string, GatherTimes.Time>(StringComparer.Ordinal);
        /// <summary>
        /// Text findings, grouped in a fixed order: skipped guessed recipes, smelt caps, hand-set
        /// times, boss caps, changed tiers.
        /// </summary>
        public readonly List<string> Notes = new List<string>();

        /// <summary>
        /// Order matters: tier tables, then recipe tiers, then raw prices, then smelt caps, then
        /// recipe prices, since each step reads the one before. The optional maps may be null,
        /// which skips their step.
        /// </summary>
        public static PriceBook Compute(IDictionary<string, int> tableTiers, IDictionary<string, float> tablePrices,
            IDictionary<string, int> biomeTiers, IList<Way> ways, PriceSettings s,
            IDictionary<string, float> rarity = null, IDictionary<string, float> kind = null,
            IDictionary<string, GatherTimes.Time> times = null, IDictionary<string, int> bossTiers = null)
        {
            var book = new PriceBook();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // Items that some recipe with inputs produces; biome and boss tiers never claim these
            // as raws.
            foreach (var w in ways) if (w.Inputs.Count > 0) taken.Add(w.Output);
            var used = new HashSet<string>(StringComparer.Ordinal);
            // Every item some recipe consumes, used only to decide whether a boss-cap note is
            // worth writing.
            foreach (var w in ways) foreach (var i in w.Inputs) used.Add(i.Key);
            var originOnly = new List<string>();
            var capped = new List<string>();
            var hand = new List<string>();
            var saleCap = new List<string>();
            var retimed = new List<string>();

            // Tiers below 1 count as unknown throughout, so table entries of 0 are ignored.
            foreach (var e in tableTiers) if (e.Value >= 1) { book.Tier[e.Key] = e.Value; book.TierSource[e.Key] = "table"; book.Raw.Add(e.Key); }
            var priced = new HashSet<string>(StringComparer.Ordinal);
            if (tablePrices != null) foreach (var e in tablePrices)
            {
                // A table-priced item becomes raw even when it has no tier; it gets tier 1 from
                // "trader" later if nothing else gives one.
                if (e.Value > 0f) { priced.Add(e.Key); book.Raw.Add(e.Key); }
            }
            // Biome tiers fill gaps only; a table tier wins, and recipe outputs are left to the
            // recipe sweep.
            foreach (var e in biomeTiers)
                if (e.Value >= 1 && !book.Tier.ContainsKey(e.Key) && !taken.Contains(e.Key))
                { book.Tier[e.Key] = e.Value; book.TierSource[e.Key] = "biome"; book.Raw.Add(e.Key); }
            if (times != null) foreach (var e in times)
            {
                var t = e.Value;
                if (t.Tier < 1) continue;
                // A recipe output is timed only if another table already made it raw.
                if (taken.Contains(e.Key) && !book.Raw.Contains(e.Key)) continue;
                // A gathering time overrides any earlier tier, and the change is noted.
                if (book.Tier.TryGetValue(e.Key, out var prev) && prev != t.Tier)
                    retimed.Add(e.Key + ": unlock tier " + prev + " (" + book.TierSource[e.Key] + ") -> " + t.Tier + " (gathering table: " + t.How + ")");
                book.Tier[e.Key] = t.Tier; book.TierSource[e.Key] = "time"; book.Raw.Add(e.Key);
            }
            if (bossTiers != null) foreach (var e in bossTiers)
                if (e.Value >= 1 && !book.Tier.ContainsKey(e.Key) && !taken.Contains(e.Key))
                { book.Tier[e.Key] = e.Value; book.TierSource[e.Key] = "boss"; book.Raw.Add(e.Key); }

            // At most 12 sweeps, each settling recipe tiers and then guessing tiers for items used
            // but still unplaced.
            for (int sweep = 0; sweep < 12; sweep++)
            {
                bool changed = false;
                // unlock cleaning: a recipe's output needs the highest-tier input.
                // Cleaned only until nothing moves.
                for (int pass = 0; pass < 40; pass++)
                {
                    bool any = false;
                    foreach (var w in ways)
                    {
                        if (w.Inputs.Count == 0) continue;
                        // Table-priced raws may still take a recipe tier; other raws keep the tier
                        // their tables gave.
                        if (book.Raw.Contains(w.Output) && !priced.Contains(w.Output)) continue;
                        // Only untiered outputs or ones already set by this sweep may change.
                        if (book.TierSource.TryGetValue(w.Output, out var source) && source != "made") continue;
                        int need = 0; bool known = true;
                        foreach (var i in w.Inputs)
                        {
                            if (!book.Tier.TryGetValue(i.Key, out var t)) { known = false; break; }
                            need = Math.Max(need, t);
                        }
                        // A recipe with any untiered input is left for a later pass, after guesses
                        // fill that input in.
                        if (!known || need < 1) continue;
                        // Across several recipes the output keeps the lowest need. Example: one
                        // recipe needs inputs at tiers 2 and 4, another at 3 and 3; the output
                        // ends at tier 3.
                        if (!book.Tier.TryGetValue(w.Output, out var cur) || need < cur)
                        {
                            book.Tier[w.Output] = need; book.TierSource[w.Output] = "made";
                            any = true;
                        }
                    }
                    // Stops once a whole pass changes nothing; passes are capped at 40.
                    if (!any) break;
                    changed = true;
                }

                // what an item is first used with decides its tier: a source by
                // hand goes beside what it actually feeds.
                bool biomeBefore = false;
                // This later biome pass does not check taken, so a recipe output still untiered
                // here can become a biome raw.
                foreach (var e in biomeTiers)
                    if (e.Value >= 1 && !book.Tier.ContainsKey(e.Key)) { book.Tier[e.Key] = e.Value; book.TierSource[e.Key] = "biome"; book.Raw.Add(e.Key); biomeBefore = true; }
                // Guessing from use waits for a sweep in which no biome tier was added.
                if (!biomeBefore)
                {
                    var pending = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var w in ways)
                    {
                        int feed = 0;
                        // A recipe's feed tier is the highest tier among its known inputs.
                        foreach (var i in w.Inputs) if (book.Tier.TryGetValue(i.Key, out var it)) feed = Math.Max(feed, it);
                        // A raw output that did not get its tier from a recipe also lifts the feed
                        // tier, so a source goes beside what it yields.
                        if (book.Tier.TryGetValue(w.Output, out var outputTier) && book.TierSource[w.Output] != "made") feed = Math.Max(feed, outputTier);
                        if (feed < 1) continue;
                        // Each unplaced, non-made input takes the lowest feed among the recipes
                        // that use it. Example: used beside a tier-2 input in one recipe and a
                        // tier-3 input in another, it gets tier 2.
                        foreach (var i in w.Inputs)
                            if (!book.Tier.ContainsKey(i.Key) && !taken.Contains(i.Key))
                                if (!pending.TryGetValue(i.Key, out var best) || feed < best) pending[i.Key] = feed;
                    }
                    // Guesses are applied after all recipes are read, so one guess never feeds
                    // another within the same sweep.
                    foreach (var e in pending)
                    {
                        book.Tier[e.Key] = e.Value; book.TierSource[e.Key] = "use"; book.Raw.Add(e.Key);
                        changed = true;
                    }
                    // Ends the sweeps once neither recipe tiers nor guesses moved.
                    if (!changed) break;
                }
            }

            // Bought items no table or recipe placed default to tier 1.
            foreach (var i in priced)
                if (!book.Tier.ContainsKey(i)) { book.Tier[i] = 1; book.TierSource[i] = "trader"; }

            // prices: gathering times first, then table values; other raws get
            // a tier price; recipe items are filled in below.
            foreach (var i in book.Raw)
            {
                // A gathering time beats a table price for the same item.
                if (times != null && times.TryGetValue(i, out var time) && time.Tier >= 1)
                {
                    book.Price[i] = TimePrice(time, s);
                    book.Timed[i] = time;
                    // Only times whose description ends in one of these two markers are noted; the
                    // note keeps the text after the last '·'.
                    if (time.How != null && (time.How.EndsWith("set by hand", StringComparison.Ordinal) || time.How.EndsWith("re-simulated", StringComparison.Ordinal)))
                        hand.Add(i + ": gathering time " + time.How.Substring(time.How.LastIndexOf('·') + 1).Trim() + ", " + N(time.Minutes) + " min = " + N(book.Price[i]));
                    continue;
                }
                if (tablePrices != null && tablePrices.TryGetValue(i, out var p) && p > 0f) { book.Price[i] = p; continue; }
                // A raw with neither time, price nor tier stays unpriced, so recipes using it are
                // skipped by WayPrice.
                if (!book.Tier.ContainsKey(i)) continue;
                if (book.TierSource[i] == "boss")
                {
                    // Boss drops cost what a gather at the full time cap would cost at their tier.
                    book.Price[i] = CapPrice(book.Tier[i], s);
                    if (used.Contains(i))
                        saleCap.Add(i + ": boss drop, tier " + book.Tier[i] + " (the biome its boss's defeat opens), priced at the "
                            + N(Math.Max(1f, s.TimeCap)) + "-minute cap = " + N(book.Price[i]) + " instead of a guess from what it's used with");
                    continue;
                }
                float r = 1f;
                // Rarity is floored at 1 so it can only raise a price; a kind factor is used only
                // when positive.
                if (rarity != null && rarity.TryGetValue(i, out var rare)) r = Math.Max(1f, rare);
                if (r > 1f) book.Rarity[i] = r;
                float kindFactor = 1f;
                if (kind != null && kind.TryGetValue(i, out var factor) && factor > 0f) kindFactor = factor;
                if (kindFactor != 1f) book.Kind[i] = kindFactor;
                // Example: a tier-2 raw with BaseRaw 2, Growth 1.5, rarity 2 and kind 0.5 costs 2
                // × 1.5 × 2 × 0.5 = 3.
                book.Price[i] = RawPrice(book.Tier[i], s) * r * kindFactor;
            }

            // a raw that smelts into the same thing as a cheaper raw is capped
            // at that raw's price, measured per output of the smelt.
            var uncapped = new Dictionary<string, float>(book.Price, StringComparer.Ordinal);
            foreach (var w in ways)
            {
                // Only the first input of each smelt is compared.
                if (w.Kind != WayKind.Smelt || w.Inputs.Count == 0) continue;
                var a = w.Inputs[0];
                // Table-priced raws keep their table price.
                if (!book.Raw.Contains(a.Key) || priced.Contains(a.Key) || !book.Price.ContainsKey(a.Key)) continue;
                foreach (var other in ways)
                {
                    if (ReferenceEquals(other, w) || other.Kind != WayKind.Smelt || other.Output != w.Output || other.Inputs.Count == 0) continue;
                    var b = other.Inputs[0];
                    // A raw whose origin was guessed is never used as the cheaper reference.
                    if (b.Key == a.Key || !book.Raw.Contains(b.Key) || Guessed(book, priced, b.Key) || !uncapped.TryGetValue(b.Key, out var otherPrice)) continue;
                    // the other raw's cost per output, spread over what this
                    // smelt asks for per output
                    float alt = otherPrice * b.Value / other.OutputAmount * w.OutputAmount / a.Value;
                    float cur = book.Price[a.Key];
                    if (alt >= cur - 0.001f) continue;
                    book.Price[a.Key] = alt;
                    capped.Add(a.Key + ": capped " + N(cur) + " -> " + N(alt) + ", the price of " + b.Key + " (both smelt into " + w.Output + ")");
                    // The cap is appended to the time description once; later caps change only the
                    // price.
                    if (book.Timed.TryGetValue(a.Key, out var tm) && tm.How != null && tm.How.IndexOf(" · capped", StringComparison.Ordinal) < 0)
                        book.Timed[a.Key] = new GatherTimes.Time(tm.Tier, tm.Minutes, tm.How + " · capped at the price of " + b.Key + ", which smelts into " + w.Output + " too");
                }
            }

            // Outputs that got a price in phase 0 without guessed inputs; phase 1 leaves them
            // alone.
            var trusting = new HashSet<string>(StringComparer.Ordinal);
            for (int phase = 0; phase < 2; phase++)
            {
                // Repeated passes let prices flow up through chains of recipes; each pass keeps
                // any strictly cheaper recipe, up to 60 passes.
                for (int pass = 0; pass < 60; pass++)
                {
                    bool any = false;
                    foreach (var w in ways)
                    {
                        if (w.Inputs.Count == 0 || book.Raw.Contains(w.Output)) continue;
                        // Phase 0 skips recipes with guessed inputs; phase 1 allows them, but only
                        // for outputs phase 0 could not price.
                        if (phase == 0 ? HasGuess(book, priced, w) : trusting.Contains(w.Output)) continue;
                        float price = WayPrice(book, w, s);
                        // A negative price means some input has no price yet; a later pass may
                        // supply it.
                        if (price < 0f) continue;
                        if (!book.Price.TryGetValue(w.Output, out var cur) || price < cur - 0.001f)
                        {
                            book.Price[w.Output] = price;
                            book.Made[w.Output] = w;
                            any = true;
                        }
                    }
                    if (!any) break;
                }
                // Phase 1 ends here, so the report below runs only once, with phase 0 prices.
                if (phase > 0) break;
                trusting.UnionWith(book.Made.Keys);
                var reported = new HashSet<string>(StringComparer.Ordinal);
                foreach (var w in ways)
                {
                    // Each output gets at most one note, for the first cheaper guessed recipe
                    // found.
                    if (w.Inputs.Count == 0 || !trusting.Contains(w.Output) || reported.Contains(w.Output)) continue;
                    if (!HasGuess(book, priced, w)) continue;
                    float price = WayPrice(book, w, s);
                    if (price < 0f) continue;
                    // Only guessed recipes that would have undercut the chosen one are reported.
                    if (price >= book.Price[w.Output] - 0.001f) continue;
                    reported.Add(w.Output);
                    string guessIn = string.Join(", ", w.Inputs.Where(i => Guessed(book, priced, i.Key)).Select(i => i.Key).ToArray());
                    originOnly.Add(w.Output + ": skipped " + Describe(w) + " = " + N(price) + " (" + guessIn + ": origin only guessed); " + Describe(book.Made[w.Output]) + " = " + N(book.Price[w.Output]));
                }
            }

            book.Notes.AddRange(originOnly);
            book.Notes.AddRange(capped);
            book.Notes.AddRange(hand);
            book.Notes.AddRange(saleCap);
            book.Notes.AddRange(retimed);
            return book;
        }

        private static bool Guessed(PriceBook book, HashSet<string> priced, string item)
            => book.TierSource.TryGetValue(item, out var s) && s == "use" && !priced.Contains(item);
        private static bool HasGuess(PriceBook book, HashSet<string> priced, Way w)
        { foreach (var i in w.Inputs) if (Guessed(book, priced, i.Key)) return true; return false; }

        /// <summary>
        /// Sums input cost and spreads it over the output count before the markup. Example: 2 at 3
        /// plus 1 at 10 is 16; making 2 with a 1.5 markup gives 12.
        /// </summary>
        private static float WayPrice(PriceBook book, Way w, PriceSettings s)
        {
            float cost = 0f;
            foreach (var i in w.Inputs)
            {
                if (!book.Price.TryGetValue(i.Key, out var p)) return -1f;
                cost += p * i.Value;
            }
            return cost / w.OutputAmount * Markup(w.Kind, s);
        }

        /// <summary>
        /// Example: "craft 2 Wood + 1 Iron makes 2"; a count of one is left out.
        /// </summary>
        internal static string Describe(Way w) =>
            w.Kind.ToString().ToLowerInvariant() + " " + string.Join(" + ", w.Inputs.Select(i => i.Value + " " + i.Key).ToArray()) + (w.OutputAmount > 1 ? " makes " + w.OutputAmount : "");

        /// <summary>
        /// Prices under 10 show up to two decimals, others one: 2.666 → "2.67", 12.34 → "12.3".
        /// </summary>
        internal static string N(float v) => v.ToString(Math.Abs(v) < 10f ? "0.##" : "0.#", CultureInfo.InvariantCulture);

        /// what an item is worth when gathering it takes this long: its tier's
        /// raw price, times a base plus one step for every TimeUnit minutes, up to the cap.
        public static float TimePrice(GatherTimes.Time time, PriceSettings s)
        {
            // Minutes are clamped to 0 through the cap, with the cap at least 1; TimeUnit is
            // floored at 0.1 to avoid dividing by zero. Example: tier price 4.5, base 1, unit 5,
            // 10 minutes → 4.5 × 3 = 13.5.
            float minutes = Math.Max(0f, Math.Min(time.Minutes, Math.Max(1f, s.TimeCap)));
            return RawPrice(time.Tier, s) * (Math.Max(0f, s.TimeBase) + minutes / Math.Max(0.1f, s.TimeUnit));
        }

        /// <summary>
        /// Tier 1 costs BaseRaw, and each tier above multiplies by Growth, which is floored at 1.
        /// Example: BaseRaw 2, Growth 1.5, tier 3 → 4.5.
        /// </summary>
        public static float RawPrice(int tier, PriceSettings s) =>
            s.BaseRaw * (float)Math.Pow(Math.Max(1f, s.Growth), Math.Max(0, tier - 1));

        /// <summary>
        /// Equals TimePrice with the minutes at the full cap.
        /// </summary>
        public static float CapPrice(int tier, PriceSettings s) =>
            RawPrice(tier, s) * (Math.Max(0f, s.TimeBase) + Math.Max(1f, s.TimeCap) / Math.Max(0.1f, s.TimeUnit));

        private static float Markup(WayKind kind, PriceSettings s)
        {
            switch (kind)
            {
                case WayKind.Smelt: return s.SmeltMarkup;
                case WayKind.Process: return s.ProcessMarkup;
                case WayKind.Cook: return s.CookMarkup;
                case WayKind.Ferment: return s.FermentMarkup;
                // Any kind not listed, crafting included, uses the craft markup.
                default: return s.CraftMarkup;
            }
        }

        /// <summary>
        /// Coarser steps for dearer items: at most 1 gives 1, then the nearest whole number below
        /// 100, nearest 5 below 1000, nearest 10 above. Math.Round rounds halves to even, so 102.5
        /// → 20.5 steps → 100.
        /// </summary>
        public static int Round(float price)
        {
            if (price <= 1f) return 1;
            if (price < 100f) return (int)Math.Round(price);
            if (price < 1000f) return (int)(Math.Round(price / 5f) * 5);
            return (int)(Math.Round(price / 10f) * 10);
        }

        public static int StackFor(float unitPrice, int maxStack)
        {
            // Dearer items come in smaller stacks: 100 or more → 1, 25 → 5, 5 → 10, else 20; the
            // result is kept between 1 and maxStack.
            int stack = unitPrice >= 100f ? 1 : unitPrice >= 25f ? 5 : unitPrice >= 5f ? 10 : 20;
            return Math.Max(1, Math.Min(stack, Math.Max(1, maxStack)));
        }
    }
}
