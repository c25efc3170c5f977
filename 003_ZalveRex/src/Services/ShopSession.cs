using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>
/// The shop/branch the whole POS session is pointed at. Main shop has
/// no shop id and no header; any other shop sends its id in the
/// X-Shop-Id header on every request.
/// </summary>
public sealed class ShopSession : INotifyPropertyChanged
{
	public const string HeaderName = "X-Shop-Id";
	public const string MainShopName = "Main shop";

	private readonly HttpClient _http;
	private readonly ShopsApiClient _api;
	private readonly BusinessProfile _business;
	private ShopDto? _current;
	private IReadOnlyList<ShopDto> _shops = Array.Empty<ShopDto>();

	/// <summary>Hook for branch-user scope. Return false when the user
	/// must not switch to that shop id (null means Main shop).</summary>
	public Func<Guid?, bool> MayUse { get; set; } = _ => true;

	public ShopSession(HttpClient http, ShopsApiClient api, BusinessProfile business)
	{
		_http = http;
		_api = api;
		_business = business;
	}

	public event PropertyChangedEventHandler? PropertyChanged;
	public event Action? ShopChanged;

	public bool IsAvailable => _business.MaxShops > 1;
	public IReadOnlyList<ShopDto> Shops => _shops;

	/// <summary>Multi-shop and has shops to switch between.</summary>
	public bool IsMultiShop => IsAvailable && _shops.Any(s => s.IsActive);

	public ShopDto? Current => _current;
	public string CurrentName => _current?.Name ?? MainShopName;
	/// <summary>
	/// Main shop has no id, so reports key it as "main".
	/// </summary>
	public string ReportShopKey => _current?.Id.ToString() ?? "main";
	public string HeaderText => "Shop: " + CurrentName;

	public IReadOnlyList<ShopChoice> AvailableChoices =>
		Choices.Where(c => MayUse(c.Id)).ToList();

	/// <summary>True when the user can switch to at least one other shop.</summary>
	public bool CanChangeShop => IsMultiShop && AvailableChoices.Count > 1;

	/// <summary>
	/// Main shop (id null) plus every active branch, returned read-only.
	/// </summary>
	public IReadOnlyList<ShopChoice> Choices
	{
		get
		{
			// Main shop always comes first and is always present, even with no branches.
			var list = new List<ShopChoice> { new(null, $"Main shop ({_business.Name})") };
			list.AddRange(_shops.Where(s => s.IsActive)
				.Select(s => new ShopChoice(s, $"{s.Name}  [{s.Code}]")));
			return new ReadOnlyCollection<ShopChoice>(list);
		}
	}

	public async Task LoadAsync()
	{
		// Single-shop businesses never ask the server for shops, so Shops stays empty.
		if (!IsAvailable) return;
		var shops = await _api.GetShopsAsync();
		_shops = shops;
		// A shop the user picked earlier may have been deleted since.
		if (_current is not null && !shops.Any(s => s.Id == _current.Id && s.IsActive))
			Use(null);
		Raise();
	}

	public void Use(ShopDto? shop)
	{
		_current = shop;
		// Remove before Add: DefaultRequestHeaders allows several values per name, and without
		// this a switch would send both the old and new id.
		_http.DefaultRequestHeaders.Remove(HeaderName);
		if (shop is not null) _http.DefaultRequestHeaders.Add(HeaderName, shop.Id.ToString());
		// A single-shop business on Main shop gets null, so nothing shows a shop name; once a
		// branch is picked or branches exist, the name is set.
		_business.ShopName = IsMultiShop || shop is not null ? CurrentName : null;
		Raise();
		// Raised after the header and name change so listeners reload already pointed at the new
		// shop.
		ShopChanged?.Invoke();
	}

	private void Raise()
	{
		// Every derived property is announced, since each depends on the current shop or the shop
		// list.
		foreach (string p in new[] { nameof(Shops), nameof(IsMultiShop), nameof(Current),
			nameof(CurrentName), nameof(HeaderText), nameof(Choices), nameof(AvailableChoices), nameof(CanChangeShop) })
			PropertyChanged?.Invoke(this, new(p));
	}
}
