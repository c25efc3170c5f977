/*
 * Creates quotations through the API and checks how they are priced, searched for and opened, then
 * checks the validation rules that refuse a bad quotation. Both tests share one ServiceFixture, so
 * each test creates its own products and customers.
 */
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Quotations (on for a supermarket by default).</summary>
public class QuotationsTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private QuotationsApiClient Quotations => new(service.Admin);

    [Fact]
    public async Task The_basket_is_saved_as_a_priced_quotation_found_by_number_or_customer_and_opened()
    {
        // The cement is priced 116, with a 16% tax and a 5% discount cap. Ten at 116 is 1160, and
        // the discount of 58 is exactly 5% of that, leaving a line total of 1102.
        var vat = await new TaxCategoriesApiClient(service.Admin).CreateAsync(new SaveTaxCategoryDto("VAT Q", 16, true));
        var cement = await Shop.ProductAsync(service.Admin, 116m, maxDiscount: 5, taxId: vat!.Id);
        var nails = await Shop.ProductAsync(service.Admin, 2.5m);

        var quote = await Quotations.CreateAsync(new CreateQuotationDto(null, "Lungu Builders", "Plot 12, Chilenje", "0955 100 200", "Delivery extra", 30,
            [new QuotationLineDto(cement.Id, 10, 58m), new QuotationLineDto(nails.Id, 100, 0)]));

        Assert.True(quote.Number > 0);
        // The subtotal 1410 is 1160 + 100 × 2.5, and the total 1352 is 1410 − 58. The tax 152 is
        // 1102 × 16 / 116, taken from the cement line alone, because the nails were created with
        // no tax category.
        Assert.Equal((1410m, 58m, 1352m, 152m), (quote.Subtotal, quote.DiscountTotal, quote.Total, quote.TaxTotal));
        Assert.Equal(30, (quote.ValidUntil - quote.CreatedAt).Days);
        Assert.Equal(1102m, quote.Lines[0].LineTotal);

        // A customer on file gives the quotation their name.
        var customer = await Shop.CustomerAsync(service.Admin, "Lungu");
        var forCustomer = await Quotations.CreateAsync(new CreateQuotationDto(customer.Id, null, null, null, null, 14, [new QuotationLineDto(nails.Id, 4, 0)]));
        Assert.Equal(customer.Name, forCustomer.CustomerName);

        // "#" followed by a number finds only that quotation. The lower-case "lungu" matches both
        // quotations, the newer one first.
        Assert.Equal([quote.Id], (await Quotations.GetAsync($"#{quote.Number}")).Select(q => q.Id));
        Assert.Equal([forCustomer.Id, quote.Id], (await Quotations.GetAsync("lungu")).Select(q => q.Id));
        var opened = await Quotations.GetByIdAsync(quote.Id);
        Assert.Equal(("Lungu Builders", "Plot 12, Chilenje", 2), (opened.CustomerName, opened.CustomerAddress, opened.Lines.Count));
        Assert.Equal(quote.Total, opened.Total);
    }

    [Fact]
    public async Task A_quotation_needs_a_validity_of_1_to_365_days_lines_and_a_customer()
    {
        var product = await Shop.ProductAsync(service.Admin, 10m);
        async Task<string> Refused(CreateQuotationDto q) =>
            (await Assert.ThrowsAsync<ApiRequestException>(() => Quotations.CreateAsync(q))).Message;
        var good = new CreateQuotationDto(null, "Banda", null, null, null, 14, [new QuotationLineDto(product.Id, 1, 0)]);

        // Validity of 0 or 366 days falls outside 1–365 and is refused, while 365 itself is
        // accepted below. A customer name of only a space counts as no customer.
        Assert.Contains("between 1 and 365", await Refused(good with { ValidDays = 0 }));
        Assert.Contains("between 1 and 365", await Refused(good with { ValidDays = 366 }));
        Assert.Contains("at least one item", await Refused(good with { Lines = [] }));
        Assert.Contains("customer", await Refused(good with { CustomerName = " " }));
        // A product created without a discount cap refuses any discount, even a discount of 1.
        Assert.Contains("No discount", await Refused(good with { Lines = [new QuotationLineDto(product.Id, 1, 1m)] }));
        var longest = await Quotations.CreateAsync(good with { ValidDays = 365 });
        Assert.Equal(365, (longest.ValidUntil - longest.CreatedAt).Days);
    }
}
