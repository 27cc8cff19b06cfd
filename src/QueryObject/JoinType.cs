/*
 * Enumerates three join kinds whose member names match SQL join keywords.
 */
namespace Dorm.QueryObject
{
    public enum JoinType
    {
        INNER,
        LEFT,
        RIGHT
    }
}
