/*
 * Mutable record pairing a Trader.TradeItem with source, key, tier and timing figures; Source, Key
 * and SharedName start empty, not null.
 */
namespace WellStocked;

internal sealed class StockItem
{
    public string Source = "";
    public string Key = "";
    public string SharedName = "";
    public Trader.TradeItem Trade;
    public string Category;
    public int Tier;
    public string Prefab;

    public string How;
    public float Daily;
    public float Minutes;
    public float GatherMinutes;
    public bool KeyItem;
    public int PerRestock;
}
