/*
 * Names the comparison kinds that Update.Filter stores as each FilterExpression's Comparison.
 */
namespace Dorm.QueryObject
{
    public enum FilterOptions
    {
        Equals,
        NotEquals,
        StartsWith,
        EndsWith,
        Contains,
        IsNull,
        IsNotNull,
        GreatherThan,
        GreatherThanOrEqual,
        LessThan,
        LessThanOrEqual,
        In,
        NotIn
    }
}
