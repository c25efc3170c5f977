/*
 * Declares a private immutable record bundling a report's optional date range, time offset and
 * filters.
 */
namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    private sealed record Period(DateTimeOffset? From, DateTimeOffset? To, TimeSpan Offset, Guid? CategoryId, Guid? ProductId, string? ReasonCode, string? FilterText, bool AllShops, Guid? ShopId);
}
