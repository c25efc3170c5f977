/*
 * Forwards till-side QR ordering calls to the licensing server and turns the replies into HTTP
 * results. It also records on the local staff row who poured an order's drinks. CallAsync gets the
 * installation credentials, sends the optional JSON body, and returns a Result holding either the
 * parsed reply or an error IResult. Answer then turns that Result into a 200 response or the
 * stored error.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http.HttpResults;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Users;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

// Till-side QR ordering. Every request proxies to the licensing server
// (qr/v1/pos/*), authenticated with this till's installation (X-Installation-*).
public sealed partial class QrOrdering
{
  /// <summary>
  /// Web defaults use camelCase names and case-insensitive reading, and apply both to request
  /// bodies and to parsing replies.
  /// </summary>
  private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

  // ===== staff side =====

  private static bool IsMine(HttpContext http, QrOrderStaffOut order, DaltanoDbContext db)
  {
    var me = CurrentUser.Id(http);
    if (!me.HasValue) return false;
    // With no signed-in user this is false even when the order is Following. Otherwise Following
    // alone is enough to count the order as mine.
    return order.WaiterId == me || order.BartenderId == me || order.GivenById == me || order.Following;
  }

  private static async Task DrinksFromAsync(DaltanoDbContext db, HttpContext http, QrOrderOut order,
    Guid? pouredBy, IReadOnlyList<Guid>? alsoPouredBy, CancellationToken ct)
  {
    var row = await db.QrOrderStaff.FirstOrDefaultAsync(o => o.OrderId == order.Id, ct);
    // The first recorded pourer wins. Nothing changes when there is no staff row, drinks are
    // already recorded, or the order has no drinks.
    if (row is null || row.DrinksByUserId.HasValue || !order.HasDrinks) return;
    var me = CurrentUser.Id(http);
    // An explicit pouredBy wins. A waiter credits the row's bartender, and anyone else credits
    // themselves. If neither gives an id, nothing is saved.
    var by = pouredBy ?? (CurrentUser.IsWaiter(http) ? row.BartenderUserId : me);
    if (!by.HasValue) return;
    row.DrinksByUserId = by;
    row.DrinksPointId = await ServingPoints.MyPointAsync(db, by.Value, ct);
    row.DrinksAt = DateTimeOffset.UtcNow;
    // Bartender and serving point are only filled when empty, so earlier assignments stay.
    row.BartenderUserId ??= by;
    row.ServingPointId ??= row.DrinksPointId;
    // Up to four others who also poured are noted by serving point and name.
    var others = (alsoPouredBy ?? [])
      .Where(id => id != by).Distinct().Take(4).ToList();
    if (others.Count > 0)
    {
      var names = await db.Users.AsNoTracking().Where(u => others.Contains(u.Id))
        .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
      var parts = new List<string>();
      foreach (var id in others)
      {
        var point = await ServingPoints.MyPointAsync(db, id, ct);
        var pointName = point is { } p
          ? await db.ServingPoints.Where(x => x.Id == p).Select(x => x.Name).FirstOrDefaultAsync(ct)
          : null;
        // Ids with no user row show as "?".
        var name = names.GetValueOrDefault(id, "?");
        // A point named Terrace gives "Terrace (name)". With no point, just the name is used.
        parts.Add(pointName is null ? name : $"{pointName} ({name})");
      }
      var joined = string.Join(", ", parts);
      // The joined text is cut to the column's maximum length rather than rejected.
      row.MoreDrinksFrom = joined.Length > QrOrderStaff.MoreDrinksMaxLength ? joined[..QrOrderStaff.MoreDrinksMaxLength] : joined;
    }
    await db.SaveChangesAsync(ct);
  }

  /// <summary>
  /// Unknown or empty states rank 0, so they sort before Cooking.
  /// </summary>
  private static int Rank(string food) => food switch
  {
    "Cooking" => 1,
    "Ready" => 2,
    "Served" => 3,
    _ => 0,
  };

  public Task<Result<QrOrderOut>> StatusAsync(Guid id, QrStatusRequest request, CancellationToken ct)
    => CallAsync<QrOrderOut>(HttpMethod.Post, $"qr/v1/pos/orders/{id}/status", request, ct);

  /// <summary>
  /// ("a", "b") gives "a; b", a blank first gives just the second, and both blank gives null. The
  /// 200-character cut applies after joining.
  /// </summary>
  private static string? Join(string? first, string? second)
  {
    if (!string.IsNullOrWhiteSpace(first))
      return string.IsNullOrWhiteSpace(second) ? Cut(first) : Cut(first + "; " + second);
    return string.IsNullOrWhiteSpace(second) ? null : Cut(second);
  }

  private static string Cut(string s) => s.Length > 200 ? s[..200] : s;

  internal async Task<IResult> Answer<T>(Task<Result<T>> call)
  {
    var result = await call;
    // Success is judged by a non-null Value. Every failure path in CallAsync sets Error.
    return result.Value is not null ? TypedResults.Ok(result.Value) : result.Error!;
  }

  internal async Task<Result<T>> CallAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
  {
    var (installationId, secret) = await _licences.HubCredentialsAsync(ct);
    // Without a secret the till is not registered, so it answers 503 without contacting the
    // server.
    if (string.IsNullOrEmpty(secret))
      return new Result<T>(default!, Unavailable("This computer isn't known to Daltano yet. Check the internet, then press Check now on the Licence screen."));
    using var message = new HttpRequestMessage(method, path);
    message.Headers.Add("X-Installation-Id", installationId.ToString());
    message.Headers.Add("X-Installation-Secret", secret);
    if (body is not null)
      message.Content = JsonContent.Create(body, body.GetType(), options: Json);
    try
    {
      using var response = await _httpClients.CreateClient("licensing").SendAsync(message, ct);
      if (response.IsSuccessStatusCode)
        return new Result<T>((await response.Content.ReadFromJsonAsync<T>(Json, ct))!, null);
      var error = await ErrorTextAsync(response, ct);
      // A 404 with no error text is read as the server lacking the QR endpoints.
      if (response.StatusCode == System.Net.HttpStatusCode.NotFound && error is null)
        error = "Daltano's server doesn't offer QR ordering yet (it needs updating).";
      var status = (int)response.StatusCode;
      // Request-level statuses keep their code and the server's message. Anything else becomes
      // 502; for example, a 500 is reported as 502.
      var passOn = status is 400 or 404 or 409 or 422;
      return new Result<T>(default!, TypedResults.Json(
        new { error = error ?? "Daltano's server answered with an error. Try again." },
        statusCode: passOn ? status : 502));
    }
    catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
    {
      // Only network failures or timeouts not caused by the caller's token reach here and become
      // 503. A caller's cancellation propagates.
      _logger.LogInformation(e, "QR ordering call {Path} failed", path);
      return new Result<T>(default!, Unavailable("Daltano could not be reached. QR ordering needs internet on this computer."));
    }
  }

  private static async Task<string?> ErrorTextAsync(HttpResponseMessage response, CancellationToken ct)
  {
    try
    {
      // A body that is not JSON, or an error field that is not a string, yields null.
      using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
      return json.RootElement.TryGetProperty("error", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
        ? e.GetString() : null;
    }
    catch (System.Text.Json.JsonException) { return null; }
  }

  /// <summary>
  /// Uses the same { error } shape as the forwarded errors.
  /// </summary>
  private static IResult Unavailable(string error) => TypedResults.Json(new { error }, statusCode: 503);

  private static string Hash(string text) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

  private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

  private sealed record Logo(string Version, byte[] Data, string ContentType);

  public readonly record struct Result<T>(T Value, IResult? Error);
}
