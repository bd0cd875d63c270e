/*
 * Holds a unit price with the key and trader name it belongs to.
 */
namespace WellStocked;

internal sealed class TraderPrice
{
    public float Unit;
    public string Key;
    public string Trader;
}
