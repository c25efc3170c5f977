/*
 * Wraps the backend's bar, staff and QR endpoints as typed async calls for the till. Most methods
 * are one-liners: each passes a relative path, and a DTO or anonymous-object body where one is
 * needed, to the ApiJson helpers and returns their result. A few methods call the HttpClient
 * directly because they send raw image bytes or expect no reply body (the QR banner, room deletion
 * and stock-link deletion); these throw ApiRequestException on any non-success status. Every path
 * is relative, so the injected client's BaseAddress decides which server and route prefix is
 * reached. Save methods that take a nullable id create with POST when it is null and update with
 * PUT otherwise.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>Client for the backend's bar endpoints used by the till.</summary>
public sealed class BarApiClient
{
    /// <summary>
    /// The only state in the class; every call goes through this one client, so its BaseAddress,
    /// default headers and timeout apply to all of them.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// The client is stored as given and never disposed here, since the class is not IDisposable;
    /// its lifetime belongs to whoever created it.
    /// </summary>
    public BarApiClient(HttpClient http) => _http = http;

    // The QR page's banner image. One image per shop, so saving replaces whatever is there.
    public async Task<byte[]?> GetQrBannerAsync(CancellationToken ct = default)
    {
        // The using declaration disposes the response when the method exits, including when it
        // throws below.
        using var response = await _http.GetAsync("bar/qr/banner", ct);
        // A 404 means the shop has no banner, so it is reported as null rather than as an error;
        // this check must come before the success test or a missing banner would throw.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;

        // Any other failure status throws. The exception is built while the response is still in
        // scope, before the using disposes it.
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
        // Returns the whole body as bytes; nothing here checks that they really are a JPEG.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Passing a null array makes the ByteArrayContent constructor throw ArgumentNullException
    /// before any request is sent.
    /// </summary>
    public async Task SaveQrBannerAsync(byte[] jpeg, CancellationToken ct = default)
    {
        using var content = new ByteArrayContent(jpeg);
        // The body is labelled image/jpeg whatever the bytes are, so callers must already have
        // encoded the image as JPEG.
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        // PUT to the same path the Get call reads, so a successful save overwrites the previous
        // banner.
        using var response = await _http.PutAsync("bar/qr/banner", content, ct);
        // Success returns nothing; the caller learns of any failure only through the thrown
        // exception.
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
    }

    /// <summary>
    /// Unlike GetQrBannerAsync, this method does not treat 404 specially, so removing a banner that
    /// does not exist throws.
    /// </summary>
    public async Task RemoveQrBannerAsync(CancellationToken ct = default)
    {
        using var response = await _http.DeleteAsync("bar/qr/banner", ct);
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
    }

    // Tables.
    public Task<List<BarTableDto>> GetTablesAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<BarTableDto>>(_http, "bar/tables", ct);
    /// <summary>
    /// Creates a table with POST to the collection path and returns the stored table, including its
    /// new id.
    /// </summary>
    public Task<BarTableDto> CreateTableAsync(SaveBarTableDto table, CancellationToken ct = default) => ApiJson.PostAsync<BarTableDto>(_http, "bar/tables", table, ct);
    /// <summary>
    /// The Guid is written into the path in its default hyphenated form; the same SaveBarTableDto
    /// shape serves both creating and updating.
    /// </summary>
    public Task<BarTableDto> UpdateTableAsync(Guid id, SaveBarTableDto table, CancellationToken ct = default) => ApiJson.PutAsync<BarTableDto>(_http, $"bar/tables/{id}", table, ct);

    // Tabs.
    public Task<List<TabSummaryDto>> GetOpenTabsAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<TabSummaryDto>>(_http, "bar/tabs", ct);
    /// <summary>
    /// Fetches one tab in full, whereas GetOpenTabsAsync returns only summaries.
    /// </summary>
    public Task<TabDto> GetTabAsync(Guid id, CancellationToken ct = default) => ApiJson.GetAsync<TabDto>(_http, $"bar/tabs/{id}", ct);
    public Task<TabDto> OpenTabAsync(OpenTabDto tab, CancellationToken ct = default) => ApiJson.PostAsync<TabDto>(_http, "bar/tabs", tab, ct);
    /// <summary>
    /// Updating reuses OpenTabDto as its body, so an edit carries the same fields as opening a tab.
    /// </summary>
    public Task<TabDto> UpdateTabAsync(Guid id, OpenTabDto tab, CancellationToken ct = default) => ApiJson.PutAsync<TabDto>(_http, $"bar/tabs/{id}", tab, ct);
    /// <summary>
    /// Asks the server for closed tabs from the last day, then sorts them here, newest close first.
    /// For example, tabs closed at 19:15, 22:30 and 21:00 come back as 22:30, 21:00, 19:15.
    /// OrderByDescending is stable, so tabs with equal ClosedAt keep the server's order.
    /// </summary>
    public async Task<List<TabSummaryDto>> GetClosedTabsAsync(CancellationToken ct = default) =>
        (await ApiJson.GetAsync<List<TabSummaryDto>>(_http, ApiJson.Url("bar/tabs",
            ("status", "closed"), ("days", "1")), ct))
        .OrderByDescending(t => t.ClosedAt).ToList();
    /// <summary>
    /// The action needs no fields, so an empty anonymous object is posted as the body. The reply is
    /// the reopened tab.
    /// </summary>
    public Task<TabDto> ReopenTabAsync(Guid id, CancellationToken ct = default) => ApiJson.PostAsync<TabDto>(_http, $"bar/tabs/{id}/reopen", new { }, ct);
    // A tab the customer left without paying, with an optional note.
    public Task<TabDto> LeftUnpaidAsync(Guid id, string? note, CancellationToken ct = default) => ApiJson.PostAsync<TabDto>(_http, $"bar/tabs/{id}/left-unpaid", new { note }, ct);

    /// <summary>
    /// Closing also posts an empty body and returns the tab as it stands after closing.
    /// </summary>
    public Task<TabDto> CloseTabAsync(Guid id, CancellationToken ct = default) => ApiJson.PostAsync<TabDto>(_http, $"bar/tabs/{id}/close", new { }, ct);

    // One round of several items, sent at once.
    public Task<RoundDto> AddRoundAsync(Guid tabId, IReadOnlyList<RoundLineDto> lines, CancellationToken ct = default) =>
        ApiJson.PostAsync<RoundDto>(_http, $"bar/tabs/{tabId}/rounds", new { lines }, ct);

    // Lines: split part of a line's quantity off, or void a line with a reason.
    public Task<TabDto> SplitLineAsync(Guid tabId, Guid lineId, decimal quantity, CancellationToken ct = default) =>
        ApiJson.PostAsync<TabDto>(_http, $"bar/tabs/{tabId}/lines/{lineId}/split", new { quantity }, ct);
    /// <summary>
    /// The reason may be null; it is sent as given, and the reply is the whole tab rather than just
    /// the voided line.
    /// </summary>
    public Task<TabDto> VoidLineAsync(Guid tabId, Guid lineId, string? reason, CancellationToken ct = default) =>
        ApiJson.PostAsync<TabDto>(_http, $"bar/tabs/{tabId}/lines/{lineId}/void", new { reason }, ct);

    // Happy hours: all rules, the ones active now, and saving one (created when id is null, else updated).
    public Task<List<HappyHourDto>> GetHappyHoursAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<HappyHourDto>>(_http, "bar/happy-hours", ct);
    /// <summary>
    /// Returns only the happy-hour rules the server reports as active at the moment of the call.
    /// </summary>
    public Task<List<ActiveHappyHourDto>> GetActiveHappyHoursAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<ActiveHappyHourDto>>(_http, "bar/happy-hours/active", ct);
    /// <summary>
    /// A null id posts to the collection to create a rule; otherwise the rule is PUT at its own
    /// path. For example, Guid.Empty is not null and would be sent as a PUT.
    /// </summary>
    public Task<HappyHourDto> SaveHappyHourAsync(Guid? id, SaveHappyHourDto rule, CancellationToken ct = default) =>
        id is null
            ? ApiJson.PostAsync<HappyHourDto>(_http, "bar/happy-hours", rule, ct)
            : ApiJson.PutAsync<HappyHourDto>(_http, $"bar/happy-hours/{id}", rule, ct);

    // Choice groups; created when id is null, else updated.
    public Task<List<ChoiceGroupDto>> GetChoicesAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<ChoiceGroupDto>>(_http, "bar/choices", ct);
    /// <summary>
    /// The same create-or-update choice as SaveHappyHourAsync, this time for choice groups.
    /// </summary>
    public Task<ChoiceGroupDto> SaveChoiceGroupAsync(Guid? id, SaveChoiceGroupDto group, CancellationToken ct = default) =>
        id is null
            ? ApiJson.PostAsync<ChoiceGroupDto>(_http, "bar/choices", group, ct)
            : ApiJson.PutAsync<ChoiceGroupDto>(_http, $"bar/choices/{id}", group, ct);

    // The kitchen's orders, and moving one to a new status.
    public Task<List<KitchenOrderDto>> GetKitchenOrdersAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<KitchenOrderDto>>(_http, "bar/kitchen", ct);
    /// <summary>
    /// The status is a free string passed straight through; this method does not check it against
    /// any list.
    /// </summary>
    public Task<KitchenOrderDto> SetKitchenStatusAsync(Guid id, string status, CancellationToken ct = default) =>
        ApiJson.PostAsync<KitchenOrderDto>(_http, $"bar/kitchen/{id}/status", new { status }, ct);

    // QR ordering: the shop's QR setup, its settings, and a new link for a table.
    public Task<QrShopDto> GetQrAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<QrShopDto>(_http, "bar/qr", ct);
    /// <summary>
    /// The reply is the whole QrShopDto, so the caller can refresh every QR view from one response.
    /// </summary>
    public Task<QrShopDto> SaveQrSettingsAsync(QrSettingsDto settings, CancellationToken ct = default) =>
        ApiJson.PutAsync<QrShopDto>(_http, "bar/qr/settings", settings, ct);
    /// <summary>
    /// Posts an empty body to the table's new-link path and returns the updated QR setup, not only
    /// the new link.
    /// </summary>
    public Task<QrShopDto> NewQrLinkAsync(Guid tableId, CancellationToken ct = default) =>
        ApiJson.PostAsync<QrShopDto>(_http, $"bar/qr/places/{tableId}/new-link", new { }, ct);

    // Offers shown on the QR page.
    public Task<List<QrPromoDto>> GetQrPromosAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<QrPromoDto>>(_http, "bar/qr/promos", ct);
    // A one-off offer, optionally with a giveaway and performers.
    public Task<List<QrPromoDto>> AddQrPromoAsync(string title, string detail, DateTimeOffset? startsAt, DateTimeOffset endsAt,
                                                   int? giveawayCount = null, IReadOnlyList<Guid>? giveawayItems = null,
                                                   IReadOnlyList<QrPerformerDto>? performers = null,
                                                   CancellationToken ct = default) =>
        ApiJson.PostAsync<List<QrPromoDto>>(_http, "bar/qr/promos", new { title, detail, startsAt, endsAt, giveawayCount, giveawayItems, performers }, ct);

    // The menu offered on the QR page.
    public Task<QrMenuDto> GetQrMenuAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<QrMenuDto>(_http, "bar/qr/menu", ct);
    // A weekly offer on the chosen days between startTime and endTime; the till's UTC offset in minutes
    // is sent with it.
    public Task<List<QrPromoDto>> AddWeeklyQrPromoAsync(string title, string detail, int repeatDays, string startTime,
                                                         string endTime, int? giveawayCount = null,
                                                         IReadOnlyList<Guid>? giveawayItems = null,
                                                         IReadOnlyList<QrPerformerDto>? performers = null,
                                                         CancellationToken ct = default) =>
        ApiJson.PostAsync<List<QrPromoDto>>(_http, "bar/qr/promos", new
        {
            title, detail, repeatDays, startTime, endTime, giveawayCount, giveawayItems, performers,
            utcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes
        }, ct);
    /// <summary>
    /// Returns a List&lt;QrPromoDto&gt;, the same shape the add calls return, so the caller can
    /// replace its list of offers from the reply.
    /// </summary>
    public Task<List<QrPromoDto>> RemoveQrPromoAsync(Guid id, CancellationToken ct = default) =>
        ApiJson.DeleteAsync<List<QrPromoDto>>(_http, $"bar/qr/promos/{id}", ct);

    // Performers on the QR page, and whether each takes tips.
    public Task<List<QrPerformerStateDto>> GetQrPerformersAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<QrPerformerStateDto>>(_http, "bar/qr/performers", ct);
    /// <summary>
    /// Keyed by the staff member's user id in the path; the name is sent alongside the tips flag.
    /// </summary>
    public Task<QrPerformerStateDto> SetPerformerTipsAsync(Guid userId, string name, bool acceptsTips, CancellationToken ct = default) =>
        ApiJson.PutAsync<QrPerformerStateDto>(_http, $"bar/qr/performers/{userId}",
            new { name, acceptsTips }, ct);

    // Tips still owed to staff, and paying out a chosen list of them.
    public Task<List<OwedTipDto>> GetOwedTipsAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<OwedTipDto>>(_http, "staff/tips/owed", ct);
    /// <summary>
    /// The reply is kept as an untyped JsonElement; callers read whichever fields they need from
    /// it.
    /// </summary>
    public Task<JsonElement> PayOutTipsAsync(IReadOnlyList<Guid> tipIds, CancellationToken ct = default) =>
        ApiJson.PostAsync<JsonElement>(_http, "staff/tips/pay-out", new { tipIds }, ct);

    // Loyalty: the rewards on offer, regulars by their code, and giving a reward on a tab.
    public Task<List<RewardDto>> GetRewardsAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<RewardDto>>(_http, "bar/rewards", ct);
    /// <summary>
    /// Returns the full reward list after the addition rather than only the new reward; productId
    /// may be null.
    /// </summary>
    public Task<List<RewardDto>> AddRewardAsync(string name, string kind, decimal threshold, Guid? productId, CancellationToken ct = default) =>
        ApiJson.PostAsync<List<RewardDto>>(_http, "bar/rewards", new { name, kind, threshold, productId }, ct);
    /// <summary>
    /// Removing a reward also returns the remaining list.
    /// </summary>
    public Task<List<RewardDto>> RemoveRewardAsync(Guid id, CancellationToken ct = default) => ApiJson.DeleteAsync<List<RewardDto>>(_http, $"bar/rewards/{id}", ct);
    /// <summary>
    /// The code is escaped so that it stays a single path segment. For example, "A/7 B" becomes
    /// "A%2F7%20B"; without escaping, a slash would split the route.
    /// </summary>
    public Task<RegularDto> GetRegularAsync(string code, CancellationToken ct = default) => ApiJson.GetAsync<RegularDto>(_http, "bar/regulars/" + Uri.EscapeDataString(code), ct);
    /// <summary>
    /// Posts an empty body; the server creates the code and returns it.
    /// </summary>
    public Task<BarCodeDto> NewBarCodeAsync(CancellationToken ct = default) => ApiJson.PostAsync<BarCodeDto>(_http, "bar/regulars/new", new { }, ct);
    /// <summary>
    /// The code may be null and is sent as given; the reply is an untyped JsonElement.
    /// </summary>
    public Task<JsonElement> SetTabBarCodeAsync(Guid tabId, string? code, CancellationToken ct = default) => ApiJson.PutAsync<JsonElement>(_http, $"bar/tabs/{tabId}/regular", new { code }, ct);
    /// <summary>
    /// The reply is the regular's record after the reward is given, not the tab.
    /// </summary>
    public Task<RegularDto> GiveRewardAsync(Guid tabId, Guid rewardId, CancellationToken ct = default) => ApiJson.PostAsync<RegularDto>(_http, $"bar/tabs/{tabId}/rewards/{rewardId}", new { }, ct);

    // DJ requests by QR: on/off with an optional mobile money number, a tab's requests, and moving or collecting one.
    public Task<QrDjStateDto> GetQrDjAsync(CancellationToken ct = default) => ApiJson.GetAsync<QrDjStateDto>(_http, "bar/qr/dj", ct);
    /// <summary>
    /// The mobile-money number defaults to null, so it can be left out when turning DJ requests on
    /// or off.
    /// </summary>
    public Task<QrDjStateDto> SetQrDjAsync(bool on, string name, string? mobileMoney = null, CancellationToken ct = default) => ApiJson.PutAsync<QrDjStateDto>(_http, "bar/qr/dj", new { on, name, mobileMoney }, ct);
    /// <summary>
    /// Lists the DJ requests tied to a single tab.
    /// </summary>
    public Task<List<QrDjRequestDto>> GetTabDjAsync(Guid tabId, CancellationToken ct = default) => ApiJson.GetAsync<List<QrDjRequestDto>>(_http, $"bar/tabs/{tabId}/dj", ct);
    /// <summary>
    /// The status is a free string sent unchecked, like the kitchen status calls.
    /// </summary>
    public Task<QrDjRequestDto> SetQrDjStatusAsync(Guid id, string status, CancellationToken ct = default) => ApiJson.PostAsync<QrDjRequestDto>(_http, $"bar/qr/dj/{id}/status", new { status }, ct);
    /// <summary>
    /// Records how a request was paid for, using the method string passed by the caller.
    /// </summary>
    public Task<QrDjRequestDto> CollectQrDjAsync(Guid id, string method, CancellationToken ct = default) => ApiJson.PostAsync<QrDjRequestDto>(_http, $"bar/qr/dj/{id}/collected", new { method }, ct);

    // QR orders, and accepting one at the bar till, optionally for another member of staff.
    public Task<QrOrdersDto> GetQrOrdersAsync(CancellationToken ct = default) => ApiJson.GetAsync<QrOrdersDto>(_http, "bar/qr/orders", ct);
    /// <summary>
    /// The body fixes status "Pending" and station "bar till"; forUserId defaults to null and is
    /// sent in either case.
    /// </summary>
    public Task<QrAcceptDto> AcceptQrOrderAsync(Guid id, Guid? forUserId = null, CancellationToken ct = default) => ApiJson.PostAsync<QrAcceptDto>(_http, $"bar/qr/orders/{id}/accept", new { status = "Pending", station = "bar till", forUserId }, ct);

    // Who is working and at which point.
    public Task<FloorDto> GetFloorAsync(CancellationToken ct = default) => ApiJson.GetAsync<FloorDto>(_http, "bar/floor", ct);
    // Handovers addressed to me over the last day, and confirming or querying one.
    public Task<List<HandoverDto>> GetHandoversToMeAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<HandoverDto>>(_http, "staff/handovers?days=1&to=me", ct);
    /// <summary>
    /// ok picks the endpoint: true posts to the confirm path and false to the query path. The note
    /// is sent with both.
    /// </summary>
    public Task<HandoverDto> AnswerHandoverAsync(Guid id, bool ok, string? note, CancellationToken ct = default) =>
        ApiJson.PostAsync<HandoverDto>(_http, $"staff/handovers/{id}/{(ok ? "confirm" : "query")}", new { note }, ct);
    /// <summary>
    /// Sets the caller's own point on the floor and returns the updated floor.
    /// </summary>
    public Task<FloorDto> SetMyPointAsync(Guid pointId, CancellationToken ct = default) => ApiJson.PutAsync<FloorDto>(_http, "bar/floor/me", new { pointId }, ct);
    /// <summary>
    /// Moves the order's food to a new status through its own food path, separate from
    /// MoveQrOrderAsync, which changes the order's status.
    /// </summary>
    public Task<QrOrderDto> MoveQrFoodAsync(Guid id, string status, CancellationToken ct = default) => ApiJson.PostAsync<QrOrderDto>(_http, $"bar/qr/orders/{id}/food", new { status }, ct);

    // The staff list, and declining a QR order with a reason.
    public Task<List<StaffPersonDto>> GetStaffPeopleAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<StaffPersonDto>>(_http, "staff/people", ct);
    /// <summary>
    /// Declining carries the same fixed status and station as accepting, plus the reason.
    /// </summary>
    public Task<QrOrderDto> DeclineQrOrderAsync(Guid id, string reason, CancellationToken ct = default) =>
        ApiJson.PostAsync<QrOrderDto>(_http, $"bar/qr/orders/{id}/decline", new { reason, status = "Pending", station = "bar till" }, ct);

    // Move a QR order from one status to another.
    public Task<QrOrderDto> MoveQrOrderAsync(Guid id, string status, string from, CancellationToken ct = default) =>
        ApiJson.PostAsync<QrOrderDto>(_http, $"bar/qr/orders/{id}/status", new { status, from, station = "bar till" }, ct);

    // Which station each category goes to, and which stock a product is drawn from.
    public Task<List<StationDto>> GetStationsAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<StationDto>>(_http, "bar/stations", ct);
    /// <summary>
    /// The station may be null and is sent as given; the category id selects the path.
    /// </summary>
    public Task<JsonElement> SaveStationAsync(Guid categoryId, string? station, CancellationToken ct = default) => ApiJson.PutAsync<JsonElement>(_http, $"bar/stations/{categoryId}", new { station }, ct);
    public Task<List<StockLinkDto>> GetStockLinksAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<StockLinkDto>>(_http, "bar/stock-links", ct);
    /// <summary>
    /// PUT keyed by the product being sold, carrying its source product and the decimal number of
    /// units per source.
    /// </summary>
    public Task<JsonElement> SaveStockLinkAsync(Guid productId, Guid sourceProductId, decimal unitsPerSource, CancellationToken ct = default) => ApiJson.PutAsync<JsonElement>(_http, $"bar/stock-links/{productId}", new { sourceProductId, unitsPerSource }, ct);

    // Rooms.
    public Task<List<RoomDto>> GetRoomsAsync(CancellationToken ct = default) => ApiJson.GetAsync<List<RoomDto>>(_http, "bar/rooms", ct);
    /// <summary>
    /// A room is saved with PUT under a table's id, so the same id addresses a table and its room.
    /// </summary>
    public Task<RoomDto> SaveRoomAsync(Guid tableId, SaveRoomDto room, CancellationToken ct = default) => ApiJson.PutAsync<RoomDto>(_http, $"bar/rooms/{tableId}", room, ct);
    /// <summary>
    /// Like the banner calls, this uses the HttpClient directly because no reply body is expected.
    /// </summary>
    public async Task DeleteRoomAsync(Guid tableId, CancellationToken ct = default)
    {
        using var response = await _http.DeleteAsync($"bar/rooms/{tableId}", ct);
        // Any non-success status, 404 included, throws; success returns nothing.
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
    }

    // Bookings between two times; saving creates one when id is null, else updates it.
    public Task<List<BookingDto>> GetBookingsAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default) =>
        ApiJson.GetAsync<List<BookingDto>>(_http,
            ApiJson.Url("bar/bookings", ("from", from.ToString("o")), ("to", to.ToString("o"))), ct);
    /// <summary>
    /// A null id creates the booking with POST; any other id updates it with PUT.
    /// </summary>
    public Task<BookingDto> SaveBookingAsync(Guid? id, SaveBookingDto booking, CancellationToken ct = default) =>
        id is null ? ApiJson.PostAsync<BookingDto>(_http, "bar/bookings", booking, ct) : ApiJson.PutAsync<BookingDto>(_http, $"bar/bookings/{id}", booking, ct);
    /// <summary>
    /// Posts an empty body and returns the booking after check-in.
    /// </summary>
    public Task<BookingDto> CheckInAsync(Guid id, CancellationToken ct = default) => ApiJson.PostAsync<BookingDto>(_http, $"bar/bookings/{id}/check-in", new { }, ct);
    // Cancelling, optionally as a no-show and keeping the deposit.
    public Task<BookingDto> CancelBookingAsync(Guid id, string? reason, bool noShow, bool keepDeposit, CancellationToken ct = default) =>
        ApiJson.PostAsync<BookingDto>(_http, $"bar/bookings/{id}/cancel", new { reason, noShow, keepDeposit }, ct);

    // The room charge for a tab.
    public Task<RoomChargeResultDto> GetRoomChargeAsync(Guid tabId, CancellationToken ct = default) =>
        ApiJson.GetAsync<RoomChargeResultDto>(_http, $"bar/tabs/{tabId}/room-charge", ct);
    /// <summary>
    /// Mirrors DeleteRoomAsync: a direct DELETE keyed by product id, with no reply body.
    /// </summary>
    public async Task DeleteStockLinkAsync(Guid productId, CancellationToken ct = default)
    {
        using var response = await _http.DeleteAsync($"bar/stock-links/{productId}", ct);
        // Any non-success status, 404 included, throws here; there is no null-return case as in
        // GetQrBannerAsync.
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response, ct);
    }
}
