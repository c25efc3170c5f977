/*
 * A smoke test of the fixture: the health reply to an unsigned client, the setup and admin sign-in
 * the fixture recorded, that the service now reports users, and that a wrong password is refused.
 */
using System.Net.Http.Json;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>The service starts on a new database; setup, the first admin and sign-in work.</summary>
public class StartTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task A_new_database_is_set_up_and_the_owner_signs_in()
    {
        // The health reply is read as a loose dictionary and checked by its status key.
        var health = await service.NewClient().GetFromJsonAsync<Dictionary<string, object?>>("health");
        Assert.Equal("Healthy", health!["status"]?.ToString());

        Assert.True(service.Setup.IsConfigured);
        Assert.Equal("Test Shop", service.Setup.BusinessName);
        Assert.Equal(ServiceFixture.AdminUser, service.Login.User.Username);
        Assert.True(service.Login.User.IsAdmin);

        var auth = new AuthApiClient(service.NewClient());
        Assert.True((await auth.GetStatusAsync()).HasUsers);
        await Assert.ThrowsAsync<ApiRequestException>(() => auth.LoginAsync(ServiceFixture.AdminUser, "wrong-password"));
    }
}
