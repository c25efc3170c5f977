/*
 * Declares room charge modes and shortfall rules, each numbered explicitly from zero.
 */
namespace ZalveRex.Api.Bar;

public enum RoomChargeMode
{
    PerHour = 0,
    PerBlock = 1,
}

public enum ShortfallRule
{
    FullFee = 0,
    Shortfall = 1,
}
