/*
 * Integration tests for customers through the admin client. They add and update customers, and
 * take account payments, which are shared out over the customer's credit sales. Balances are read
 * back through the customer search.
 */
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Customers, their balances and account payments.</summary>
public class CustomersTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private CustomersApiClient Customers => new(service.Admin);

    [Fact]
    public async Task A_customer_is_added_found_and_updated()
    {
        var added = await Customers.CreateCustomerAsync(new SaveCustomerDto("Chanda Phiri", "0966 111 222", null, null, true));
        Assert.True(added.IsActive);
        Assert.Equal(0m, added.Balance);

        var updated = await Customers.UpdateCustomerAsync(added.Id, new SaveCustomerDto("Chanda Banda", "0966 111 222", "c@b.zm", "pays Fridays", false));
        Assert.False(updated.IsActive);

        // Two search words together match one customer, by part of the name and part of the phone
        // number.
        var found = Assert.Single(await Customers.GetCustomersAsync("banda 111"));
        Assert.Equal(("Chanda Banda", "c@b.zm"), (found.Name, found.Email));
    }

    [Fact]
    public async Task An_account_payment_goes_to_the_oldest_open_sales_first()
    {
        var product = await Shop.ProductAsync(service.Admin, 10m, 20);
        var customer = await Shop.CustomerAsync(service.Admin, "Tembo");
        var sales = new SalesApiClient(service.Admin);
        // Each sale is 5 × 10 = 50 with 10 paid in cash, leaving 40 owed; two such sales give the
        // 80 balance.
        var older = await sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 5, 0)], [Shop.Cash(10m)], customer.Id));
        var newer = await sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 5, 0)], [Shop.Cash(10m)], customer.Id));
        Assert.Equal(80m, (await Customers.GetCustomersAsync(customer.Name)).Single().Balance);

        // More than is owed is refused.
        var over = await Assert.ThrowsAsync<ApiRequestException>(() => Customers.ReceivePaymentAsync(customer.Id, Shop.Cash(80.01m)));
        Assert.Contains("cannot be more", over.Message);

        var result = await Customers.ReceivePaymentAsync(customer.Id, new PaymentDto(PaymentMethods.Card, 50m, "slip 9"));

        Assert.Equal((80m, 30m), (result.BalanceBefore, result.BalanceAfter));
        // The 50 pays the older sale's 40 in full, and the remaining 10 brings the newer sale from
        // 40 down to 30.
        Assert.Equal([(older.Id, 40m, 0m), (newer.Id, 10m, 30m)], result.Allocations.Select(a => (a.SaleId, a.Amount, a.BalanceAfter)));
        Assert.Equal(30m, (await Customers.GetCustomersAsync(customer.Name)).Single().Balance);
        Assert.Equal("Paid", (await sales.GetSaleAsync(older.Id))!.PaymentStatus);
    }
}
