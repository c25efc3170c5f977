/*
 * Exercises the staff endpoints with separate signed-in clients for the admin and for staff
 * created on the spot, so who may send, answer, cancel or change something is checked by who
 * calls. AddStaffAsync gives each staff member a new position holding just the given permissions
 * and signs them in. ReadAsync turns a raw HTTP call into a typed reply or an ApiRequestException.
 * The tip test puts the tip mode back at its end, because the class shares one service.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>The people list, handovers, tips, the tip mode and one's own shift.</summary>
public class StaffTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    /// <summary>A new staff member in a new position with these permissions, signed in.</summary>
    internal static async Task<(Guid Id, HttpClient Client)> AddStaffAsync(ServiceFixture service, string name, params string[] permissions)
    {
        // The position name carries the staff name, so each call needs a name not yet used in this
        // database.
        var position = await new PositionsApiClient(service.Admin).CreateAsync("Pos " + name, [.. permissions]);
        // The user is posted as raw JSON with role Staff, no shops and a fixed password, then
        // signed in through a fresh anonymous client.
        var created = await service.Admin.PostAsJsonAsync("users", new
        {
            username = name, displayName = name, role = "Staff", shopIds = Array.Empty<Guid>(), password = "staff-pass-1", positionId = position.Id,
        });
        created.EnsureSuccessStatusCode();
        var login = await new AuthApiClient(service.NewClient()).LoginAsync(name, "staff-pass-1");
        return (login.User.Id, service.NewClient(login.Token));
    }

    private static async Task<T> ReadAsync<T>(Task<HttpResponseMessage> call)
    {
        using var response = await call;
        // A failed call becomes an ApiRequestException built from the response, so tests can
        // assert on it as they do with the API clients' errors.
        if (!response.IsSuccessStatusCode) throw await ApiRequestException.FromResponseAsync(response);
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    [Fact]
    public async Task Handovers_are_sent_confirmed_queried_cancelled_and_listed_and_count_in_the_shift()
    {
        var (barmanId, barman) = await AddStaffAsync(service, "barman", "Sell");
        var people = await new BarApiClient(service.Admin).GetStaffPeopleAsync();
        // The Sell permission alone puts the barman on the handover list, but not among the table
        // waiters.
        Assert.Contains(people, p => p.Id == barmanId && p.TakesHandovers && !p.WaitsTables);

        // No method is sent, and the handover comes back as Cash.
        var cash = await ReadAsync<HandoverDto>(service.Admin.PostAsJsonAsync("staff/handovers",
            new { toUserId = barmanId, amount = 100m, note = "float" }));
        Assert.Equal(("Sent", "Cash"), (cash.Status, cash.Method));

        var mine = new BarApiClient(barman);
        Assert.Equal([cash.Id], (await mine.GetHandoversToMeAsync()).Select(h => h.Id));
        // A query needs a note, so a blank one is refused; a query with a note doesn't stop a
        // later confirm.
        await Assert.ThrowsAsync<ApiRequestException>(() => mine.AnswerHandoverAsync(cash.Id, false, " "));
        Assert.Equal("Queried", (await mine.AnswerHandoverAsync(cash.Id, false, "I counted K90")).Status);
        Assert.Equal("Confirmed", (await mine.AnswerHandoverAsync(cash.Id, true, null)).Status);
        // Confirming a second time is refused.
        var twice = await Assert.ThrowsAsync<ApiRequestException>(() => mine.AnswerHandoverAsync(cash.Id, true, null));
        Assert.Contains("already confirmed", twice.Message);

        var momo = await ReadAsync<HandoverDto>(barman.PostAsJsonAsync("staff/handovers",
            new { toUserId = service.Login.User.Id, amount = 40m, note = "momo", method = "MobileMoney" }));
        // The receiving admin gets 404 when cancelling, while the sending barman gets 204.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Admin.PostAsync($"staff/handovers/{momo.Id}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await barman.PostAsync($"staff/handovers/{momo.Id}/cancel", null)).StatusCode);
        var all = await ReadAsync<List<HandoverDto>>(service.Admin.GetAsync("staff/handovers"));
        Assert.Equal("Cancelled", all.Single(h => h.Id == momo.Id).Status);

        // The shift counts the confirmed 100 received; the cancelled 40 changes neither total.
        var shift = await ReadAsync<JsonElement>(barman.GetAsync("staff/shift"));
        Assert.Equal(100m, shift.GetProperty("receivedConfirmed").GetDecimal());
        Assert.Equal(100m, shift.GetProperty("cashToAccountFor").GetDecimal());
        // An unknown user id in the query gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Admin.GetAsync($"staff/shift?userId={Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Tips_are_recorded_owed_and_paid_out_once_and_the_tip_mode_turns_them_off()
    {
        var (_, waiter) = await AddStaffAsync(service, "tipper", "Sell");
        // Only the 20 sent by mobile money becomes owed; the 5 in cash doesn't appear in the owed
        // list.
        var owedTip = await ReadAsync<JsonElement>(waiter.PostAsJsonAsync("staff/tips", new { amount = 20m, method = "MobileMoney" }));
        await ReadAsync<JsonElement>(waiter.PostAsJsonAsync("staff/tips", new { amount = 5m, method = "Cash" }));

        var bar = new BarApiClient(service.Admin);
        var owed = await bar.GetOwedTipsAsync();
        var tip = Assert.Single(owed);
        Assert.Equal((owedTip.GetProperty("id").GetGuid(), 20m), (tip.Id, tip.Amount));
        var shift = await ReadAsync<JsonElement>(waiter.GetAsync("staff/shift"));
        // The shift shows 5 in cash, 20 by other methods, and those 20 still owed.
        Assert.Equal((5m, 20m, 20m), (shift.GetProperty("tipsCash").GetDecimal(), shift.GetProperty("tipsOther").GetDecimal(),
            shift.GetProperty("tipsOwedToThem").GetDecimal()));

        // Paying the same tip again pays nothing more than was owed.
        Assert.Equal(1, (await bar.PayOutTipsAsync([tip.Id])).GetProperty("paid").GetInt32());
        Assert.Equal(0, (await bar.PayOutTipsAsync([tip.Id])).GetProperty("paid").GetInt32());
        Assert.Empty(await bar.GetOwedTipsAsync());

        Assert.Equal("KeptByReceiver", (await ReadAsync<JsonElement>(waiter.GetAsync("staff/settings"))).GetProperty("tipMode").GetString());
        // Staff may read the tip mode, but a staff member trying to change it gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await waiter.PutAsJsonAsync("staff/settings", new { tipMode = "NotRecorded" })).StatusCode);
        await ReadAsync<JsonElement>(service.Admin.PutAsJsonAsync("staff/settings", new { tipMode = "NotRecorded" }));
        // With tips NotRecorded, a new tip is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await waiter.PostAsJsonAsync("staff/tips", new { amount = 1m })).StatusCode);
        // Restored so other tests in the class find the default mode.
        await ReadAsync<JsonElement>(service.Admin.PutAsJsonAsync("staff/settings", new { tipMode = "KeptByReceiver" }));
    }
}
