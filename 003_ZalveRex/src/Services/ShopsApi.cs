using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>
/// One branch shop as the server sends it.
/// </summary>
public sealed record ShopDto(
    System.Guid Id, string Code, string Name, string Address,
    string Phone, bool IsActive);

/// <summary>What create/update send; an update takes the id from the
/// route, not the body.</summary>
public sealed record SaveShopDto(
    string Code, string Name, string Address, string Phone, bool IsActive);

/// <summary>The shop endpoints.</summary>
public sealed class ShopsApiClient
{
	private HttpClient _http;

	public ShopsApiClient(HttpClient http)
	{
		// The same HttpClient carries the X-Shop-Id header set by ShopSession, so every call here
		// goes to whichever shop is current.
		_http = http;
	}

	public Task<List<ShopDto>> GetShopsAsync(CancellationToken ct = default)
	{
		// The route is relative, so the client's base address decides the server.
		return ApiJson.GetAsync<List<ShopDto>>(_http, "shops", ct);
	}

	public Task<ShopDto> CreateShopAsync(SaveShopDto shop, CancellationToken ct = default)
	{
		return ApiJson.PostAsync<ShopDto>(_http, "shops", shop, ct);
	}

	public Task<ShopDto> UpdateShopAsync(System.Guid id, SaveShopDto shop, CancellationToken ct = default)
	{
		// The id travels only in the route; SaveShopDto has no id field.
		return ApiJson.PutAsync<ShopDto>(_http, $"shops/{id}", shop, ct);
	}
}

/// <summary>
/// A shop picker entry. Text is exactly what the combo shows.
/// </summary>
public sealed record ShopChoice(ShopDto Shop, string Text)
{
	/// <summary>The shop's id, or null for "Main shop".</summary>
	public System.Guid? Id => Shop?.Id;
}
