/*
 * Enumerates four join kinds and six comparison relations for join conditions.
 */
namespace Pritador.Arrow.Algorithms;

public enum JoinType
{
    Inner,
    LeftOuter,
    RightOuter,
    FullOuter
}

public enum JoinRelation
{
    EqualTo,
    NotEqualTo,
    GreaterThan,
    GreaterThanEqualTo,
    LessThan,
    LessThanEqualTo
}
