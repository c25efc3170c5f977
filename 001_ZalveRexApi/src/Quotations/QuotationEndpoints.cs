/*
 * HTTP endpoints under /quotations list a branch's saved quotations, return one with its lines,
 * and create a new one. Every read and write is scoped to the shop id taken from the request
 * context. Creation first checks write access, then the discount permission, then the business
 * switch for quotations. It then validates the whole request, collecting every field error into
 * one response, resolves the customer and loads the products. Each line is priced through
 * LinePricing.Price, the header totals are summed from the priced lines, and the quotation is
 * saved.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Customers;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Quotations;

public static class QuotationEndpoints
{
    /// <summary>
    /// This caps both the number of lines a new quotation may have and the number of rows the list
    /// endpoint returns.
    /// </summary>
    private const int MaxLines = 200;
    /// <summary>
    /// This is used when the request omits ValidDays, and the 1 to 365 day range check still
    /// applies to it.
    /// </summary>
    private const int DefaultValidDays = 14;

    public static IEndpointRouteBuilder MapQuotationEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/quotations");

        group.MapGet("/", GetQuotationsAsync);
        group.MapGet("/{id:guid}", GetQuotationAsync);
        group.MapPost("/", CreateQuotationAsync);

        return app;
    }

    /// <summary>
    /// Saved quotations on the branch, newest first. <c>search</c> matches the number or the customer name; the list is
    /// capped at the newest <see cref="MaxLines"/>.
    /// </summary>
    private static async Task<IResult> GetQuotationsAsync(
        string? search,
        HttpContext http,
        [FromServices] DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        Guid? shopId = ShopContext.From(http);

        // The shop filter comes first, so a quotation from another branch is never listed.
        IQueryable<Quotation> query = db.Quotations.AsNoTracking().Where(q => q.ShopId == shopId);

        string? term = search?.Trim();

        if (!string.IsNullOrEmpty(term))
        {
            // A term that parses as a whole number after stripping leading # signs is matched only
            // against the quotation number, so "#42" and "42" both find number 42 and no name
            // search runs.
            if (long.TryParse(term.TrimStart('#'), out long number))
            {
                query = query.Where(q => q.Number == number);
            }
            else
            {
                // Backslashes are escaped first so that the backslashes added for % and _ are not
                // doubled, making user wildcards literal: "50%" becomes "%50\%%", with backslash
                // passed to ILike as the escape character.
                string pattern = "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                query = query.Where(q => q.CustomerName != null && EF.Functions.ILike(q.CustomerName, pattern, "\\"));
            }
        }

        // Sorting by Number descending before Take keeps the newest quotations, and the line count
        // is computed inside the query without loading the lines.
        List<QuotationSummaryResponse> quotations = await query
            .OrderByDescending(q => q.Number)
            .Take(MaxLines)
            .Select(q => new QuotationSummaryResponse(
                q.Id, q.Number, q.CreatedAt, q.ValidUntil, q.CustomerName, q.Total, q.Lines.Count))
            .ToListAsync(cancellationToken);

        return Results.Ok(quotations);
    }

    /// <summary>
    /// One saved quotation, with its lines.
    /// </summary>
    private static async Task<IResult> GetQuotationAsync(
        Guid id,
        HttpContext http,
        [FromServices] DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        Guid? shopId = ShopContext.From(http);

        // Matching on both id and shop means an id from another branch yields the same 404 as a
        // missing one.
        Quotation? quotation = await db.Quotations.AsNoTracking().Include(q => q.Lines)
            .FirstOrDefaultAsync(q => q.Id == id && q.ShopId == shopId, cancellationToken);

        return quotation is null ? Results.NotFound(new ErrorResponse("Quotation not found.")) : Results.Ok(ToResponse(quotation));
    }

    /// <summary>
    /// Saves the current basket as a quotation: nothing is sold and no stock moves.
    /// </summary>
    private static async Task<IResult> CreateQuotationAsync(
        CreateQuotationRequest request,
        HttpContext http,
        [FromServices] DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        (Guid? shopId, IResult? denied) = await ShopContext.ForWriteAsync(http, db, cancellationToken);

        if (denied is not null)
        {
            return denied;
        }

        // This runs before any field validation, so a line with a positive discount from a user
        // without the Discount permission gets a 403 even if other fields are invalid; a null line
        // list counts as empty.
        if ((request.Lines ?? []).Any(l => l.Discount is > 0) && !CurrentUser.Has(http, Permissions.Discount))
        {
            return Results.Json(
                new ErrorResponse("Your position doesn't allow discounts. Ask the manager."),
                statusCode: StatusCodes.Status403Forbidden);
        }

        BusinessSettings? settings = await BusinessSettings.GetAsync(db, cancellationToken);

        // Only an explicit false blocks creation; when no settings row exists, quotations are
        // allowed.
        if (settings?.QuotationsEnabled == false)
        {
            return Results.Conflict(new ErrorResponse(
                "Quotations are switched off. An administrator can switch them on in Settings → Business."));
        }

        // Errors are keyed by field path, such as "lines[2].quantity", so one response can report
        // every problem at once.
        Dictionary<string, string[]> errors = [];
        IReadOnlyList<QuotationLineRequest> lineRequests = request.Lines ?? [];

        // Blank or whitespace-only text becomes null and other text is trimmed, so the length
        // checks below measure the trimmed value.
        string? note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        string? customerName = string.IsNullOrWhiteSpace(request.CustomerName) ? null : request.CustomerName.Trim();
        string? customerAddress = string.IsNullOrWhiteSpace(request.CustomerAddress) ? null : request.CustomerAddress.Trim();
        string? customerPhone = string.IsNullOrWhiteSpace(request.CustomerPhone) ? null : request.CustomerPhone.Trim();
        int validDays = request.ValidDays ?? DefaultValidDays;

        if (lineRequests.Count == 0)
        {
            errors["lines"] = ["Add at least one item to the quotation."];
        }
        else if (lineRequests.Count > MaxLines)
        {
            errors["lines"] = [$"A quotation can have at most {MaxLines} lines."];
        }

        for (int i = 0; i < lineRequests.Count; i++)
        {
            QuotationLineRequest line = lineRequests[i];

            if (line.ProductId is null)
            {
                errors[$"lines[{i}].productId"] = ["Product is required."];
            }

            // The null and zero-or-less tests short-circuit, so the decimals check runs only on a
            // positive value; 1.2345, for example, fails it.
            if (line.Quantity is null or <= 0 || !Money.HasAtMostThreeDecimals(line.Quantity.Value))
            {
                errors[$"lines[{i}].quantity"] = ["Quantity must be more than zero, with at most 3 decimals."];
            }

            // A missing discount is accepted here and is priced as 0 later.
            if (line.Discount is < 0 || (line.Discount.HasValue && !Money.HasAtMostTwoDecimals(line.Discount.Value)))
            {
                errors[$"lines[{i}].discount"] = ["Discount must be zero or more, with at most 2 decimals."];
            }
        }

        if (validDays is < 1 or > 365)
        {
            errors["validDays"] = ["Validity must be between 1 and 365 days."];
        }

        if (note is not null && note.Length > Quotation.NoteMaxLength)
        {
            errors["note"] = [$"Note must be at most {Quotation.NoteMaxLength} characters."];
        }

        // Either a typed name or a customer id is required; with only an id, the name is filled
        // from the customer record below.
        if (customerName is null && request.CustomerId is null)
        {
            errors["customerName"] = ["Enter the customer or company name."];
        }

        if (customerName is not null && customerName.Length > Quotation.CustomerNameMaxLength)
        {
            errors["customerName"] = [$"Customer name must be at most {Quotation.CustomerNameMaxLength} characters."];
        }

        if (customerAddress is not null && customerAddress.Length > Quotation.CustomerAddressMaxLength)
        {
            errors["customerAddress"] = [$"Address must be at most {Quotation.CustomerAddressMaxLength} characters."];
        }

        if (customerPhone is not null && customerPhone.Length > Quotation.CustomerPhoneMaxLength)
        {
            errors["customerPhone"] = [$"Phone must be at most {Quotation.CustomerPhoneMaxLength} characters."];
        }

        // Returning here before any lookup guarantees that every ProductId and Quantity is
        // non-null, which the ! operators below rely on.
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        if (request.CustomerId is not null)
        {
            Customer? customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == request.CustomerId, cancellationToken);

            if (customer is null)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["customerId"] = ["The selected customer does not exist."],
                });
            }

            // A name typed in the request takes precedence over the stored customer name.
            customerName ??= customer.Name;
        }

        // Distinct loads each product once even when it appears on several lines; ids with no
        // matching product simply have no dictionary entry and are reported per line below.
        List<Guid> productIds = [.. lineRequests.Select(l => l.ProductId!.Value).Distinct()];

        Dictionary<Guid, Product> products = await db.Products.Where(p => productIds.Contains(p.Id))
            .Include(p => p.TaxCategory)
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        // A single timestamp is used so both dates come from the same instant: created at 10:00
        // UTC with 14 days, ValidUntil falls 14 days later at 10:00 UTC.
        DateTimeOffset createdAt = DateTimeOffset.UtcNow;

        // Guid.NewGuid() is version 4 and does not sort by time, so sequential ids go through Guid.CreateVersion7().

        Quotation quotation = new()
        {
            Id = Guid.CreateVersion7(),
            CustomerId = request.CustomerId,
            CustomerName = customerName,
            CustomerAddress = customerAddress,
            CustomerPhone = customerPhone,
            ShopId = shopId,
            UserId = CurrentUser.Id(http),
            CreatedAt = createdAt,
            ValidUntil = createdAt.AddDays(validDays),
            Note = note,
        };

        BusinessSettings? registerSettings = await BusinessSettings.GetAsync(db, cancellationToken);
        // Product tax is charged unless a settings row exists and turns it off.
        bool chargesProductTax = registerSettings?.ChargesProductTax ?? true;

        for (int i = 0; i < lineRequests.Count; i++)
        {
            QuotationLineRequest lineRequest = lineRequests[i];

            // A missing or inactive product is recorded and the loop continues, so every bad line
            // is reported together.
            if (!products.TryGetValue(lineRequest.ProductId!.Value, out Product? product) || !product.IsActive)
            {
                errors[$"lines[{i}].productId"] = ["Product not found or inactive."];
                continue;
            }

            (PricedLine? price, string? error) = LinePricing.Price(product, lineRequest.Quantity!.Value, lineRequest.Discount ?? 0, null, chargesProductTax);

            // A null price carries LinePricing's message, which is filed under that line's
            // discount key.
            if (price is null)
            {
                errors[$"lines[{i}].discount"] = [error!];
                continue;
            }

            // The SKU, name, price and tax values are copied onto the line, so the saved quotation
            // keeps them as they were at creation.
            quotation.Lines.Add(new QuotationLine
            {
                Id = Guid.CreateVersion7(),
                QuotationId = quotation.Id,
                ProductId = product.Id,
                Sku = product.Sku,
                ProductName = product.Name,
                Quantity = price.Quantity,
                UnitPrice = price.UnitPrice,
                Discount = price.Discount,
                LineTotal = price.LineTotal,
                TaxName = price.TaxName,
                TaxRate = price.TaxRate,
                TaxAmount = price.TaxAmount,
            });
        }

        // If any line failed pricing, nothing is added to the context and nothing is saved.
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // Subtotal adds each line's discount back onto its total: a line totalling 90 with a 10
        // discount adds 100 to Subtotal, 10 to DiscountTotal and 90 to Total.
        quotation.Subtotal = quotation.Lines.Sum(l => l.LineTotal + l.Discount);
        quotation.DiscountTotal = quotation.Lines.Sum(l => l.Discount);
        quotation.Total = quotation.Lines.Sum(l => l.LineTotal);
        quotation.TaxTotal = quotation.Lines.Sum(l => l.TaxAmount);

        db.Quotations.Add(quotation);

        await db.SaveChangesAsync(cancellationToken);

        // The Location value points at the single-quotation GET route for the new id.
        return Results.Created($"/quotations/{quotation.Id}", ToResponse(quotation));
    }

    /// <summary>
    /// Both the GET and create endpoints use this mapping; it copies the header fields and maps the
    /// lines in list order.
    /// </summary>
    private static QuotationResponse ToResponse(Quotation q) => new(
        q.Id, q.Number, q.CreatedAt, q.ValidUntil,
        q.CustomerId, q.CustomerName, q.CustomerAddress, q.CustomerPhone, q.Note,
        q.Subtotal, q.DiscountTotal, q.Total, q.TaxTotal,
        [.. q.Lines.Select(l => new QuotationLineResponse(l.ProductId, l.Sku, l.ProductName, l.Quantity, l.UnitPrice, l.Discount, l.LineTotal, l.TaxName, l.TaxRate, l.TaxAmount))]);
}

/// <summary>
/// A quotation on the register's Quotations list, with its total and its number of lines.
/// </summary>
public sealed record QuotationSummaryResponse(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    DateTimeOffset ValidUntil,
    string? CustomerName,
    decimal Total,
    int LineCount);
