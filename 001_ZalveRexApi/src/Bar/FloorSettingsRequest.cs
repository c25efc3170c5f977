namespace ZalveRex.Api.Bar;

/// <summary>Updates the venue's floor settings; a null field leaves that value as is.</summary>
/// <param name="WaiterOrderLimit">How many drinks one waiter may have outstanding; 0 for no limit.</param>
/// <param name="HandoverMinutes">Minutes a ready order may stand before it is flagged late.</param>
public sealed record FloorSettingsRequest(int? WaiterOrderLimit, int? HandoverMinutes);
