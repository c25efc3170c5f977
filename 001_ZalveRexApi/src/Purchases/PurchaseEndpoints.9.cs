namespace ZalveRex.Api.Purchases;

public static partial class PurchaseEndpoints
{
}
