/*
 * Shapes for shops sent back by the shop endpoints and for create/update requests.
 */
namespace ZalveRex.Api.Shops;

public sealed record ShopResponse(Guid Id, string Code, string Name,
    string? Address, string? Phone, bool IsActive);

/// <summary>
/// Fields are nullable so validation can report missing ones; updates require IsActive.
/// </summary>
public sealed record SaveShopRequest(string? Code, string? Name,
    string? Address, string? Phone, bool? IsActive);
