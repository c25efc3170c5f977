/*
 * Declares three payment methods; Cash is zero, so an unset value reads as Cash.
 */
namespace ZalveRex.Api.Sales;

public enum PaymentMethod
{
    Cash = 0,
    MobileMoney = 1,
    Card = 2,
}
