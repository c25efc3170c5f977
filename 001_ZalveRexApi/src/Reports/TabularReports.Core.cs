using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Reports;

/// <summary>
/// The tabular reports catalog: a list of reports, and each one as a table that can then be printed,
/// saved as a PDF, or saved as a CSV spreadsheet.
///
/// Every figure here is read straight from the database. Money is in kwacha.
/// </summary>
public static partial class TabularReports
{
    public static readonly IReadOnlyList<ReportInfo> Catalog = new[]
    {
        new ReportInfo("cash-flow", "Cash flow",
            "Money received per day, by payment method.", true),
        new ReportInfo("payments", "Payments",
            "Every payment received, with method and reference.", true),
        new ReportInfo("credit-details", "Credit details",
            "Unpaid and part-paid sales on account, by customer.", false),
        new ReportInfo("sales-by-product", "Sales by product",
            "Quantity, discount, tax and value per product, grouped by category with subtotals.", true,
            Filters: new[] { "category" }),
        new ReportInfo("sales-by-user", "Sales by user",
            "Sales, discounts and money taken per user (cashier).", true),
        new ReportInfo("sales-by-customer", "Sales by customer",
            "Sales, payments and balances per customer.", true),
        new ReportInfo("inventory-movement", "Inventory difference",
            "Opening stock, received, sold, adjusted and closing stock per product.", true,
            Filters: new[] { "category" }),
        new ReportInfo("stock-movement", "Stock movement",
            "Every stock movement with its reason (purchase, breakage, sale...).", true,
            Filters: new[] { "category", "reason" }),
        new ReportInfo("product-list", "Product list",
            "All products with price, tax, discount limit and stock.", false,
            Filters: new[] { "category" }),
        new ReportInfo("purchases", "Purchases",
            "Stock bought per supplier, with what was paid and what we still owe.", true),
        new ReportInfo("supplier-payments", "Supplier payments",
            "Every payment made to suppliers, with method and reference.", true),
        new ReportInfo("supplier-balances", "Supplier balances",
            "Unpaid and part-paid purchases, by supplier (what we owe).", false),
        new ReportInfo("giveaways", "Giveaways",
            "Bars: free drinks claimed in giveaways (\"the first 10 get a free Mosi\"), per " +
            "night, and what they're worth.", true),
        new ReportInfo("performer-tips", "DJ and performer tips",
            "Bars: tips for the DJ and the performers you book, per night: with the bill or " +
            "straight to them, and what the bar still owes them.", true),
        new ReportInfo("regulars", "Regulars",
            "Bars: customers by their bar code: visits, spending and rewards given. Anonymous: " +
            "codes only.", true),
        new ReportInfo("left-unpaid", "Left without paying",
            "Bars: tabs where the customer left without paying, with who served them and what " +
            "happened.", true),
        new ReportInfo("turnover-tax", "Turnover tax",
            "Sales less returns per month, and the turnover tax to pay ZRA.", true),
        new ReportInfo("product-labels", "Product labels",
            "Barcode labels for products, 24 per A4 sheet.", false,
            Filters: new[] { "category" }, ClientRendered: true),
    };

    public static IEndpointRouteBuilder MapTabularReportEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/reports/catalog", () => Results.Ok(Catalog))
            .RequireAuthorization(AuthPolicies.Permission("Reports"));

        app.MapGet("/reports/table/{key}", HandleRun)
            .RequireAuthorization(AuthPolicies.Permission("Reports"));

        return app;
    }

    private static async Task<ReportTable> RunAsync(string key, DaltanoDbContext db,
        ReportInfo info, Period period, CancellationToken cancellationToken)
    {
        // Any key not listed here, including "product-labels", falls through to the product list.
        // Only keys found in Catalog get this far.
        return key switch
        {
            "cash-flow" => await Payments(info, period, db, cancellationToken),
            "payments" => await PaymentTypesAsync(db, info, period, cancellationToken),
            "credit-details" => await DebtorAgeingAsync(info, period, db, cancellationToken),
            "sales-by-product" => await SalesByProductByMonth(db, period, info, cancellationToken),
            "sales-by-customer" => await SalesPerCustomerAsync(db, info, period, cancellationToken),
            "sales-by-user" => await MoneyTakenByUser(db, period, info, cancellationToken),
            "inventory-movement" => await StockMovementSummary(info, period, db, cancellationToken),
            "stock-movement" => await StockMovementsAsync(db, period, info, cancellationToken),
            "purchases" => await Purchases(db, info, period, cancellationToken),
            "supplier-payments" => await SupplierPayments(db, period, info, cancellationToken),
            "supplier-balances" => await OwedToSuppliers(db, info, period, cancellationToken),
            "turnover-tax" => await MonthlyTurnoverTax(db, period, info, cancellationToken),
            "left-unpaid" => await LeftUnpaidDrinksTable(db, period, info, cancellationToken),
            "giveaways" => await GiveawaysAsync(db, info, period, cancellationToken),
            "regulars" => await Regulars(db, period, info, cancellationToken),
            "performer-tips" => await TotalTips(info, period, db, cancellationToken),
            _ => await ProductInventory(info, period, db, cancellationToken),
        };
    }

    // ---------------------------------------------------------------------
    // grouped by shop
    // ---------------------------------------------------------------------

    private static ReportTable GroupByShop(ReportTable overall,
        List<(string Name, ReportTable Table)> parts)
    {
        var width = overall.Columns.Count;
        var all = new List<ReportRow>();

        foreach (var part in parts)
        {
            // This repeats the check made by the caller, so a part holding only its total row is
            // also skipped when the method is called some other way.
            if (!part.Table.Rows.Any(r => r.Style != "total")) continue;

            var heading = new string[width];
            Array.Fill(heading, "");
            heading[0] = "SHOP: " + part.Name.ToUpperInvariant();
            all.Add(new ReportRow(heading, "group"));
            foreach (var row in part.Table.Rows)
            {
                if (row.Style == "total")
                {
                    var cells = row.Cells.ToArray();
                    // An empty first cell in a total row becomes "<shop> total". A filled one gets
                    // the shop name as a prefix, so "Grand total" reads "Bar A: Grand total".
                    cells[0] = cells[0].Length == 0 ? part.Name + " total" : part.Name + ": " + cells[0];
                    all.Add(new ReportRow(cells, "subtotal"));
                }
                else
                {
                    all.Add(row);
                }
            }
        }

        // Every total row of the overall run is carried over, because some reports have more than
        // one (cash flow has a "Total received" row and then one row per method).
        all.AddRange(overall.Rows.Where(r => r.Style == "total")
            .Select(r => new ReportRow(r.Cells, "group")));

        return overall with
        {
            Rows = all,
            Notes = overall.Notes.Concat(new[] { "Grouped by shop: each shop's figures with a subtotal, then the total for all shops." }).ToArray(),
        };
    }

    // ---------------------------------------------------------------------
    // formatting
    // ---------------------------------------------------------------------

    private static readonly System.Globalization.CultureInfo Invariant =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Amounts are always shown with two decimals and a thousands separator in the invariant
    /// culture, so 1234.5 becomes "K 1,234.50".
    /// </summary>
    private static string K(decimal amount) => "K " + amount.ToString("N2", Invariant);

    /// <summary>
    /// Quantities show up to three decimals with trailing zeros dropped: 2.500 becomes "2.5" and 3
    /// becomes "3".
    /// </summary>
    private static string Q(decimal quantity) => quantity.ToString("0.###", Invariant);

    private static ReportColumn L(string header, float width = 1) => new(header, "left", width);
    private static ReportColumn R(string header, float width = 1) => new(header, "right", width);

    private static ReportTable Table(ReportInfo info, Period period,
        ReportColumn[] columns, List<ReportRow> rows, params string[] notes)
        => new(info.Key, info.Title, period.Describe(), columns, rows, notes);

    public sealed partial record Period(DateTimeOffset? From, DateTimeOffset? To, TimeSpan Offset,
        Guid? CategoryId = null, Guid? ProductId = null, string? ReasonCode = null,
        string FilterText = "", bool AllShops = true, Guid? ShopId = null)
    {
        /// <summary>
        /// These throw when From or To is missing. Every report that filters by date therefore
        /// needs both query values, even those listed as not using a period.
        /// </summary>
        public DateTimeOffset FromUtc => From!.Value.ToUniversalTime();
        public DateTimeOffset ToUtc => To!.Value.ToUniversalTime();

        public string Local(DateTimeOffset value, string format = "yyyy-MM-dd HH:mm")
            => value.ToOffset(Offset).ToString(format, Invariant);

        public string Describe()
        {
            var period = From is { } f && To is { } t
                ? $"{f.ToString("yyyy-MM-dd", Invariant)} to {t.AddTicks(-1).ToString("yyyy-MM-dd", Invariant)}"
                : $"As at {Local(DateTimeOffset.UtcNow, "yyyy-MM-dd HH:mm")}";
            return period + (FilterText.Length > 0 ? "   |   " + FilterText : "");
        }

        /// <summary>
        /// A null product or category filter lets everything through. A set CategoryId leaves out
        /// products that have no category.
        /// </summary>
        public bool Includes(Guid productId, Guid? categoryId)
        {
            if (ProductId is not null && ProductId != productId) return false;
            if (CategoryId is not null && CategoryId != categoryId) return false;
            return true;
        }
    }

    private static string MethodName(PaymentMethod method) =>
        method == PaymentMethod.MobileMoney ? "Mobile money" : method.ToString();

    internal static string GiveawayName(string note)
    {
        // The note must start with "Giveaway: ", which the query makes sure of. The name runs up
        // to the first ';', so "Giveaway: Mosi ; sent straight to fridge" gives "Mosi".
        return note.Substring("Giveaway: ".Length).Split(';')[0].Trim();
    }

    /// <summary>
    /// A plain substring test: any note holding "sent straight to" counts, whatever comes after it.
    /// </summary>
    internal static bool IsSentStraight(string? note) => note != null && note.Contains("sent straight to");
}
