namespace ZalveRex.Api.Bar;

/// <summary>
/// Values are stored numbers; keep them as they are.
/// </summary>
public enum KitchenOrderKind
{
    Table = 0,
    Takeaway = 1,
    Counter = 2,
}

public enum KitchenOrderStatus
{
    Cooking = 0,
    Ready = 1,
    Served = 2,
}

/// <summary>Which printer a ticket belongs on.</summary>
public enum PrintStation
{
    None = 0,
    Bar = 1,
    Kitchen = 2,
}
