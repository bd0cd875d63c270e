/*
 * Four enumerations, each a fixed set of named choices numbered from zero upward. They carry no
 * behaviour of their own.
 */
namespace WellStocked
{
    internal enum ShopMode
    {
        Buy = 0,
        Sell = 1,
        Orders = 2,
        Services = 3,
    }

    public enum SortOrder
    {
        Name = 0,
        Cheapest = 1,
        Dearest = 2,
    }

    public enum UnlockMode
    {
        HeldOrKnown = 0,
        Bosses = 1,
        Both = 2,
        Off = 3,
    }

    internal enum WayKind
    {
        Craft = 0,
        Smelt = 1,
        Process = 2,
        Cook = 3,
        Ferment = 4,
    }
}
