/*
 * Drives the sales API through the same client classes the desktop till uses, against one service
 * per test class from ServiceFixture. Shop makes throwaway products and customers whose SKU and
 * name carry a random suffix, so tests sharing the one database never collide, and gives stock
 * only through a GoodsReceived movement. SalesTests checks totals, tax, change and stock after a
 * checkout run through PaymentViewModel, a repeated client sale id, a sale on account paid off
 * later, and the rules that refuse a sale.
 */
using System.Net;
using System.Net.Http.Json;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Tests;

/// <summary>Products with stock and customers for the selling and buying tests.</summary>
internal static class Shop
{
    public static async Task<ProductDto> ProductAsync(HttpClient http, decimal price, decimal stock = 0,
        decimal? maxDiscount = null, Guid? taxId = null, decimal? reorderLevel = null)
    {
        // T plus the first eight hex digits of a new Guid, so each call gets its own SKU in the
        // shared database.
        var sku = "T" + Guid.NewGuid().ToString("N")[..8];
        var product = await new ProductsApiClient(http).CreateProductAsync(new CreateProductDto(
            sku, "Item " + sku, "", price, maxDiscount, reorderLevel, false, null, taxId, null!));
        // A stock of zero or less records no movement, so the product starts with nothing on hand.
        if (stock > 0)
            await new InventoryApiClient(http).RecordMovementAsync(product.Id, "GoodsReceived", stock, null);
        return product;
    }

    /// <summary>
    /// Reads the whole inventory list and picks this product's row; Single throws if there is no
    /// such row or more than one.
    /// </summary>
    public static async Task<decimal> OnHandAsync(HttpClient http, Guid productId) =>
        (await new InventoryApiClient(http).GetInventoryAsync(null)).Single(i => i.ProductId == productId).OnHand;

    /// <summary>
    /// A six-digit random suffix keeps customer names distinct across tests.
    /// </summary>
    public static Task<CustomerDto> CustomerAsync(HttpClient http, string name = "Mwansa") =>
        new CustomersApiClient(http).CreateCustomerAsync(new SaveCustomerDto(
            name + " " + Guid.NewGuid().ToString("N")[..6], "0977000111", null, null, true));

    /// <summary>
    /// Only the customer, lines and payments are set; the other two arguments stay null.
    /// </summary>
    public static CreateSaleDto Sale(IEnumerable<SaleLineDto> lines, IEnumerable<PaymentDto> payments, Guid? customerId = null) =>
        new(customerId, null, lines.ToList(), payments.ToList(), null);

    public static PaymentDto Cash(decimal amount) => new(PaymentMethods.Cash, amount, null);
}

/// <summary>Ringing up sales, the history, paying what a sale owes.</summary>
public class SalesTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private SalesApiClient Sales => new(service.Admin);

    /// <summary>The till's payment step, completing the cart through SalesApiClient as SalesViewModel does.</summary>
    private async Task<(PaymentViewModel Step, SaleDto Sale)> CheckoutAsync(IReadOnlyList<CartLine> cart, CustomerOption customer, Action<PaymentViewModel> pay)
    {
        // Set by the Completed handler; stays null if the service refuses the sale.
        SaleDto? sale = null;
        // The cart total is what the payment step shows; the callback turns each cart line into a
        // SaleLineDto and posts it with whatever payments the step gathered.
        var step = new PaymentViewModel(cart.Sum(l => l.LineTotal), [customer], customer, (customerId, payments) =>
            Sales.CreateSaleAsync(new CreateSaleDto(customerId, null, cart.Select(l => new SaleLineDto(l.ProductId, l.Quantity, l.Discount)).ToList(), payments, null)));
        step.Completed += s => sale = s;
        pay(step);
        // The command runs the send in the background, so the loop polls IsBusy every 20 ms until
        // it ends; on failure StatusMessage becomes the assertion's text.
        step.CompleteCommand.Execute(null);
        while (step.IsBusy) await Task.Delay(20);
        Assert.True(sale is not null, step.StatusMessage);
        return (step, sale!);
    }

    /// <summary>
    /// Copies the product's price, tax rate, discount limit, stock and reorder level into a till
    /// cart line, then sets the quantity and the discount amount.
    /// </summary>
    private static CartLine Line(ProductDto p, decimal quantity, decimal discount = 0) =>
        new(p.Id, p.Sku, p.Name, p.UnitPrice, p.IsService, p.TaxRate, p.MaxDiscountPercent, p.OnHand, p.ReorderLevel) { Quantity = quantity, Discount = discount };

    [Fact]
    public async Task A_sale_is_priced_by_the_service_takes_stock_and_gets_a_receipt_number()
    {
        // A random four-digit suffix gives a fresh 16% tax category each run.
        var vat = await new TaxCategoriesApiClient(service.Admin).CreateAsync(new SaveTaxCategoryDto("VAT " + Guid.NewGuid().ToString("N")[..4], 16, true));
        var taxed = await Shop.ProductAsync(service.Admin, 116m, 10, maxDiscount: 10, taxId: vat!.Id);
        var plain = await Shop.ProductAsync(service.Admin, 20m, 10);

        // Split: card for part, then a K 300 cash note; the client sends only what is due in cash.
        var (step, sale) = await CheckoutAsync([Line(taxed, 2, 11.6m), Line(plain, 3)], CustomerOption.WalkIn, p =>
        {
            p.Method = PaymentMethods.Card; p.AmountText = "80.40"; p.Reference = "VISA-1"; p.AddPaymentCommand.Execute(null);
            p.Method = PaymentMethods.Cash; p.AmountText = "300"; p.AddPaymentCommand.Execute(null);
        });

        // Worked through: 116 × 2 = 232, less 11.60 (5%, inside the 10% limit) = 220.40, plus 20 ×
        // 3 = 60 gives 280.40. The card pays 80.40, so 200 is due in cash, and the 300 tendered
        // leaves 100 change.
        Assert.Equal(100m, step.Change);
        Assert.True(sale.Number > 0);
        Assert.Equal(step.Total, sale.Total);
        Assert.Equal((292m, 11.6m, 280.4m, 30.4m), (sale.Subtotal, sale.DiscountTotal, sale.Total, sale.TaxTotal)); // 220.40 holds 16% = 30.40
        Assert.Equal((0m, "Paid"), (sale.Balance, sale.PaymentStatus));
        Assert.Equal([("Card", 80.4m), ("Cash", 200m)], sale.Payments.Select(p => (p.Method, p.Amount)));
        // Stock falls by the quantities sold: 10 − 2 and 10 − 3.
        Assert.Equal(8m, await Shop.OnHandAsync(service.Admin, taxed.Id));
        Assert.Equal(7m, await Shop.OnHandAsync(service.Admin, plain.Id));
    }

    [Fact]
    public async Task A_sale_sent_again_with_the_same_client_sale_id_is_taken_once()
    {
        var product = await Shop.ProductAsync(service.Admin, 10m, 5);
        // An anonymous object is posted straight to the endpoint so the same clientSaleId goes out
        // twice unchanged; the JSON names are written as given.
        var body = new { lines = new[] { new { productId = product.Id, quantity = 1, discount = 0 } },
            payments = new[] { Shop.Cash(10m) }, clientSaleId = Guid.NewGuid() };

        var first = await (await service.Admin.PostAsJsonAsync("sales", body)).Content.ReadFromJsonAsync<SaleDto>();
        // The repeat must succeed and hand back the first sale's id, and stock drops by one only.
        var again = await service.Admin.PostAsJsonAsync("sales", body);

        Assert.True(again.IsSuccessStatusCode);
        Assert.Equal(first!.Id, (await again.Content.ReadFromJsonAsync<SaleDto>())!.Id);
        Assert.Equal(4m, await Shop.OnHandAsync(service.Admin, product.Id));
    }

    [Fact]
    public async Task A_sale_on_account_is_found_in_the_history_and_paid_off_later()
    {
        var product = await Shop.ProductAsync(service.Admin, 50m, 5);
        var customer = await Shop.CustomerAsync(service.Admin);

        // K 30 in cash, the rest on the customer's account.
        var (_, sale) = await CheckoutAsync([Line(product, 2)], new CustomerOption(customer.Id, customer.Name), p =>
        {
            p.AmountText = "30"; p.AddPaymentCommand.Execute(null);
            p.SelectMethodCommand.Execute(PaymentMethods.Account);
        });
        // 2 × 50 = 100, less the 30 in cash, leaves a balance of 70, which makes the status
        // PartlyPaid.
        Assert.Equal(70m, sale.Balance);
        Assert.Equal("PartlyPaid", sale.PaymentStatus);

        // The sale is found by its receipt number and by id, and the unpaid-only filter for this
        // customer returns just this sale.
        Assert.Equal(sale.Id, (await Sales.GetSaleByNumberAsync(sale.Number))!.Id);
        Assert.Equal(customer.Name, (await Sales.GetSaleAsync(sale.Id))!.CustomerName);
        var unpaid = await Sales.GetSalesAsync(customer.Id, unpaidOnly: true);
        Assert.Equal(70m, Assert.Single(unpaid!).Balance);

        // A 70 card payment clears the balance, so the sale leaves the unpaid list but stays in
        // the full history with a balance of 0.
        var paid = await Sales.AddPaymentAsync(sale.Id, new PaymentDto(PaymentMethods.Card, 70m, null));
        Assert.Equal("Paid", paid.PaymentStatus);
        Assert.Empty((await Sales.GetSalesAsync(customer.Id, unpaidOnly: true))!);
        Assert.Contains((await Sales.GetSalesAsync())!, s => s.Id == sale.Id && s.Balance == 0);

        // Nothing is owed any more.
        var paidUp = await Assert.ThrowsAsync<ApiRequestException>(() => Sales.AddPaymentAsync(sale.Id, Shop.Cash(1m)));
        Assert.Contains("already fully paid", paidUp.Message);
    }

    [Fact]
    public async Task A_sale_is_refused_when_it_breaks_a_rule()
    {
        // One in stock at 40, and no discount limit given.
        var product = await Shop.ProductAsync(service.Admin, 40m, 1);
        // Joins every error text the service returned, so each check can look for its own phrase.
        async Task<string> Refused(CreateSaleDto sale) =>
            string.Join(" ", (await Assert.ThrowsAsync<ApiRequestException>(() => Sales.CreateSaleAsync(sale))).Errors);

        Assert.Contains("at least one", await Refused(Shop.Sale([], [Shop.Cash(1m)])));
        // Short of the total without a customer to owe it; more than the total.
        Assert.Contains("customer", await Refused(Shop.Sale([new SaleLineDto(product.Id, 1, 0)], [Shop.Cash(39m)])));
        Assert.Contains("more than the sale total", await Refused(Shop.Sale([new SaleLineDto(product.Id, 1, 0)], [Shop.Cash(41m)])));
        // The product was made without a discount limit, so even 1 off is refused; 39 then matches
        // the discounted total.
        Assert.Contains("No discount", await Refused(Shop.Sale([new SaleLineDto(product.Id, 1, 1m)], [Shop.Cash(39m)])));
        // None of the refused sales took stock.
        Assert.Equal(1m, await Shop.OnHandAsync(service.Admin, product.Id));
    }
}
