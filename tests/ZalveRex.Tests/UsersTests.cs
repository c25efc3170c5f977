/*
 * Integration tests that drive the API over HTTP, as the admin and as newly made staff members, to
 * check sign-in, lockout, session expiry, account changes, position-limited routes, timed grants,
 * shop limits, phone linking and remote access. AccessService sets the fixture up as a bar with
 * tills on and gives the shared helpers. Caller builds a client with a random forwarded address,
 * StaffAsync creates a user through the admin client and signs it in through SignInAsync, and
 * DbAsync edits the database directly so tests can move expiry times into the past. One
 * AccessService is shared by every test through IClassFixture, so each test makes its own staff
 * user with a random name suffix instead of reusing accounts. The phone tests read the hub stub's
 * HubState under its Gate lock to see what the server handed to the hub.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalveRex.Api.Data;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>A bar (staff phones are for bars) with its till port on.</summary>
public class AccessService : ServiceFixture
{
    /// <summary>
    /// Goes into the settings as text through ToString, so the configured till port and this
    /// constant are the same number.
    /// </summary>
    public const int TillPort = 5443;
    protected override string BusinessType => "BarRestaurant";
    /// <summary>
    /// Configuration pairs use colon-separated keys, and the values are strings even for the flag
    /// and the port.
    /// </summary>
    protected override IEnumerable<(string Key, string Value)> Settings() =>
        [("Tills:Enabled", "true"), ("Tills:Port", TillPort.ToString())];

    /// <summary>A client from its own address, so sign-ins don't share the login rate limit's bucket.</summary>
    public HttpClient Caller(string? token = null)
    {
        var client = NewClient(token);
        // Next(255) gives 0 to 254 and Next(1, 255) gives 1 to 254, so there are 255 × 254 =
        // 64,770 possible addresses; two callers can still share one, but rarely.
        client.DefaultRequestHeaders.Add("X-Forwarded-For", $"10.5.{Random.Shared.Next(255)}.{Random.Shared.Next(1, 255)}");
        return client;
    }

    /// <summary>A new staff member at the named position, signed in.</summary>
    public async Task<(UserDto User, HttpClient Client, string Password)> StaffAsync(string position, params Guid[] shops)
    {
        // The positions are read first so the named one's id can be found; Single throws if no
        // position has that name or more than one does.
        var positions = await new PositionsApiClient(Admin).GetPositionsAsync();
        // For "Stock counter" this yields "stock-counter-" plus the first six hex digits of a new
        // GUID, for example "stock-counter-3fa2b1". The later name[^6..] takes those six digits
        // back, giving the display name "Stock counter 3fa2b1".
        var name = position.ToLowerInvariant().Replace(' ', '-') + "-" + Guid.NewGuid().ToString("N")[..6];
        var user = await new UsersApiClient(Admin).CreateUserAsync(new SaveUserDto(
            name, position + " " + name[^6..], "Staff", true, shops, "staff-pass-1", positions.Single(p => p.Name == position).Id));
        // The fixed password is returned too, so tests can sign in again after they change the
        // account.
        return (user, await SignInAsync(name, "staff-pass-1"), "staff-pass-1");
    }

    public async Task<HttpClient> SignInAsync(string username, string password)
    {
        // A fresh Caller per sign-in gives each session its own forwarded address and so its own
        // rate-limit bucket.
        var caller = Caller();
        var login = await new AuthApiClient(caller).LoginAsync(username, password);
        // The token is set as a default header, so every later request from this client is sent as
        // that user.
        caller.DefaultRequestHeaders.Authorization = new("Bearer", login.Token);
        return caller;
    }

    public async Task DbAsync(Func<DaltanoDbContext, Task> work)
    {
        // The context comes from a new scope and is disposed with it; the work is awaited inside,
        // so it finishes before the scope ends.
        using var scope = Factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<DaltanoDbContext>());
    }
}

/// <summary>Sign-in, staff accounts, positions and grants, shop access, phone link, remote access.</summary>
public class UsersTests(AccessService service) : IClassFixture<AccessService>
{
    /// <summary>
    /// Only the status code is kept, and the response is disposed at once.
    /// </summary>
    private static async Task<HttpStatusCode> StatusAsync(HttpClient client, string path)
    {
        using var response = await client.GetAsync(path);
        return response.StatusCode;
    }

    [Fact]
    public async Task Sign_in_who_am_i_change_password_and_sign_out()
    {
        var (user, client, password) = await service.StaffAsync("Bartender");
        var me = await client.GetFromJsonAsync<UserDto>("auth/me");
        Assert.Equal(user.Username, me!.Username);
        // Assert.Equal compares the sequences in order, so the Bartender position must give
        // exactly Sell then Discount.
        Assert.Equal(new[] { "Sell", "Discount" }, me.Permissions);

        var auth = new AuthApiClient(client);
        // A wrong current password is refused, and the old password stops working once the change
        // succeeds.
        await Assert.ThrowsAsync<ApiRequestException>(() => auth.ChangePasswordAsync("not-mine", "new-pass-22"));
        await auth.ChangePasswordAsync(password, "new-pass-22");
        await Assert.ThrowsAsync<ApiRequestException>(() => service.SignInAsync(user.Username, password));
        var again = await service.SignInAsync(user.Username, "new-pass-22");

        // Signing out ends only the session it is sent from; the first client's session still
        // answers OK.
        await new AuthApiClient(again).LogoutAsync();
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(again, "auth/me"));
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(client, "auth/me"));

        // The first admin exists already.
        var first = await Assert.ThrowsAsync<ApiRequestException>(() =>
            new AuthApiClient(service.Caller()).CreateFirstAdminAsync("second", "Second", "second-pass"));
        Assert.Contains("already exists", first.Message);
    }

    [Fact]
    public async Task A_wrong_or_expired_token_and_five_wrong_passwords_are_refused()
    {
        // A token the server never issued gets 401, just as an expired one does below.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(service.Caller("not-a-token"), "auth/me"));

        var (user, client, password) = await service.StaffAsync("Bartender");
        // ExecuteUpdateAsync writes straight to the database, setting every session of this user
        // to have ended one second ago.
        await service.DbAsync(db => db.UserSessions.Where(s => s.UserId == user.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ExpiresAt, DateTimeOffset.UtcNow.AddSeconds(-1))));
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(client, "auth/me"));

        var auth = new AuthApiClient(service.Caller());
        // After five failed attempts from this caller, even the right password is refused with the
        // lockout message.
        for (var i = 0; i < 5; i++)
            await Assert.ThrowsAsync<ApiRequestException>(() => auth.LoginAsync(user.Username, "wrong-pass"));
        var locked = await Assert.ThrowsAsync<ApiRequestException>(() => auth.LoginAsync(user.Username, password));
        Assert.Contains("Too many wrong passwords", locked.Message);
    }

    [Fact]
    public async Task Staff_accounts_are_listed_added_updated_and_reset()
    {
        var users = new UsersApiClient(service.Admin);
        var (user, client, password) = await service.StaffAsync("Waiter");
        Assert.Contains(await users.GetUsersAsync(), u => u.Id == user.Id && u.Position == "Waiter");

        // Deactivating the account ends its open session, so the old client gets 401 and a new
        // sign-in names the deactivation.
        var off = await users.UpdateUserAsync(user.Id, new SaveUserDto(
            user.Username, "Renamed", "Staff", false, [], null!, user.PositionId));
        Assert.Equal(("Renamed", false), (off.DisplayName, off.IsActive));
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(client, "auth/me"));
        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => service.SignInAsync(user.Username, password));
        Assert.Contains("deactivated", refused.Message);

        // The account is turned back on before the reset; the renamed display name survives both
        // updates.
        await users.UpdateUserAsync(user.Id, new SaveUserDto(user.Username, "Renamed", "Staff", true, [], null!, user.PositionId));
        await users.ResetPasswordAsync(user.Id, "reset-pass-3");
        var back = await service.SignInAsync(user.Username, "reset-pass-3");
        Assert.Equal("Renamed", (await back.GetFromJsonAsync<UserDto>("auth/me"))!.DisplayName);
    }

    [Fact]
    public async Task A_staff_member_is_kept_to_the_routes_their_position_allows()
    {
        var (_, waiter, _) = await service.StaffAsync("Waiter");
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(waiter, "products"));
        // The refusal for a waiter carries a message naming the position, not just a 403.
        using var customers = await waiter.GetAsync("customers");
        Assert.Equal(HttpStatusCode.Forbidden, customers.StatusCode);
        Assert.Contains("Waiters can't do this", await customers.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(waiter, "users"));

        var (_, bartender, _) = await service.StaffAsync("Bartender");
        // Bartenders may read customers, but neither position may reach the user list.
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(bartender, "customers"));
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(bartender, "users"));
    }

    [Fact]
    public async Task Positions_are_listed_added_changed_and_removed()
    {
        var positions = new PositionsApiClient(service.Admin);
        var keys = (await positions.GetPermissionsAsync()).Select(p => p.Key).ToList();
        Assert.Contains("DjBooth", keys);
        Assert.Contains("Reports", keys);

        // An unknown permission key is dropped, so only Stock is kept.
        var created = await positions.CreateAsync("Stock taker", ["Stock", "NoSuchThing"]);
        Assert.Equal(new[] { "Stock" }, created.Permissions);
        var changed = await positions.UpdateAsync(created.Id, "Stock counter", ["Stock", "Reports"]);
        Assert.Equal(new[] { "Stock", "Reports" }, changed.Permissions);
        Assert.Contains(await positions.GetPositionsAsync(), p => p.Name == "Stock counter");

        var (user, _, _) = await service.StaffAsync("Stock counter");
        // Deletion is refused while a user holds the position; moving that user to the Admin role
        // with no position lets it go through.
        await Assert.ThrowsAsync<ApiRequestException>(() => positions.DeleteAsync(created.Id));
        await new UsersApiClient(service.Admin).UpdateUserAsync(user.Id, new SaveUserDto(
            user.Username, user.DisplayName, "Admin", true, [], null!));
        await positions.DeleteAsync(created.Id);
        Assert.DoesNotContain(await positions.GetPositionsAsync(), p => p.Id == created.Id);
    }

    [Fact]
    public async Task A_grant_opens_a_guarded_route_until_it_ends()
    {
        // From a day ago to now, in round-trip "o" format, escaped because the text contains
        // colons and may contain a plus sign.
        var period = $"reports/sales-summary?from={Uri.EscapeDataString(DateTimeOffset.UtcNow.AddDays(-1).ToString("o"))}"
                     + $"&to={Uri.EscapeDataString(DateTimeOffset.UtcNow.ToString("o"))}";
        var (user, client, password) = await service.StaffAsync("Bartender");
        // The Bartender position lacks Reports, so the summary is forbidden until a grant adds it.
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(client, period));

        var positions = new PositionsApiClient(service.Admin);
        // The returned grant is running at once.
        var grant = await positions.GrantAsync(user.Id, new GrantRequestDto(["Reports"], "Stocktake", "Owner away", 8, null));
        Assert.True(grant.IsRunning);
        // A grant ends the person's sign-ins; the next one carries it.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(client, "auth/me"));
        // The new session picks up the granted Reports permission, so the summary opens.
        client = await service.SignInAsync(user.Username, password);
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(client, period));

        // Once it has run out, the session is ended and the next sign-in is back to the position.
        await service.DbAsync(async db =>
        {
            // The session's start is moved back an hour and the grant's end back one minute, so
            // the session was started before the grant ran out.
            await db.UserSessions.Where(s => s.UserId == user.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.CreatedAt, DateTimeOffset.UtcNow.AddHours(-1)));
            await db.PermissionGrants.Where(g => g.Id == grant.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ExpiresAt, DateTimeOffset.UtcNow.AddMinutes(-1)));
        });
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(client, "auth/me"));
        // The sessions are deleted from the database, not just refused.
        await service.DbAsync(async db => Assert.False(await db.UserSessions.AnyAsync(s => s.UserId == user.Id)));
        client = await service.SignInAsync(user.Username, password);
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(client, period));

        // A grant with only its permissions given, removed straight away, leaves the next sign-in
        // without Reports.
        var again = await positions.GrantAsync(user.Id, new GrantRequestDto(["Reports"], null, null, null, null));
        await positions.RemoveGrantAsync(user.Id, again.Id);
        client = await service.SignInAsync(user.Username, password);
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(client, period));
    }

    [Fact]
    public async Task A_shop_limited_user_works_only_in_their_shops()
    {
        var shops = new ShopsApiClient(service.Admin);
        // The staff member below is limited to this one shop.
        var mine = await shops.CreateShopAsync(new SaveShopDto("S1", "Town branch", "Cairo Road", "0977000001", true));
        var (_, client, _) = await service.StaffAsync("Bartender", mine.Id);

        // The X-Shop-Id header picks the shop a request works in; with it the customers route
        // opens.
        client.DefaultRequestHeaders.Add("X-Shop-Id", mine.Id.ToString());
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(client, "customers"));
        client.DefaultRequestHeaders.Remove("X-Shop-Id");
        // With no header the request is refused, with a message that names the shop rule.
        using var main = await client.GetAsync("customers");
        Assert.Equal(HttpStatusCode.Forbidden, main.StatusCode);
        Assert.Contains("not allowed to work in this shop", await main.Content.ReadAsStringAsync());
        // An id of no existing shop is refused too.
        client.DefaultRequestHeaders.Add("X-Shop-Id", Guid.NewGuid().ToString());
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(client, "customers"));
    }

    [Fact]
    public async Task The_owner_links_a_phone_and_removes_it()
    {
        var phoneLink = new PhoneLinkApiClient(service.Admin);
        // With the address cleared, a link cannot be made, and the error asks for the address
        // first.
        await phoneLink.SaveAddressAsync("");
        var noAddress = await Assert.ThrowsAsync<ApiRequestException>(() => phoneLink.CreateAsync());
        Assert.Contains("First enter and save the address", noAddress.Message);
        await phoneLink.SaveAddressAsync("https://shop.example/");
        // The trailing slash is trimmed when the address is saved.
        Assert.Equal("https://shop.example", (await phoneLink.GetAsync()).PhoneAddress);

        var link = await phoneLink.CreateAsync();
        // The code is six characters long and is repeated as the c parameter of the QR text,
        // before the t ticket.
        Assert.Equal(6, link.Code.Length);
        Assert.StartsWith($"daltano://link?c={link.Code}&t=", link.QrText);
        // Gate is taken because the hub stub's state can be changed by requests on other threads.
        lock (HubState.Gate)
            Assert.Contains(HubState.Installations.Values, i => i.LinkCodes.ContainsKey(link.Code));

        var phone = await SignInPhoneAsync(link.QrText, "Owner's phone");
        // A phone linked from the admin's page signs in as the admin.
        Assert.True(phone.User.IsAdmin);
        var linked = Assert.Single((await phoneLink.GetAsync()).Phones, p => p.DeviceName == "Owner's phone");
        // A ticket works once.
        await Assert.ThrowsAsync<ApiRequestException>(() => SignInPhoneAsync(link.QrText, "Another phone"));

        var phoneClient = service.Caller(phone.Token);
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(phoneClient, "auth/me"));
        // Removing the phone ends its session, so its token gets 401 afterwards.
        await phoneLink.RemovePhoneAsync(linked.Id);
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(phoneClient, "auth/me"));
    }

    [Fact]
    public async Task A_staff_member_gets_a_ticket_for_their_own_phone()
    {
        await new PhoneLinkApiClient(service.Admin).SaveAddressAsync("https://shop.example");
        var users = new UsersApiClient(service.Admin);
        var (waiter, _, _) = await service.StaffAsync("Waiter");

        var link = await users.CreateStaffPhoneLinkAsync(waiter.Id);
        // A staff link has an empty code; the QR text carries only the ticket.
        Assert.Equal("", link.Code);
        var phone = await SignInPhoneAsync(link.QrText, "Waiter phone");
        Assert.Equal(waiter.Id, phone.User.Id);
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(service.Caller(phone.Token), "bar/tables"));

        // A staff phone link for the admin's own account is refused.
        await Assert.ThrowsAsync<ApiRequestException>(() => users.CreateStaffPhoneLinkAsync(service.Login.User.Id));
    }

    [Fact]
    public async Task Remote_access_is_asked_of_the_hub_and_switched_off()
    {
        var phoneLink = new PhoneLinkApiClient(service.Admin);
        var state = await phoneLink.GetRemoteAccessAsync();
        // The remote-access program is not installed in this test run.
        Assert.False(state.ProgramInstalled);

        // The hub hands out the token; the tunnel program itself is only set up on Windows.
        var fromHub = await phoneLink.RemoteAccessFromDaltanoAsync();
        // The hub gives the token but nothing is running; the hub stub keeps the token it handed
        // out.
        Assert.False(fromHub.Running);
        lock (HubState.Gate)
            Assert.Contains(HubState.Installations.Values, i => i.RemoteToken != null);

        // An empty token is refused, and so is an address that is not https.
        await Assert.ThrowsAsync<ApiRequestException>(() => phoneLink.TurnOnRemoteAccessAsync("", "https://shop.example"));
        await Assert.ThrowsAsync<ApiRequestException>(() => phoneLink.TurnOnRemoteAccessAsync("token", "http://shop.example"));

        await phoneLink.SaveAddressAsync("https://shop.example");
        var off = await phoneLink.TurnOffRemoteAccessAsync();
        // Turning remote access off clears the phone address and returns a fixed message.
        Assert.Equal(("", "Remote access is off."), (off.PhoneAddress, off.Message));
        // The address may come back as null or as empty, so both are treated as empty.
        Assert.Equal("", (await phoneLink.GetAsync()).PhoneAddress ?? "");
    }

    /// <summary>
    /// Looked up from the hub stub's services on each use, so every read sees that host's single
    /// state object.
    /// </summary>
    private ZalveRex.Stubs.Hub.HubState HubState => service.Hub.Services.GetRequiredService<ZalveRex.Stubs.Hub.HubState>();

    /// <summary>What a phone does with the scanned QR text: its ticket to POST /auth/device.</summary>
    private async Task<LoginResultDto> SignInPhoneAsync(string qrText, string deviceName)
    {
        // Takes the text after the first "t=" up to the next '&' and unescapes it;
        // "…&t=ab%2Bc&x=1" gives "ab+c".
        var ticket = Uri.UnescapeDataString(qrText.Split("t=")[1].Split('&')[0]);
        return await ApiJson.PostAsync<LoginResultDto>(service.Caller(), "auth/device", new { ticket, deviceName });
    }
}
