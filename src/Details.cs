using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WellStocked
{
  // What the tooltip knows about a traders item: what you would pay, when the order fills, whether a deal runs out, whether you know the item yet, what each piece of it is used for.
  internal static class Details
  {
    // Drops what items are used for, so it is built again when next needed.
    internal static void Forget()
    {
      s_uses = null;
    }

    // What the item is called.
    internal static string Title(Trader.TradeItem t)
    {
      return t != null ? Shop.NameOf(t) : "";
    }

    // Its icon, wherever it lives.
    internal static Sprite Icon(Trader.TradeItem t)
    {
      if (t == null) return null;
      return t.m_prefab != null ? t.m_prefab.m_itemData.GetIcon() : t.m_icon;
    }

    // The explanation put under the name. Whatever the row and the player know right now.
    internal static string Text(Trader.TradeItem t, Trader trader)
    {
      if (t == null) return "";

      StringBuilder sb = new StringBuilder();
      Row row = Shop.RowOf(t);
      Player player = Player.m_localPlayer;

      try
      {
        if (row != null && row.Mode == ShopMode.Services)
        {
          sb.AppendLine(Localize(t.m_tooltip));
          // A null reason means the service is available and no note is added.
          string why             = player != null ? row.Service.Unavailable(player) : null;
          if (why != null) sb.AppendLine().Append(Grey(why)).AppendLine();

          string note            = null;
          // A failing price note falls back to the standard text instead of breaking the tooltip.
          try { note = row.Service.PriceNote?.Invoke(); } catch { }
          sb.AppendLine().Append(Grey(note ?? "Prices go up a little with every boss you defeat."));
          return sb.ToString();
        }

        // Items without a prefab only have their own tooltip; no stock, uses or carried count can
        // be looked up.
        if (t.m_prefab == null)
        {
          sb.Append(Localize(t.m_tooltip));
          return sb.ToString();
        }

        ItemDrop.ItemData.SharedData shared = t.m_prefab.m_itemData.m_shared;
        string prefab                       = t.m_prefab.gameObject.name;
        // Without a row of its own, the first stock entry with the same prefab name supplies the
        // source line.
        StockItem stock                     = (row != null ? row.Stock : null) ?? Stock.Items?.FirstOrDefault(s => s.Prefab == prefab);

        string desc                         = Localize(shared.m_description);
        if (!string.IsNullOrEmpty(desc)) sb.AppendLine(Grey(desc)).AppendLine();

        // A missing row is treated as buying.
        switch (row != null ? row.Mode : ShopMode.Buy)
        {
          case ShopMode.Buy:    BuyLines  (sb, t, row, stock, trader);         break;
          case ShopMode.Sell:   SellLines (sb, t, row, trader);                break;
          case ShopMode.Orders: OrderLines(sb, t, row, trader, player);        break;
        }

        if (stock != null && !string.IsNullOrEmpty(stock.Source)) sb.AppendLine(stock.Source);

        List<string> uses = UsesOf(prefab);
        if (uses.Count > 0)
        {
          sb.Append(Label("Used for"));
          sb.Append(string.Join(", ", uses.Take(6)));
          // At most six uses are named; with 9 uses the rest reads " and 3 more".
          if (uses.Count > 6) sb.Append(" and " + (uses.Count - 6) + " more");
          sb.AppendLine();
        }

        if (player != null)
        {
          int carrying = Shop.Carried(player, prefab);
          sb.AppendLine(Label("You carry") + carrying);
        }
      }
      catch (Exception e)
      {
        // Any failure keeps whatever was built so far, so the tooltip shows partial text instead
        // of nothing.
        WellStockedPlugin.Log.LogDebug("Item details failed: " + e.Message);
      }

      // Trimming removes the blank line each section ends with.
      return sb.ToString().TrimEnd();
    }

    // Buying: the price, when it is a deal, how much is in stock and when a deal runs out.
    private static void BuyLines(StringBuilder sb, Trader.TradeItem t, Row row, StockItem stock, Trader trader)
    {
      // A stack of 0 or less counts as 1, so the unit price never divides by zero; 25 coins for 10
      // shows "2.5 each".
      int per      = Math.Max(1, t.m_stack);
      float each   = (float)t.m_price / per;
      sb.AppendLine(Label("Price") + t.m_price + (per > 1 ? " for " + per + " (" + Each(each) + " each)" : ""));

      if (row != null && row.Percent > 0)
      {
        int left = Shop.Left(row);
        sb.AppendLine(Gold("Today's deal: " + row.Percent + "% off (normally " + row.FullPrice + "). ") +
                      (left > 0 ? left + " left today." : "Sold out today."));
      }
      else if (row != null && row.Limit >= 0)
      {
        int left     = Shop.Left(row);
        int every    = Math.Max(1, WellStockedPlugin.RestockDays.Value);
        sb.AppendLine(Label("In stock") + left + " of " + row.Limit +
                      ", restocks " + Shop.StockBack + (every > 1 ? " (every " + every + " days)" : ""));
      }

      Player player     = Player.m_localPlayer;
      UnlockMode unlock = WellStockedPlugin.Unlock.Value;
      // The peek note only shows on a running deal and only for the default unlock mode or Both.
      if (row != null && row.Percent > 0 && stock != null && player != null && (unlock == UnlockMode.HeldOrKnown || unlock == UnlockMode.Both))
      {
        if (!Shop.Knows(player, stock)) sb.AppendLine(Grey("A peek: you haven't found this yet. After today it's on sale once you have."));
      }

      sb.AppendLine();
    }

    // Selling: what this item would bring right now, and when a good stops being bought.
    private static void SellLines(StringBuilder sb, Trader.TradeItem t, Row row, Trader trader)
    {
      if (row == null) return;

      // A good whose demand has fallen to zero for the amount sold so far is shown as no longer
      // bought instead of with a price; a NoLimit step means demand never runs out.
      if (row.DemandKey != null && row.Step != Market.NoLimit && Market.DemandFactor(Shop.SoldSoFar(row), row.Step) <= 0f)
      {
        sb.AppendLine(Gold(Shop.NoMoreText(trader, Shop.NameOf(t)) + "."));
      }
      else
      {
        sb.AppendLine(Label("Price now") + t.m_price + (row.Amount > 1 ? " for " + row.Amount : ""));
        // The single-unit price only shows when the row sells a bundle and has no separate single
        // row.
        if (row.Single == null && row.Amount > 1) sb.AppendLine(Label("Sell 1") + Shop.OnePrice(row));
      }

      sb.AppendLine();
    }

    // The order: what it wants and pays, how much has been brought, what selling them would pay, what the player carries, and how orders work.
    private static void OrderLines(StringBuilder sb, Trader.TradeItem t, Row row, Trader trader, Player player)
    {
      if (row == null) return;

      string who     = trader != null ? Localize(trader.m_name) : "The trader";
      string item    = Shop.NameOf(t);
      // Big orders count whole days left until BigEnds, never below 1; any other order lasts only
      // today. With BigEnds 12 and day 9 the window reads "in the next 3 days".
      int days       = row.Big ? Math.Max(1, row.BigEnds - Ledger.Day) : 1;
      string window  = days <= 1 ? "today" : "in the next " + days + " days";

      if (row.Big) sb.AppendLine(Gold("A big order") + Grey(" (up " + (days <= 1 ? "until tomorrow" : "for " + days + " more days") + ")"));

      if (Shop.Filled(row))
      {
        sb.AppendLine(Gold("Filled. " + who + (row.Big ? " puts up new big orders " + (days <= 1 ? "tomorrow" : "in " + days + " days") + "." : " has new orders tomorrow.")));
      }
      else
      {
        int brought   = Shop.Brought(row);
        int left      = Market.OrderLeft(row.Amount, brought);

        sb.AppendLine(who + " wants " + row.Amount + " " + item + " " + window + " and pays " + t.m_price + " coins to whoever brings the last of them.");
        if (row.Big && WellStockedPlugin.NotSoldWhileWanted.Value) sb.AppendLine(Grey("No trader sells " + item + " until this order is filled."));
        if (brought > 0) sb.AppendLine(Label("Brought so far") + brought + " of " + row.Amount + ", " + left + " to go");

        // The selling comparison only shows when the reward is higher than what selling the same
        // amount would bring.
        int sellingThem = Market.SellPrice(row.Unit, row.Amount, Shop.SellShare, 1f, 1);
        if (sellingThem > 0 && t.m_price > sellingThem) sb.AppendLine(Grey("Selling them all would pay " + sellingThem + "."));

        int carrying    = player != null ? Shop.Carried(player, row.Prefab) : 0;
        // Carrying at least what is left means the delivery completes the order; this also holds
        // when nothing is left.
        if (carrying >= left) sb.AppendLine(Gold("You carry " + carrying + ": delivering fills the order and the " + t.m_price + " coins are yours."));
        else if (carrying > 0) sb.AppendLine(Grey("You carry " + carrying + ": delivering adds them, " + (left - carrying) + " more fill it."));
        else sb.AppendLine(Grey("You carry none."));
      }

      sb.AppendLine(Grey("Orders are the same for everyone in the world. Anyone can add to an order; the player who brings the last ones gets the whole reward." +
                         (row.Big ? " What's brought is lost if it isn't filled in time." : "")));
      sb.AppendLine();
    }

    // What lists this item as a piece of, from the finished item list.
    private static List<string> UsesOf(string prefab)
    {
      // The cache is rebuilt when the stock version changes, so uses stay in step with the current
      // item list; -1 as the starting version forces a build on first use.
      if (s_uses == null || s_usesVersion != Stock.Version) BuildUses();
      return s_uses.TryGetValue(prefab, out var list) ? list : new List<string>();
    }

    // Once per version: every recipe and every buildable piece, keyed by the item it takes.
    private static void BuildUses()
    {
      s_usesVersion = Stock.Version;

      var uses = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

      void Add(Piece.Requirement[] reqs, string output)
      {
        if (reqs == null || string.IsNullOrEmpty(output)) return;
        foreach (Piece.Requirement r in reqs)
        {
          if (r == null || r.m_resItem == null) continue;
          string key = r.m_resItem.gameObject.name;
          // A set per item means a recipe and a piece with the same localized name count once.
          if (!uses.TryGetValue(key, out var set)) uses[key] = set = new HashSet<string>(StringComparer.Ordinal);
          set.Add(output);
        }
      }

      try
      {
        ObjectDB db = ObjectDB.instance;
        if (db != null)
        {
          foreach (Recipe recipe in db.m_recipes)
          {
            // Only enabled recipes with a result item count; the name is localized here, so a
            // language change shows only after the cache is rebuilt.
            if (recipe != null && recipe.m_enabled && recipe.m_item != null) Add(recipe.m_resources, Localize(recipe.m_item.m_itemData.m_shared.m_name));
          }

          foreach (GameObject obj in db.m_items)
          {
            ItemDrop d = obj != null ? obj.GetComponent<ItemDrop>() : null;
            PieceTable pieces = d?.m_itemData?.m_shared?.m_buildPieces;
            if (pieces == null || pieces.m_pieces == null) continue;

            // Buildable pieces are reached through the tools that list them, so a piece only
            // counts if some item in the database carries its piece table.
            foreach (GameObject child in pieces.m_pieces)
            {
              Piece piece = child != null ? child.GetComponent<Piece>() : null;
              if (piece != null && piece.m_enabled) Add(piece.m_resources, Localize(piece.m_name));
            }
          }
        }
      }
      catch (Exception e)
      {
        WellStockedPlugin.Log.LogDebug("Finding what items are used for failed: " + e.Message);
      }

      // Empty names are dropped and each list is sorted case-insensitively in the current culture,
      // so the six names shown come out in a stable, readable order.
      s_uses = uses.ToDictionary(p => p.Key, p => p.Value.Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(), StringComparer.Ordinal);
    }

    private static Dictionary<string, List<string>> s_uses;
    private static int                              s_usesVersion = -1;

    private static string Localize(string text)
    {
      if (string.IsNullOrEmpty(text)) return "";
      return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // A unit price of ten or more reads as a whole number.
    private static string Each(float each) => each >= 10f ? each.ToString("0") : each.ToString("0.#");

    private static string Label(string text) => "<color=#c9b37e>" + text + ":</color> ";
    private static string Grey(string text)  => "<color=#a8a8a8>" + text + "</color>";
    private static string Gold(string text)  => "<color=#ffcf4a>" + text + "</color>";
  }

  // Lines that go straight to LogOutput.log through the disk listener BepInEx already has, falling back to the source's debug log.
  internal static class FileLog
  {
    private static BepInEx.Logging.ILogListener s_disk;
    private static bool s_looked;

    internal static void Info(BepInEx.Logging.ManualLogSource src, string msg)
    {
      try
      {
        // The listeners are searched only once; if no disk listener was found then, every later
        // line goes to the debug log.
        if (!s_looked)
        {
          s_looked = true;
          foreach (BepInEx.Logging.ILogListener l in BepInEx.Logging.Logger.Listeners)
          {
            if (l is BepInEx.Logging.DiskLogListener) { s_disk = l; break; }
          }
        }
        // Writing through the disk listener itself puts the line in the log file at Info level
        // without it reaching the other listeners.
        if (s_disk != null) { s_disk.LogEvent(src, new BepInEx.Logging.LogEventArgs(msg, BepInEx.Logging.LogLevel.Info, src)); return; }
      }
      catch (Exception) { }

      // Runs when there is no disk listener or writing to it failed.
      try { if (src != null) src.LogDebug(msg); } catch (Exception) { }
    }
  }
}
