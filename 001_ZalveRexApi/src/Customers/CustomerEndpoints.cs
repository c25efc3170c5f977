using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Customers;

public static class CustomerEndpoints
{
    public static IEndpointRouteBuilder MapCustomerEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/customers");
        group.MapGet("/", GetCustomersAsync);
        group.MapPost("/", CreateCustomerAsync).RequireAuthorization(AuthPolicies.Permission("Customers"));
        group.MapPut("/{id:guid}", UpdateCustomerAsync).RequireAuthorization(AuthPolicies.Permission("Customers"));
        group.MapPost("/{id:guid}/payments", ReceivePaymentAsync);
        return app;
    }

    private static async Task<IResult> GetCustomersAsync(string? search, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var query = db.Customers.AsNoTracking();

        // Every typed word has to match SOMETHING
        // (in any order, and not all necessarily on the same column).
        foreach (var term in (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6))
        {
            // Backslash is escaped first so the escapes added for % and _ are not doubled; a typed
            // "50%" then matches the literal text, not any suffix.
            var pattern = "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // Each word adds its own Where, so words combine with AND; within one word any of
            // name, phone or email may match.
            query = query.Where(c =>
                EF.Functions.ILike(c.Name, pattern, "\\") ||
                (c.Phone != null && EF.Functions.ILike(c.Phone, pattern, "\\")) ||
                (c.Email != null && EF.Functions.ILike(c.Email, pattern, "\\")));
        }

        var customers = await query
            .OrderBy(c => c.Name)
            .Select(c => new CustomerResponse(
                c.Id, c.Name, c.Phone, c.Email, c.Notes, c.IsActive,
                // Unpaid amount = billed total less returned value, less what they've paid.
                (db.Sales.Where(s => s.CustomerId == c.Id)
                        .Sum(s => (decimal?)(s.Total - s.ReturnedTotal)) ?? 0m)
                    - (db.SalePayments.Where(p => p.Sale!.CustomerId == c.Id)
                        .Sum(p => (decimal?)p.Amount) ?? 0m)))
            .ToListAsync(cancellationToken);

        return TypedResults.Ok(customers);
    }

    private static async Task<IResult> CreateCustomerAsync(
        SaveCustomerRequest request,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Create does not require IsActive; new customers always start active and any supplied
        // flag is ignored.
        var (fields, errors) = Validate(request, requireActiveFlag: false);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        var customer = new Customer
        {
            Id = Guid.CreateVersion7(),
            CreatedAt = DateTimeOffset.UtcNow,
            IsActive = true
        };
        Apply(customer, fields);

        db.Customers.Add(customer);
        await db.SaveChangesAsync(cancellationToken);

        return TypedResults.Created($"/customers/{customer.Id}", ToResponse(customer, 0));
    }

    private static async Task<IResult> UpdateCustomerAsync(
        Guid id,
        SaveCustomerRequest request,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        var (fields, errors) = Validate(request, requireActiveFlag: true);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
        if (customer is null) return TypedResults.NotFound(new { error = "Customer not found." });

        Apply(customer, fields);
        // Validate has already rejected a null IsActive for updates, so Value is present here.
        customer.IsActive = request.IsActive!.Value;

        await db.SaveChangesAsync(cancellationToken);

        // Recompute the outstanding balance so the caller doesn't need a follow-up GET.
        var billed = await db.Sales
            .Where(s => s.CustomerId == id)
            .SumAsync(s => (decimal?)(s.Total - s.ReturnedTotal), cancellationToken) ?? 0m;

        var paid = await db.SalePayments
            .Where(p => p.Sale!.CustomerId == id)
            .SumAsync(p => (decimal?)p.Amount, cancellationToken) ?? 0m;

        return TypedResults.Ok(ToResponse(customer, billed - paid));
    }

    /// <summary>
    /// Record a customer payment against their open tabs. The amount is spread across
    /// the customer's outstanding sales oldest-first, so the server works out what the
    /// money related to — even if a new sale went on the tab since the cashier loaded
    /// the screen. Each tab gets its own SalePayment; together they show exactly what
    /// this payment covered, on the sale itself.
    /// </summary>
    private static async Task<IResult> ReceivePaymentAsync(
        Guid id,
        PaymentRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Resolves the shop the payment is recorded under; a non-null stopped result ends the
        // request before anything is read or written.
        var (shopId, stopped) = await ShopContext.ForWriteAsync(http, db, cancellationToken);
        if (stopped is not null) return stopped;

        var errors = new Dictionary<string, string[]>();
        // Reuses the sale-payment validation so method, amount and reference follow the same rules
        // as paying at the till; only the first entry is used.
        var payments = SaleEndpoints.ValidatePayments(new[] { request }, errors);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        var amount = payments[0].Amount;

        // The money allocated below has to relate to a balance computed inside the
        // same transaction — otherwise a sale going on this tab mid-flight gets its
        // own payment that nobody asked for. Pin this customer's sales and settle
        // against a fresh read.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // Lock this customer's sale rows for the whole read-allocate-insert below:
        // a second receipt waits on these rows instead of reading the same balance,
        // allocating the same money twice, and paying a customer with nothing owed.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM sales WHERE \"CustomerId\" = {id} FOR UPDATE", cancellationToken);

        var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
        if (customer is null)
            return TypedResults.NotFound(new { error = "Customer not found." });

        // Every sale still owed money, oldest first — what a cashier would tap
        // through one tab at a time, done in a single motion.
        var sales = await db.Sales
            .Include(s => s.Payments)
            .Where(s => s.CustomerId == id)
            .OrderBy(s => s.CreatedAt)
            .ThenBy(s => s.Number)
            .ToListAsync(cancellationToken);

        // Owed per sale is total less returned less everything already paid on it; settled or
        // over-returned sales (zero or negative) are dropped so no allocation goes to them.
        var balances = sales
            .Select(s => (Sale: s, Owed: s.Total - s.ReturnedTotal - s.Payments.Sum(p => p.Amount)))
            .Where(x => x.Owed > 0)
            .ToList();

        var owed = balances.Sum(x => x.Owed);
        // A customer with no sales or only settled ones is a conflict, not a validation error,
        // since the amount itself may be fine.
        if (owed <= 0)
            return TypedResults.Conflict(new { error = $"{customer.Name} has nothing to pay." });

        // Over-paying is a mistake to catch, not a credit to invent silently.
        if (amount > owed)
            return TypedResults.ValidationProblem(new Dictionary<string, string[]>
            {
                ["amount"] = [$"{customer.Name} owes K {owed:N2}; the payment cannot be more than that."]
            });

        var now = DateTimeOffset.UtcNow;
        var userId = CurrentUser.Id(http);
        var remaining = amount;
        var allocations = new List<PaymentAllocationResponse>();

        foreach (var (sale, balance) in balances)
        {
            // Because amount never exceeds owed, the loop ends here or on the last sale with
            // remaining at zero, never with money left over.
            if (remaining <= 0) break;
            // Example: balances 30 and 50, amount 60: first sale gets 30 (left 0), second gets 30
            // (left 20), and remaining reaches 0.
            var part = Math.Min(balance, remaining);
            remaining -= part;

            db.SalePayments.Add(new SalePayment
            {
                Id = Guid.CreateVersion7(),
                SaleId = sale.Id,
                Method = payments[0].Method,
                Amount = part,
                Reference = payments[0].Reference,
                ShopId = shopId,
                UserId = userId,
                ReceivedAt = now
            });
            allocations.Add(new PaymentAllocationResponse(sale.Id, sale.Number, part, balance - part));
        }

        // The new payments and the commit happen while the row locks are still held, so a
        // concurrent receipt reads balances that already include this one.
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // Previous and new balances are owed and owed - amount, both computed under the same lock
        // as the allocation.
        return TypedResults.Ok(new CustomerPaymentResponse(
            customer.Id, customer.Name, $"{payments[0].Method}", amount, payments[0].Reference,
            now, owed, owed - amount, allocations));
    }

    private static (CustomerFields Fields, Dictionary<string, string[]> Errors) Validate(
        SaveCustomerRequest request,
        bool requireActiveFlag)
    {
        var errors = new Dictionary<string, string[]>();

        var name = request.Name?.Trim() ?? "";
        var phone = Clean(request.Phone);
        var email = Clean(request.Email);
        var notes = Clean(request.Notes);

        if (name.Length == 0)
            errors["name"] = ["Customer name is required."];
        else if (name.Length > 200)
            errors["name"] = ["Name must be at most 200 characters."];

        if (phone is not null && phone.Length > 50)
            errors["phone"] = ["Phone must be at most 50 characters."];

        // Only checks length and the presence of '@'; any further address format is not verified
        // here.
        if (email is not null && (email.Length > 200 || !email.Contains('@')))
            errors["email"] = ["Enter a valid email address."];

        if (notes is not null && notes.Length > 1000)
            errors["notes"] = ["Notes must be at most 1000 characters."];

        if (requireActiveFlag && request.IsActive is null)
            errors["isActive"] = ["Active status is required."];

        return (new CustomerFields(name, phone, email, notes), errors);
    }

    private static void Apply(Customer customer, CustomerFields fields)
    {
        customer.Name = fields.Name;
        customer.Phone = fields.Phone;
        customer.Email = fields.Email;
        customer.Notes = fields.Notes;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so optional fields are never stored as empty
    /// strings.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static CustomerResponse ToResponse(Customer c, decimal balance) => new(
        c.Id, c.Name, c.Phone, c.Email, c.Notes, c.IsActive, balance);

    private sealed record CustomerFields(string Name, string? Phone, string? Email, string? Notes);
}
