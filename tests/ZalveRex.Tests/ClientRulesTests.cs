/*
 * Unit tests with no server for the client's money rules in its view models. `CartLine` rounds,
 * clamps and takes out tax. `ReturnLineRow` values the units coming back. `ReturnViewModel` splits
 * a refund between cash back and the amount owed. `PaymentViewModel` tracks what is still due and
 * the change. Tests set properties and read back the values the models work out from them.
 */
using System.Globalization;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Tests;

/// <summary>
/// The client's own money rules, in its WPF-free view model files: basket lines,
/// refunds, and what is left to pay with the change.
/// </summary>
public class ClientRulesTests
{
    /// <summary>
    /// xUnit builds the class again for every test, so each test parses "103.005" with a dot and
    /// formats money in the invariant culture.
    /// </summary>
    public ClientRulesTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The tax rate is 16 unless one is given.
    /// </summary>
    static CartLine Line(decimal unitPrice, decimal taxRate = 16m) => new(Guid.NewGuid(), "SKU1", "Thread", unitPrice, false, taxRate, null, 10, null);

    [Fact]
    public void CartLine_sums_round_the_gross_and_keep_the_quantity_positive()
    {
        var line = Line(0.335m);
        line.Quantity = 3;
        Assert.Equal(1.01m, line.Gross); // 1.005 rounds away from zero
        Assert.Equal(1.01m, line.LineTotal);

        line.Quantity = 2.00049m;
        Assert.Equal(2m, line.Quantity); // kept to three decimals
        line.Quantity = 0;
        // A quantity of zero is turned into 1.
        Assert.Equal(1m, line.Quantity);
    }

    [Fact]
    public void CartLine_discount_is_clamped_between_nothing_and_the_line()
    {
        var line = Line(10m);
        line.Quantity = 2;

        line.Discount = 25m;
        // A discount of 25 on a line worth 2 × 10 = 20 is held to 20.
        Assert.Equal(20m, line.Discount);
        Assert.Equal(0m, line.LineTotal);
        line.Discount = -5m;
        Assert.Equal(0m, line.Discount);
        line.Discount = 15.004m;
        // 15.004 rounds to 15, which is 75 percent of the 20 line.
        Assert.Equal(15m, line.Discount);
        Assert.Equal(75m, line.DiscountPercent);

        line.Quantity = 1; // the line shrinks under its discount, which follows it down
        Assert.Equal(10m, line.Discount);
        Assert.Equal(0m, line.LineTotal);
    }

    [Fact]
    public void CartLine_tax_is_taken_out_of_the_inclusive_price()
    {
        var line = Line(116m);
        Assert.Equal(16m, line.TaxAmount);
        Assert.Equal(116m, line.LineTotal);

        line.Discount = 16m;
        Assert.Equal(13.79m, line.TaxAmount); // 100 × 16 / 116
        // At a rate of zero, no tax is taken out.
        Assert.Equal(0m, Line(116m, 0m).TaxAmount);
    }

    /// <summary>
    /// The unit price is the line total divided by the quantity sold, and the amount still
    /// returnable is sold minus returned.
    /// </summary>
    static ReturnableLineDto Sold(decimal sold, decimal returned, decimal lineTotal, decimal returnedValue, bool isService = false) =>
        new(Guid.NewGuid(), Guid.NewGuid(), "SKU1", "Kettle", isService, sold, returned, sold - returned, lineTotal / sold, 0, lineTotal, returnedValue);

    [Fact]
    public void ReturnLineRow_values_the_units_back_and_the_last_one_takes_the_rounding()
    {
        var row = new ReturnLineRow(Sold(3, 0, 100m, 0)) { QuantityText = "1" };
        // One unit of 100 / 3 rounds to 33.33; all three units give exactly 100.
        Assert.Equal(33.33m, row.Value);
        row.QuantityText = "3";
        Assert.Equal(100m, row.Value);

        var last = new ReturnLineRow(Sold(3, 2, 100m, 66.66m)) { QuantityText = "1" };
        // 66.66 already came back, so the last unit takes 100 − 66.66 = 33.34.
        Assert.Equal(33.34m, last.Value); // the whole line comes back as exactly 100
    }

    [Fact]
    public void ReturnLineRow_counts_a_bad_quantity_as_nothing_and_says_why()
    {
        var row = new ReturnLineRow(Sold(3, 0, 100m, 0));
        Assert.Null(row.Error);
        Assert.True(row.Restock);
        // A service line is not put back into stock.
        Assert.False(new ReturnLineRow(Sold(1, 0, 50m, 0, isService: true)).Restock);

        // Each bad entry sets its own error and values the row at zero: more than the 3 still
        // returnable, text that isn't a number, and a negative number.
        foreach (var (text, error) in new[] { ("4", "only 3 can come back"), ("abc", "type a number"), ("-1", "type a number") })
        {
            row.QuantityText = text;
            Assert.Equal(error, row.Error);
            Assert.Equal(0m, row.Value);
        }
        row.QuantityText = "1.2345";
        Assert.Equal("at most 3 decimals", row.Error);
    }

    [Fact]
    public void Return_hands_back_what_was_paid_first_and_takes_the_rest_off_what_is_owed()
    {
        // Builds a sale with a total of 100, two units worth 100 together, and the given amounts
        // paid and owed.
        ReturnViewModel Return(decimal paid, decimal owed) => new(new SalesApiClient(new HttpClient()),
            new(Guid.NewGuid(), 7, DateTimeOffset.Now, Guid.NewGuid(), "Mwila", 100m, 0, paid, owed, null, [Sold(2, 0, 100m, 0)], []));

        var vm = Return(paid: 30m, owed: 70m);
        vm.Lines[0].QuantityText = "2";
        // Returning both units is worth 100: the 30 paid is handed back first, and the other 70
        // comes off the debt.
        Assert.Equal("K 30.00 back by cash, K 70.00 off what they owe.", vm.RefundText);

        vm.Method = "Account";
        // To the account, the whole 100 would come off a debt of only 70.
        Assert.Equal("Only K 70.00 is owed on this sale. Hand the rest back.", vm.RefundText);
        vm.Lines[0].QuantityText = "1";
        // One unit is worth 50, which fits within the 70 owed.
        Assert.Equal("K 50.00 off what they owe.", vm.RefundText);

        var unpaid = Return(paid: 0m, owed: 40m); // owed less than the goods: nothing paid to hand back
        unpaid.Lines[0].QuantityText = "1";
        unpaid.Method = "Cash";
        Assert.Equal("Only K 0.00 was paid for this sale.", unpaid.RefundText);
    }

    static PaymentViewModel Payment(decimal total, Func<Guid?, IReadOnlyList<PaymentDto>, Task<SaleDto>>? complete = null, params PendingPayment[] paid) =>
        new(total, [], CustomerOption.WalkIn, complete ?? ((_, _) => throw new InvalidOperationException()), paid);

    static void Pay(PaymentViewModel vm, string method, string amount)
    {
        // The method is selected before the amount is typed and the payment added.
        vm.SelectMethodCommand.Execute(method);
        vm.AmountText = amount;
        vm.AddPaymentCommand.Execute(null);
    }

    [Fact]
    public void Payment_cash_over_what_is_due_is_change_and_the_rest_is_what_is_left()
    {
        var vm = Payment(163m);
        Pay(vm, "Cash", "100");
        // 100 toward 163 leaves 63, with no change.
        Assert.Equal(63m, vm.Remaining);
        Assert.Equal(0m, vm.Change);

        Pay(vm, "Cash", "100");
        Assert.Equal(0m, vm.Remaining);
        Assert.Equal(163m, vm.Paid); // only what was due is charged
        // Another 100 makes 200: 163 is charged and 37 is change.
        Assert.Equal(37m, vm.Change);
    }

    [Fact]
    public void Payment_card_takes_no_more_than_is_due_and_a_deposit_counts_from_the_start()
    {
        var vm = Payment(163m, paid: new PendingPayment("Cash", 60m, "", 60m, IsDeposit: true));
        // The 60 deposit counts from the start: 163 − 60 = 103.
        Assert.Equal(103m, vm.Remaining);

        Pay(vm, "Card", "120");
        // The card payment is refused and nothing is added.
        Assert.Equal("Card can't be more than the K 103.00 due.", vm.StatusMessage);
        Assert.Equal(103m, vm.Remaining);

        Pay(vm, "Card", "103.005");
        Assert.Equal(103m, vm.Remaining); // more than two decimals is turned away
        Pay(vm, "Card", "103");
        Assert.Equal(0m, vm.Remaining);
        Assert.Equal(0m, vm.Change);
    }

    [Fact]
    public void Payment_completes_only_when_nothing_is_left()
    {
        IReadOnlyList<PaymentDto>? sent = null;
        var vm = Payment(50m, (_, payments) => { sent = payments; return Task.FromResult<SaleDto>(null!); });

        vm.AmountText = "20";
        // The typed 20 is taken as a payment, but completing still stops while 30 is due.
        vm.CompleteCommand.Execute(null);
        Assert.Null(sent);
        Assert.Equal("K 30.00 still due. Add a payment, or choose a customer and use On account.", vm.StatusMessage);

        vm.AmountText = "30";
        vm.CompleteCommand.Execute(null); // the sale is saved at once here, so the command has finished
        // Both the 20 and the 30 are sent, in the order they were added.
        Assert.Equal([20m, 30m], sent!.Select(p => p.Amount));
    }
}
