using System.Net.Http.Json;

namespace ZalveRex.Services;

// One shop's on-hand quantity of a single item.
public sealed record ShopStockDto(Guid? ShopId, string Name, decimal OnHand, bool IsCurrent);
