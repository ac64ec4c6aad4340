/*
 * Stock group categories, with Unknow at -1 marking an unclassified group.
 */
namespace JaldeFen.Adoxc
{
    public enum enum_StockGroupType
    {
        TWSE = 0,
        Industry = 1,
        TwStockGroup = 2,
        NonTwGroup = 3,
        Unknow = -1
    }
}
