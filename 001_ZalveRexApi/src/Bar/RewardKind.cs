/*
 * Declares two reward kinds, Visits and Spent, with fixed explicit values.
 */
namespace ZalveRex.Api.Bar;

public enum RewardKind
{
    Visits = 0,
    Spent = 1,
}
