using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Tests;

/// <summary>Mobile money through the built-in practice provider (no network).</summary>
public class MobileMoneyTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private MobileMoneyApiClient Money => new(service.Admin);

    private async Task SwitchOnAsync()
    {
        var settings = await Money.SaveSettingsAsync("Practice", true, null, null, false);
        Assert.True(settings.Enabled && settings.IsPractice && !settings.HasKey);
    }

    /// <summary>Follows a request the way the till's waiting screen does, until it settles.</summary>
    private async Task<MobileMoneyRequestDto> FollowAsync(MobileMoneyRequestDto request)
    {
        for (var i = 0; i < 30 && request.IsPending; i++)
        {
            await Task.Delay(500);
            request = await Money.GetAsync(request.Id);
        }
        return request;
    }

    [Fact]
    public async Task A_practice_request_is_paid_after_a_wait_and_taken_as_the_sales_payment()
    {
        // A new installation has the practice provider, switched off.
        var before = await Money.GetAvailabilityAsync();
        Assert.True(before.IsPractice && before.IsTestMode);
        await SwitchOnAsync();
        Assert.True((await Money.GetAvailabilityAsync()).Enabled);

        // Cancelled while the customer's phone still shows the prompt.
        var other = await Money.StartAsync("0977777777", 12m);
        Assert.Equal("Cancelled", (await Money.CancelAsync(other.Id)).Status);

        // The till's payment step asks the customer's phone, waits for the PIN, then completes the sale.
        var product = await Shop.ProductAsync(service.Admin, 45m, 3);
        var sales = new SalesApiClient(service.Admin);
        SaleDto? sale = null;
        var step = new PaymentViewModel(45m, [CustomerOption.WalkIn], CustomerOption.WalkIn, (customerId, payments) =>
            sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 1, 0)], payments, customerId))) { MobileMoney = Money, MobileMoneyIsPractice = true };
        step.Completed += s => sale = s;
        step.Method = PaymentMethods.MobileMoney;
        step.CustomerPhone = "+260 96 123 4567";
        step.RequestMobileMoneyCommand.Execute(null);
        Assert.True(step.IsWaitingForPin);
        while (step.IsWaitingForPin) await Task.Delay(100);
        var paid = Assert.Single(step.Payments);
        Assert.Equal(0m, step.Remaining);
        var request = await Money.GetAsync(paid.MobileMoneyRequestId!.Value);
        Assert.Equal(("0961234567", "MTN", "Successful"), (request.Phone, request.Network, request.Status));

        step.CompleteCommand.Execute(null);
        while (step.IsBusy) await Task.Delay(20);
        Assert.True(sale is not null, step.StatusMessage);
        Assert.StartsWith("PRACTICE-", Assert.Single(sale.Payments).Reference);
        Assert.Equal("Paid", sale.PaymentStatus);

        var payment = new PaymentDto(PaymentMethods.MobileMoney, 45m, null, MobileMoneyRequestId: request.Id);
        // The same payment cannot pay a second sale.
        var again = await Assert.ThrowsAsync<ApiRequestException>(() =>
            sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 1, 0)], [payment])));
        Assert.Contains(again.Errors, e => e.Contains("already used"));
    }

    [Fact]
    public async Task A_practice_number_that_fails_is_not_taken_as_a_payment()
    {
        await SwitchOnAsync();
        var product = await Shop.ProductAsync(service.Admin, 30m, 3);
        var started = await Money.StartAsync("0972222222", 30m);
        var payment = new PaymentDto(PaymentMethods.MobileMoney, 30m, null, MobileMoneyRequestId: started.Id);
        var sales = new SalesApiClient(service.Admin);

        // Not yet through, then failed: neither pays the sale.
        await Assert.ThrowsAsync<ApiRequestException>(() => sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 1, 0)], [payment])));
        var failed = await FollowAsync(started);
        Assert.Equal(("Failed", "Wrong PIN."), (failed.Status, failed.Message));
        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 1, 0)], [payment])));
        Assert.Contains(refused.Errors, e => e.Contains("has not gone through"));
        Assert.Equal(3m, await Shop.OnHandAsync(service.Admin, product.Id));
    }
}
