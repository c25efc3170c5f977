/*
 * Checks returns of sold goods: a partial cash return that needs a manager's approval, driven
 * through ReturnViewModel, and a return credited to a customer's account. StaffAsync creates a
 * position with the given permissions, a user in that position with a fixed password, and a client
 * signed in as that user. The same password is then typed as the approving manager's. Stock, sale
 * balances and customer balances are read back after each return to check what it changed.
 */
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Tests;

/// <summary>Returns and credit notes.</summary>
public class ReturnsTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private SalesApiClient Sales => new(service.Admin);

    /// <summary>A signed-in user of a new position with these permissions.</summary>
    private async Task<HttpClient> StaffAsync(string username, params string[] permissions)
    {
        var position = await new PositionsApiClient(service.Admin).CreateAsync("Pos " + username, [.. permissions]);
        await new UsersApiClient(service.Admin).CreateUserAsync(new SaveUserDto(
            username, username, "Cashier", true, [], "pass-word-1", position.Id));
        var login = await new AuthApiClient(service.NewClient()).LoginAsync(username, "pass-word-1");
        return service.NewClient(login.Token);
    }

    [Fact]
    public async Task Part_of_a_sale_comes_back_with_a_managers_approval_refunded_in_cash_and_stock_back()
    {
        // Ten in stock at 25. Four sold for 100 in cash leave 6, so returning one with its stock
        // put back gives 7.
        var product = await Shop.ProductAsync(service.Admin, 25m, 10);
        var sale = await Sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 4, 0)], [Shop.Cash(100m)]));
        var cashier = new SalesApiClient(await StaffAsync("till1", Perms.Sell));
        // Only boss1 holds ApproveReturns, so the cashier's returnable view carries an approval
        // reason.
        await StaffAsync("boss1", Perms.ApproveReturns);

        var returnable = (await cashier.GetReturnableAsync(sale.Id))!;
        Assert.NotNull(returnable.ApprovalReason);
        var line = Assert.Single(returnable.Lines);
        Assert.Equal(4m, line.Remaining);

        // The return screen: one of four back, damaged, cash handed back, the manager types in.
        var screen = new ReturnViewModel(cashier, returnable) { Reason = returnable.Reasons.Single(r => r.Code == "03"), Note = "cracked", ManagerName = "boss1", ManagerPassword = "pass-word-1" };
        screen.Lines[0].QuantityText = "1";
        ReturnDto? ret = null;
        // The command runs asynchronously: Completed hands over the saved return, and the loop
        // below waits until IsBusy clears. A null result fails the test with the screen's status
        // message.
        screen.Completed += (r, _) => ret = r;
        screen.ReturnCommand.Execute(null);
        while (screen.IsBusy) await Task.Delay(20);
        Assert.True(ret is not null, screen.StatusMessage);

        Assert.Equal(25m, ret.Total);
        Assert.Equal("Damaged goods", ret.ReasonName);
        Assert.Equal("boss1", ret.ApprovedBy);
        Assert.Equal(7m, await Shop.OnHandAsync(service.Admin, product.Id));
        Assert.Equal(3m, (await cashier.GetReturnableAsync(sale.Id))!.Lines[0].Remaining);
        Assert.Equal(ret.Id, Assert.Single((await cashier.GetSaleReturnsAsync(sale.Id))!).Id);
        Assert.Equal(ret.Number, (await cashier.GetReturnAsync(ret.Id))!.Number);
        Assert.Equal(ret.Id, (await ApiJson.GetAsync<ReturnDto>(service.Admin, $"returns/by-number/{ret.Number}")).Id);

        var after = (await Sales.GetSaleAsync(sale.Id))!;
        // The 25 refunded in cash counts as returned, and the sale's balance stays 0.
        Assert.Equal(25m, after.Returned);
        Assert.Equal(0m, after.Balance);

        // Without a valid manager, nothing is recorded.
        var request = new CreateReturnDto("03", "cracked", [new ReturnLineRequestDto(line.SaleLineId, 1, true)],
            [new RefundDto(PaymentMethods.Cash, 25m, null)], "boss1", "pass-word-1");
        // No approver, a wrong password, and a user without ApproveReturns are each refused with
        // an error about the manager or the approval.
        foreach (var (user, password) in new[] { ((string?)null, (string?)null), ("boss1", "wrong-pass"), ("till1", "pass-word-1") })
        {
            var refused = await Assert.ThrowsAsync<ApiRequestException>(() =>
                cashier.CreateReturnAsync(sale.Id, request with { ApproverUsername = user, ApproverPassword = password }));
            Assert.Contains(refused.Errors, e => e.Contains("manager") || e.Contains("approve"));
        }
        // The fifth wrong password in a row locks the manager, even though each try's return is refused.
        for (var i = 0; i < 4; i++)
            await Assert.ThrowsAsync<ApiRequestException>(() =>
                cashier.CreateReturnAsync(sale.Id, request with { ApproverPassword = "wrong-pass" }));
        // The one wrong password in the loop above plus these four make five in a row for boss1,
        // since the till1 attempt names another user. So even the right password is now refused.
        var locked = await Assert.ThrowsAsync<ApiRequestException>(() => cashier.CreateReturnAsync(sale.Id, request));
        Assert.Contains(locked.Errors, e => e.Contains("Too many wrong passwords"));
        // None of the refused attempts recorded a return, so the earlier return is still the only
        // one.
        Assert.Single((await cashier.GetSaleReturnsAsync(sale.Id))!);
    }

    [Fact]
    public async Task A_return_on_account_lowers_what_the_customer_owes_and_more_than_was_sold_is_refused()
    {
        // Five in stock at 30. Two sold for 60 with 10 paid leave 50 owed by the customer.
        var product = await Shop.ProductAsync(service.Admin, 30m, 5);
        var customer = await Shop.CustomerAsync(service.Admin);
        var sale = await Sales.CreateSaleAsync(Shop.Sale([new SaleLineDto(product.Id, 2, 0)], [Shop.Cash(10m)], customer.Id));
        var line = (await Sales.GetReturnableAsync(sale.Id))!.Lines[0];

        // Asking for three back when only two were sold is refused.
        var tooMany = await Assert.ThrowsAsync<ApiRequestException>(() => Sales.CreateReturnAsync(sale.Id,
            new CreateReturnDto("01", null, [new ReturnLineRequestDto(line.SaleLineId, 3, true)], [new RefundDto("Account", 90m, null)], null, null)));
        Assert.Contains(tooMany.Errors, e => e.Contains("Only 2"));

        // One back at 30 comes off the account: the balance drops from 50 to 20 on both the sale
        // and the customer, and stock becomes 5 − 2 + 1 = 4.
        var ret = await Sales.CreateReturnAsync(sale.Id,
            new CreateReturnDto("01", null, [new ReturnLineRequestDto(line.SaleLineId, 1, true)], [new RefundDto("Account", 30m, null)], null, null));
        Assert.Equal(30m, ret.OffAccount);
        Assert.Equal(20m, (await Sales.GetSaleAsync(sale.Id))!.Balance);
        Assert.Equal(20m, (await new CustomersApiClient(service.Admin).GetCustomersAsync(customer.Name)).Single().Balance);
        Assert.Equal(4m, await Shop.OnHandAsync(service.Admin, product.Id));
    }
}
