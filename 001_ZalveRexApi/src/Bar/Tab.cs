/*
 * Declares statuses for tab lines (four states) and whole tabs (two states).
 */
namespace ZalveRex.Api.Bar;

public enum TabLineStatus
{
    Open = 0,
    Paid = 1,
    Void = 2,
    LeftUnpaid = 3,
}

public enum TabStatus
{
    Open = 0,
    Closed = 1,
}
