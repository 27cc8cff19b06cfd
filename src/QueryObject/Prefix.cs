/*
 * Enumerates four query prefix kinds: Normal, Count, Top and Max.
 */
namespace Dorm.QueryObject
{
    public enum Prefix
    {
        Normal,
        Count,
        Top,
        Max
    }
}
