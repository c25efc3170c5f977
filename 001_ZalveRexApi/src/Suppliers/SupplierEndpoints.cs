/*
 * Serves the /suppliers HTTP routes: listing suppliers with what is owed to each, creating and
 * updating them, and paying down a supplier's balance. Create and update both run Validate first
 * and only then copy the cleaned request onto the entity with Apply, so Apply can assume a
 * non-empty name. A balance is total purchases minus the supplier payments linked through those
 * purchases, summed in SQL by the list query and by BalanceAsync. The payment route locks the
 * supplier's purchase rows inside a transaction, then spreads the amount across owed purchases
 * oldest first, writing one payment row per purchase it touches.
 */
namespace ZalveRex.Api.Suppliers;

using ZalveRex.Api.Data;
using ZalveRex.Api.Purchases;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Users;
using ZalveRex.Api.Shops;

using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Supplier CRUD with account balances, and payment of a supplier's outstanding balance.
/// All routes require the Purchases permission.
/// </summary>
public static class SupplierEndpoints
{
    /// <summary>
    /// Each route uses the same Purchases permission policy, and the {id:guid} constraint means a
    /// non-GUID id does not match these routes at all.
    /// </summary>
    public static IEndpointRouteBuilder MapSupplierEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/suppliers");

        group.MapGet("/", GetSuppliersAsync)
            .RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapPost("/", CreateSupplierAsync)
            .RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapPut("/{id:guid}", UpdateSupplierAsync)
            .RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapPost("/{id:guid}/payments", PaySupplierAsync)
            .RequireAuthorization(AuthPolicies.Permission("Purchases"));

        return app;
    }


    /// <summary>
    /// List suppliers with their account balance: how much we owe them (buys on account and not
    /// yet paid off). Searchable when <paramref name="search"/> is given.
    /// </summary>
    private static async Task<IResult> GetSuppliersAsync(
        string? search,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // The query stays composable here and runs once, at ToListAsync below.
        var query = db.Suppliers.AsNoTracking();

        // Each whitespace-separated token, up to the first six, adds its own Where, so every token
        // must match while any of the five fields may satisfy it. Example: "ab_c 12" gives the
        // patterns %ab\_c% and %12%; a null or blank search adds no filter.
        foreach (var token in (search ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(6))
        {
            // Escape LIKE metacharacters so `%` and `_` in a search match literally.
            var pattern = $"%{token
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_")}%";

            // ILike compares case-insensitively, and the null checks make a missing contact, phone
            // or email simply fail that branch; backslash is passed as the escape character to
            // match the escaping above.
            query = query.Where(s =>
                EF.Functions.ILike(s.Name, pattern, @"\")
                || (s.ContactName != null && EF.Functions.ILike(s.ContactName, pattern, @"\"))
                || (s.Phone != null && EF.Functions.ILike(s.Phone, pattern, @"\"))
                || (s.Mobile != null && EF.Functions.ILike(s.Mobile, pattern, @"\"))
                || (s.Email != null && EF.Functions.ILike(s.Email, pattern, @"\")));
        }

        // Both sums run as correlated subqueries in the same statement. The decimal? cast makes a
        // supplier with no rows sum to null, which ?? turns into 0. Payments reach the supplier
        // through their Purchase.
        var suppliers = await query
            .OrderBy(s => s.Name)
            .Select(s => new
            {
                Supplier = s,
                Bought = db.Purchases
                    .Where(p => p.SupplierId == s.Id)
                    .Sum(p => (decimal?)p.Total) ?? 0,
                Paid = db.SupplierPayments
                    .Where(p => p.Purchase.SupplierId == s.Id)
                    .Sum(p => (decimal?)p.Amount) ?? 0
            })
            .ToListAsync(cancellationToken);

        // Balance is Bought minus Paid; for example, 1,000 bought and 400 paid gives 600 owed.
        return Results.Ok(
            suppliers.Select(r => ToResponse(r.Supplier, r.Bought - r.Paid)).ToList());
    }


    private static async Task<IResult> CreateSupplierAsync(
        SaveSupplierRequest request,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Create does not ask for IsActive because the new supplier is set active below.
        var errors = Validate(request, requireActiveFlag: false);

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        var supplier = new Supplier
        {
            Id = Guid.CreateVersion7(),
            CreatedAt = DateTimeOffset.UtcNow,
            IsActive = true
        };

        // Must follow Validate, since Apply trims Name without a null check.
        Apply(supplier, request);

        db.Suppliers.Add(supplier);

        await db.SaveChangesAsync(cancellationToken);

        // Balance is 0 because no purchase can yet reference a supplier created in this request.
        return Results.Created($"/suppliers/{supplier.Id}", ToResponse(supplier, 0m));
    }


    private static async Task<IResult> UpdateSupplierAsync(
        Guid id,
        SaveSupplierRequest request,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Validation runs before the lookup, so a bad body on an unknown id returns 400, not 404;
        // requireActiveFlag guarantees IsActive is non-null, which the ! below relies on.
        var errors = Validate(request, requireActiveFlag: true);

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        var supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

        if (supplier is null)
        {
            return Results.NotFound(new { error = "Supplier not found." });
        }

        Apply(supplier, request);
        supplier.IsActive = request.IsActive!.Value;

        await db.SaveChangesAsync(cancellationToken);

        // Editing details does not change the balance, but it is fetched so the response matches
        // the list shape.
        return Results.Ok(ToResponse(supplier, await BalanceAsync(db, id, cancellationToken)));
    }

    /// <summary>
    /// Pay a lump sum against a supplier's credit purchases, oldest owed purchase first.
    /// Each slice becomes a supplier payment row of the chosen method. The response returns a
    /// mini allocation summary so the UI can show what was settled.
    /// </summary>
    private static async Task<IResult> PaySupplierAsync(
        Guid id,
        PaymentRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Resolves the shop the payment is recorded against; a non-null error result is returned
        // as it is.
        var (shopId, shopError) = await ShopContext.ForWriteAsync(http, db, cancellationToken);

        if (shopError is not null)
        {
            return shopError;
        }

        var errors = new Dictionary<string, string[]>();

        // The single request goes through the sale payment validator as a one-item list, and its
        // first validated entry supplies method, amount and reference.
        var validated = SaleEndpoints.ValidatePayments([request], errors);

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        var payment = validated[0];

        // Lock the supplier's purchase rows so concurrent payments can't both see them owed.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // FOR UPDATE holds these rows until the transaction ends, so a second payment for the same
        // supplier waits here and then sees committed payments. The early returns below never
        // commit, and disposing the transaction rolls it back.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM purchases WHERE \"SupplierId\" = {id} FOR UPDATE",
            cancellationToken);

        var supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

        if (supplier is null)
        {
            return Results.NotFound(new { error = "Supplier not found." });
        }

        // Date order, with Number breaking ties, fixes the order in which money is allocated;
        // Payments are loaded so outstanding amounts are computed in memory.
        var purchases = await db.Purchases
            .Include(p => p.Payments)
            .Where(p => p.SupplierId == id)
            .OrderBy(p => p.PurchaseDate)
            .ThenBy(p => p.Number)
            .ToListAsync(cancellationToken);

        // Purchases with zero or negative outstanding are dropped, so owed sums positive balances
        // only.
        var owing = purchases
            .Select(p => (Purchase: p, Owing: p.Total - p.Payments.Sum(x => x.Amount)))
            .Where(x => x.Owing > 0)
            .ToList();

        var owed = owing.Sum(x => x.Owing);

        if (owed <= 0)
        {
            return Results.Conflict(new { error = "Nothing is owed to " + supplier.Name + "." });
        }

        // An amount above what is owed is refused, so the loop below always allocates all of it.
        if (payment.Amount > owed)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["amount"] = [$"We owe {supplier.Name} K {owed:N2}; the payment cannot be more than that."]
            });
        }

        var now = DateTimeOffset.UtcNow;

        // Example: owed purchases A 300 then B 500, payment 600. A takes 300 and is left at 0, B
        // takes 300 and is left at 200, unallocated hits 0; owed 800, remaining 200.
        var unallocated = payment.Amount;
        var allocations = new List<SupplierPaymentAllocationResponse>();

        foreach (var (purchase, outstanding) in owing)
        {
            if (unallocated <= 0)
            {
                break;
            }

            var slice = Math.Min(outstanding, unallocated);
            unallocated -= slice;

            // All rows written by one call share PaidAt, reference, shop and user.
            db.SupplierPayments.Add(new SupplierPayment
            {
                Id = Guid.CreateVersion7(),
                PurchaseId = purchase.Id,
                Method = payment.Method,
                Amount = slice,
                Reference = payment.Reference,
                ShopId = shopId,
                UserId = CurrentUser.Id(http),
                PaidAt = now
            });

            allocations.Add(new SupplierPaymentAllocationResponse(
                purchase.Id,
                purchase.Number,
                slice,
                outstanding - slice));
        }

        // Rows are saved before commit so they are written while the lock from the FOR UPDATE is
        // still held.
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // Remaining is owed minus the amount, which holds because the whole amount was allocated.
        return Results.Ok(new SupplierPaymentResponse(
            supplier.Id,
            supplier.Name,
            payment.Method.ToString(),
            payment.Amount,
            payment.Reference,
            now,
            owed,
            owed - payment.Amount,
            allocations));
    }

    /// <summary>What we owe one supplier: bought on account minus their payments.</summary>
    internal static async Task<decimal> BalanceAsync(
        DaltanoDbContext db,
        Guid supplierId,
        CancellationToken cancellationToken)
    {
        // Two separate queries; the decimal? cast and ?? 0 make a supplier with no purchases or
        // payments return 0.
        var bought = await db.Purchases
            .Where(p => p.SupplierId == supplierId)
            .SumAsync(p => (decimal?)p.Total, cancellationToken) ?? 0;

        var paid = await db.SupplierPayments
            .Where(p => p.Purchase.SupplierId == supplierId)
            .SumAsync(p => (decimal?)p.Amount, cancellationToken) ?? 0;

        return bought - paid;
    }


    private static Dictionary<string, string[]> Validate(
        SaveSupplierRequest request,
        bool requireActiveFlag)
    {
        var errors = new Dictionary<string, string[]>();

        // Null or whitespace-only names become empty and fail as required.
        var name = request.Name?.Trim() ?? "";

        if (name.Length == 0)
        {
            errors["name"] = ["Supplier name is required."];
        }
        else if (name.Length > Supplier.NameMaxLength)
        {
            errors["name"] = [$"Name must be at most {Supplier.NameMaxLength} characters."];
        }

        CheckLength("contactName", "Contact name", request.ContactName, Supplier.NameMaxLength);
        CheckLength("phone", "Phone", request.Phone, Supplier.PhoneMaxLength);
        CheckLength("mobile", "Mobile", request.Mobile, Supplier.PhoneMaxLength);
        CheckLength("email", "Email", request.Email, Supplier.EmailMaxLength);
        CheckLength("addressLine1", "Address line 1", request.AddressLine1, Supplier.FieldMaxLength);
        CheckLength("addressLine2", "Address line 2", request.AddressLine2, Supplier.FieldMaxLength);
        CheckLength("township", "Township", request.Township, Supplier.FieldMaxLength);
        CheckLength("city", "City", request.City, Supplier.FieldMaxLength);
        CheckLength("country", "Country", request.Country, Supplier.FieldMaxLength);
        CheckLength("notes", "Notes", request.Notes, Supplier.NotesMaxLength);

        // This format check runs after the length checks, so an email failing both reports only
        // the format message, which overwrites the key.
        var email = Clean(request.Email);

        if (email is not null && !email.Contains('@'))
        {
            errors["email"] = ["Enter a valid email address."];
        }

        // A credit limit is a money amount, so non-negative with at most two decimals.
        if (request.CreditLimit is < 0)
        {
            errors["creditLimit"] = ["Credit limit cannot be negative."];
        }
        else if (request.CreditLimit is { } limit && !Money.HasAtMostTwoDecimals(limit))
        {
            errors["creditLimit"] = ["Credit limit can have at most 2 decimal places."];
        }

        // Only update passes requireActiveFlag as true.
        if (requireActiveFlag && request.IsActive is null)
        {
            errors["isActive"] = ["Active flag is required."];
        }

        return errors;

        // Length check on the trimmed value; empty values pass.
        void CheckLength(string key, string label, string? value, int max)
        {
            var v = Clean(value);
            if (v is not null && v.Length > max)
                errors[key] = [$"{label} must be at most {max} characters."];
        }
    }


    private static void Apply(Supplier supplier, SaveSupplierRequest request)
    {
        // Name is trimmed directly instead of through Clean, since Validate already rejected an
        // empty name.
        supplier.Name = request.Name.Trim();
        supplier.ContactName = Clean(request.ContactName);
        supplier.Phone = Clean(request.Phone);
        supplier.Mobile = Clean(request.Mobile);
        supplier.Email = Clean(request.Email);
        supplier.AddressLine1 = Clean(request.AddressLine1);
        supplier.AddressLine2 = Clean(request.AddressLine2);
        supplier.Township = Clean(request.Township);
        supplier.City = Clean(request.City);
        supplier.Country = Clean(request.Country);
        // A credit limit of zero or null is stored as null.
        supplier.CreditLimit = request.CreditLimit is > 0 ? request.CreditLimit : null;
        supplier.Notes = Clean(request.Notes);
    }


    /// <summary>
    /// Blank or whitespace-only text becomes null rather than an empty string, so optional fields
    /// are either absent or trimmed.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();


    /// <summary>
    /// Maps the entity plus a balance the caller computed; CreatedAt is not part of the response.
    /// </summary>
    private static SupplierResponse ToResponse(Supplier s, decimal balance) =>
        new(
            s.Id,
            s.Name,
            s.ContactName,
            s.Phone,
            s.Mobile,
            s.Email,
            s.AddressLine1,
            s.AddressLine2,
            s.Township,
            s.City,
            s.Country,
            s.CreditLimit,
            s.Notes,
            s.IsActive,
            balance);

}
