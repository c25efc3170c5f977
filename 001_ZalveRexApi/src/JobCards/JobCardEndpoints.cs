/*
 * Serves the HTTP API for workshop job cards: listing and reading them, creating and editing their
 * customer, vehicle and part/labour lines, moving them between statuses, and recording a deposit.
 * Each write loads the card tracked, checks that it is still open, changes it, saves, and answers
 * with ToResponseAsync, which adds stock on hand and the linked sale number. Create and edit both
 * go through ApplyAsync, which validates the whole request, rebuilds the lines from catalogue
 * products and copies the header fields only after every check passes. Deposit rules span several
 * handlers: a card can't be cancelled while its deposit is open, and its lines can't total less
 * than that deposit.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Customers;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;
using ZalveRex.Api.Vehicles;

namespace ZalveRex.Api.JobCards;

public static class JobCardEndpoints
{
    /// <summary>
    /// Registers six routes under one group; the {id:guid} constraint means a non-GUID id matches
    /// none of the id routes.
    /// </summary>
    public static IEndpointRouteBuilder MapJobCardEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/job-cards");

        group.MapGet("/", ListAsync);
        group.MapGet("/{id:guid}", GetAsync);
        group.MapPost("/", CreateAsync);
        group.MapPut("/{id:guid}", UpdateAsync);
        // Status and deposit have their own routes, and ApplyAsync sets neither, so a PUT can
        // never change them.
        group.MapPost("/{id:guid}/status", SetStatusAsync);
        group.MapPost("/{id:guid}/deposit", SetDepositAsync);

        return app;
    }

    // ---------- reads ----------

    private static async Task<IResult> ListAsync(
        string? search,
        bool? open,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // List results are limited to the caller's shop.
        var shopId = ShopContext.From(http);
        IQueryable<JobCard> query = db.JobCards.AsNoTracking().Where(j => j.ShopId == shopId);

        // A missing open flag counts as open: only an explicit open=false also returns invoiced
        // and cancelled cards.
        if (open != false)
            query = query.Where(j => j.Status != JobCardStatus.Invoiced && j.Status != JobCardStatus.Cancelled);

        var text = search?.Trim() ?? "";

        if (text.Length > 0)
        {
            // Numeric text, with or without leading '#', is an exact job-number match, so "#1042"
            // and "1042" both find card 1042 and never search names.
            if (long.TryParse(text.TrimStart('#'), out var number))
                query = query.Where(j => j.Number == number);
            else
            {
                // The input is escaped with '\' as the LIKE escape character, so "50%" becomes
                // "%50\%%" and matches a literal percent sign; ILike makes the match
                // case-insensitive.
                var pattern = $"%{Escape(text)}%";
                // Plates get a second test: the stored plate with spaces removed is compared with
                // the normalised search text, escaped the same way.
                var plate = CustomerVehicle.Normalize(text);

                query = query.Where(j =>
                    EF.Functions.ILike(j.CustomerName, pattern, "\\") ||
                    (j.Plate != null &&
                     (EF.Functions.ILike(j.Plate, pattern, "\\") ||
                      EF.Functions.ILike(j.Plate.Replace(" ", ""), $"%{Escape(plate)}%", "\\"))) ||
                    (j.VehicleMake != null && EF.Functions.ILike(j.VehicleMake, pattern, "\\")) ||
                    (j.VehicleModel != null && EF.Functions.ILike(j.VehicleModel, pattern, "\\")));
            }
        }

        // Newest-updated first, at most 200 rows; Total is summed in SQL over decimal? because a
        // sum over a card with no lines is NULL, which the ?? turns into 0.
        var list = await query
            .OrderByDescending(j => j.UpdatedAt)
            .Take(200)
            .Select(j => new
            {
                j.Id,
                j.Number,
                j.Status,
                j.CustomerName,
                j.Plate,
                j.VehicleMake,
                j.VehicleModel,
                j.VehicleYear,
                Total = j.Lines.Sum(l => (decimal?)l.LineTotal) ?? 0,
                j.Deposit,
                j.UpdatedAt
            })
            .ToListAsync(ct);

        // The vehicle label is built in memory after the query, skipping blank parts, so make
        // "Toyota", no model and year 2015 give "Toyota 2015".
        return Results.Ok(list.Select(j => new JobCardSummaryResponse(
            j.Id,
            j.Number,
            j.Status.ToString(),
            j.CustomerName,
            j.Plate,
            string.Join(" ", new[]
                {
                    j.VehicleMake,
                    j.VehicleModel,
                    j.VehicleYear?.ToString()
                }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            j.Total,
            j.Deposit,
            j.UpdatedAt)));
    }

    private static async Task<IResult> GetAsync(
        Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Read without tracking; the shop id is passed on only for the stock-level lookup in the
        // response.
        var job = await LoadAsync(db, id, track: false, ct);

        return job is null
            ? NotFound()
            : Results.Ok(await ToResponseAsync(db, job, ShopContext.From(http), ct));
    }

    // ---------- writes ----------

    private static async Task<IResult> CreateAsync(
        SaveJobCardRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // ForWriteAsync yields either the shop id or an error result, which is returned unchanged.
        var (shopId, shopError) = await ShopContext.ForWriteAsync(http, db, ct);

        if (shopError is not null)
            return shopError;

        var now = DateTimeOffset.UtcNow;

        var job = new JobCard
        {
            Id = Guid.CreateVersion7(),
            ShopId = shopId,
            UserId = CurrentUser.Id(http),
            CreatedAt = now
        };

        // On validation errors the card is never added to the context, so nothing is written.
        var errors = await ApplyAsync(db, job, request, now, ct);

        if (errors is not null)
            return Results.ValidationProblem(errors);

        db.JobCards.Add(job);
        await db.SaveChangesAsync(ct);

        return Results.Created($"/job-cards/{job.Id}", await ToResponseAsync(db, job, shopId, ct));
    }

    private static async Task<IResult> UpdateAsync(
        Guid id,
        SaveJobCardRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // Tracked and with its lines, so the removals and additions below are saved together by
        // one SaveChangesAsync.
        var job = await LoadAsync(db, id, track: true, ct);

        if (job is null)
            return NotFound();

        if (!job.IsOpen)
            return Closed(job);

        var now = DateTimeOffset.UtcNow;

        // Existing lines are deleted and rebuilt from the request, so the PUT body must carry
        // every line; on validation errors SaveChangesAsync is not reached in this request.
        db.JobCardLines.RemoveRange(job.Lines);
        job.Lines.Clear();

        var errors = await ApplyAsync(db, job, request, now, ct);

        if (errors is not null)
            return Results.ValidationProblem(errors);

        await db.SaveChangesAsync(ct);

        return Results.Ok(await ToResponseAsync(db, job, ShopContext.From(http), ct));
    }

    private static async Task<IResult> SetStatusAsync(
        Guid id,
        JobStatusRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // Invoiced is refused here because invoicing happens at the till; any other status name is
        // accepted case-insensitively.
        if (!Enum.TryParse(request.Status, ignoreCase: true, out JobCardStatus status) ||
            status == JobCardStatus.Invoiced)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["status"] = ["Choose Draft, Sent, Approved or Cancelled. Invoice it at the till."]
            });

        var job = await LoadAsync(db, id, track: true, ct);

        if (job is null)
            return NotFound();

        if (!job.IsOpen)
            return Closed(job);

        // Cancelling is blocked while the deposit is open so that money received is not left on a
        // cancelled card.
        if (status == JobCardStatus.Cancelled && job.DepositOpen)
            return Results.Conflict(new { error = $"This job has a deposit of K {job.Deposit:N2}. Give it back and remove the deposit first, or invoice the job." });

        // The pattern binds first: Sent or Approved with no lines is refused, while Draft and
        // Cancelled may have none.
        if (status is JobCardStatus.Sent or JobCardStatus.Approved && job.Lines.Count == 0)
            return Results.Conflict(new { error = "Add the parts and labour first." });

        // Only the status and timestamp change; lines and deposit stay as they are.
        job.Status = status;
        job.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);

        return Results.Ok(await ToResponseAsync(db, job, ShopContext.From(http), ct));
    }

    private static async Task<IResult> SetDepositAsync(
        Guid id,
        JobDepositRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        var job = await LoadAsync(db, id, track: true, ct);

        if (job is null)
            return NotFound();

        if (!job.IsOpen)
            return Closed(job);

        // A missing amount means 0, which clears the deposit and all its details below.
        var amount = request.Amount ?? 0;
        var errors = new Dictionary<string, string[]>();

        // Cash is used when an amount is given but no method.
        var method = PaymentMethod.Cash;
        var reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim();

        if (amount < 0 || !Money.HasAtMostTwoDecimals(amount))
            errors["amount"] = ["Deposit: 0 or more, with at most 2 decimals."];
        else if (amount > 0)
        {
            // The cap is the current lines' total: lines of 150.00 and 80.00 allow a deposit of at
            // most 230.00.
            if (amount > job.Lines.Sum(l => l.LineTotal))
                errors["amount"] = ["The deposit can't be more than the job's total."];
        }

        // The method is parsed only for a positive amount; with amount 0 any method text is
        // ignored.
        if (amount > 0 && request.Method is not null &&
            !Enum.TryParse(request.Method, ignoreCase: true, out method))
            errors["method"] = ["Cash, MobileMoney or Card."];

        // Reference length is checked even for amount 0, although it is then discarded.
        if (reference is not null && reference.Length > JobCard.ReferenceMaxLength)
            errors["reference"] = [$"Reference: at most {JobCard.ReferenceMaxLength} characters."];

        if (errors.Count > 0)
            return Results.ValidationProblem(errors);

        // Wrote off against a sale -> changing it would unsettle that sale.
        if (job.DepositSaleId is not null)
            return Results.Conflict(new { error = "The deposit is already counted in a sale." });

        var now = DateTimeOffset.UtcNow;

        // A positive amount records method, reference, receiver and time again on every change; 0
        // nulls them all.
        job.Deposit = amount;
        job.DepositMethod = amount > 0 ? method : null;
        job.DepositReference = amount > 0 ? reference : null;
        job.DepositReceivedAt = amount > 0 ? now : null;
        job.DepositReceivedByUserId = amount > 0 ? CurrentUser.Id(http) : null;
        job.UpdatedAt = now;

        await db.SaveChangesAsync(ct);

        return Results.Ok(await ToResponseAsync(db, job, ShopContext.From(http), ct));
    }

    // ---------- internals ----------

    /// <summary>
    /// Header + lines from the request. Records the customer's car when one is named; returns
    /// field-keyed errors, or null when everything is valid.
    /// </summary>
    private static async Task<Dictionary<string, string[]>?> ApplyAsync(
        DaltanoDbContext db, JobCard job, SaveJobCardRequest request, DateTimeOffset now, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();
        // Missing lines count as none, so a card can be saved with no lines, only staying a Draft
        // until some are added.
        var lines = request.Lines ?? [];

        var name = string.IsNullOrWhiteSpace(request.CustomerName) ? null : request.CustomerName.Trim();
        var phone = string.IsNullOrWhiteSpace(request.CustomerPhone) ? null : request.CustomerPhone.Trim();
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        var plate = string.IsNullOrWhiteSpace(request.Plate) ? null : CustomerVehicle.Tidy(request.Plate);
        var make = string.IsNullOrWhiteSpace(request.Make) ? null : request.Make.Trim();
        var model = string.IsNullOrWhiteSpace(request.Model) ? null : request.Model.Trim();

        Customer? customer = null;

        // Name and phone fall back to the chosen customer's.
        if (request.CustomerId is not null)
        {
            // An unknown customer id is recorded as an error but checking goes on, so all field
            // errors come back together.
            customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == request.CustomerId, ct);

            if (customer is null)
                errors["customerId"] = ["The chosen customer does not exist."];
        }

        // Typed values win; the customer's are used only for blanks.
        name ??= customer?.Name;
        phone ??= customer?.Phone;

        if (name is null)
            errors["customerName"] = ["Type the customer's or garage's name."];
        else if (name.Length > JobCard.NameMaxLength)
            errors["customerName"] = [$"Name: at most {JobCard.NameMaxLength} characters."];

        if (phone is not null && phone.Length > JobCard.PhoneMaxLength)
            errors["customerPhone"] = [$"Phone: at most {JobCard.PhoneMaxLength} characters."];

        if (note is not null && note.Length > JobCard.NoteMaxLength)
            errors["note"] = [$"Note: at most {JobCard.NoteMaxLength} characters."];

        if (plate is not null)
        {
            // The 2–20 range is checked on the normalised plate, while the tidied form is what
            // gets stored.
            var len = CustomerVehicle.Normalize(plate).Length;

            if (len is < 2 or > 20)
                errors["plate"] = ["Number plate: 2 to 20 letters and numbers."];
        }

        if (make is not null && make.Length > 100)
            errors["make"] = ["Make: at most 100 characters."];

        if (model is not null && model.Length > 100)
            errors["model"] = ["Model: at most 100 characters."];

        // The upper bound follows the clock: in year N, years up to N+1 pass.
        if (request.Year < 1950 || request.Year > now.Year + 1)
            errors["year"] = ["Year: from 1950 to next year."];

        if (request.Mileage is < 0 or > 5_000_000)
            errors["mileage"] = ["Mileage: a number of km."];

        if (lines.Count > JobCard.MaxLines)
            errors["lines"] = [$"A job card can have at most {JobCard.MaxLines} lines."];

        // Distinct product ids are fetched in one query and looked up per line.
        var ids = lines.Where(l => l.ProductId is not null).Select(l => l.ProductId!.Value).Distinct().ToList();

        var products = await db.Products
            .AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // Each line reports only its first failure, keyed "lines[i]"; lines that pass are still
        // built so later checks see them.
        for (var i = 0; i < lines.Count; i++)
        {
            var raw = lines[i];
            var field = $"lines[{i}]";

            if (!Enum.TryParse(raw.Kind, ignoreCase: true, out JobLineKind kind))
            {
                errors[field] = ["Each line is a Part or Labour."];
                continue;
            }

            if (raw.ProductId is null || !products.TryGetValue(raw.ProductId.Value, out var product))
            {
                // A labour line is also just a product; everything must come from the catalogue.
                errors[field] = ["Choose the product for each line."];
                continue;
            }

            if (!product.IsActive)
            {
                errors[field] = [$"\"{product.Name}\" is inactive."];
                continue;
            }

            // Only labour is checked against the product type; a Part line may use any active
            // product.
            if (kind == JobLineKind.Labour && !product.IsService)
            {
                errors[field] = [$"Labour must be a service product; \"{product.Name}\" is stock. Add a service such as \"Labour per hour\" on Products."];
                continue;
            }

            var quantity = raw.Quantity ?? 0;

            // Zero or missing quantities are refused; up to three decimals allow values such as
            // 1.5 hours or 0.125 units.
            if (quantity <= 0 || !Money.HasAtMostThreeDecimals(quantity))
            {
                errors[field] = [kind == JobLineKind.Labour ? "Hours: more than 0." : "Quantity: more than 0."];
                continue;
            }

            // Only labour may override the catalogue rate; a part's requested price is ignored.
            var rate = kind == JobLineKind.Labour ? raw.UnitPrice ?? product.UnitPrice : product.UnitPrice;

            if (rate < 0 || !Money.HasAtMostTwoDecimals(rate))
            {
                errors[field] = ["Rate: 0 or more, with at most 2 decimals."];
                continue;
            }

            // A blank description falls back to the product's name.
            var description = string.IsNullOrWhiteSpace(raw.Description) ? product.Name : raw.Description.Trim();
            var mechanic = string.IsNullOrWhiteSpace(raw.Mechanic) ? null : raw.Mechanic.Trim();

            if (description.Length > 200 ||
                (mechanic?.Length ?? 0) > 100)
            {
                errors[field] = ["The description or mechanic's name is too long."];
                continue;
            }

            // Sku and description are copied onto the line, SortOrder keeps the request order, and
            // a mechanic is kept only on labour; 1.5 h × 33.33 = 49.995 rounds away from zero to
            // 50.00.
            job.Lines.Add(new JobCardLine
            {
                Id = Guid.CreateVersion7(),
                JobCardId = job.Id,
                Kind = kind,
                SortOrder = i,
                ProductId = product.Id,
                Sku = product.Sku,
                Description = description,
                Mechanic = kind == JobLineKind.Labour ? mechanic : null,
                Quantity = quantity,
                UnitPrice = rate,
                LineTotal = decimal.Round(quantity * rate, 2, MidpointRounding.AwayFromZero)
            });
        }

        // The car is recorded only once everything else is valid.
        if (plate is not null && make is not null && errors.Count == 0)
        {
            // A plate without a make is not recorded; field errors from the vehicle upsert are
            // merged under their own keys.
            var (_, vehicleErrors) = await CustomerVehicleEndpoints.UpsertAsync(
                db, plate, make, model, request.Year, customer?.Id, null, true, ct);

            if (vehicleErrors is not null)
                foreach (var (field, messages) in vehicleErrors)
                    errors[field] = messages;
        }

        if (errors.Count > 0)
            return errors;

        // Checked once the lines are rebuilt: with a 200.00 deposit open, new lines totalling
        // 180.00 are refused.
        if (job.DepositOpen &&
            job.Lines.Sum(l => l.LineTotal) < job.Deposit)
        {
            return new Dictionary<string, string[]>
            {
                ["lines"] = [$"The total can't be less than the deposit (K {job.Deposit:N2})."]
            };
        }

        // Header fields are assigned only after every check has passed.
        job.CustomerId = customer?.Id;
        // Cannot be null here, since a missing name already returned an error.
        job.CustomerName = name!;
        job.CustomerPhone = phone;
        job.Plate = plate;
        job.VehicleMake = make;
        job.VehicleModel = model;
        job.VehicleYear = request.Year;
        job.Mileage = request.Mileage;
        job.Note = note;
        job.UpdatedAt = now;

        // Lines may have been wiped and rebuilt; make sure new ones are written.
        foreach (var line in job.Lines)
            db.Entry(line).State = EntityState.Added;

        // Null tells callers the card is ready to save.
        return null;
    }

    /// <summary>
    /// Lines are always included; writers ask for tracking so their changes are saved, readers skip
    /// it.
    /// </summary>
    private static Task<JobCard?> LoadAsync(DaltanoDbContext db, Guid id, bool track, CancellationToken ct)
    {
        IQueryable<JobCard> query = db.JobCards.Include(j => j.Lines);

        return (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(j => j.Id == id, ct);
    }

    internal static async Task<JobCardResponse> ToResponseAsync(
        DaltanoDbContext db, JobCard job, Guid? shopId, CancellationToken ct)
    {
        // Lines are returned in SortOrder, the order they had in the request.
        var lines = job.Lines.OrderBy(l => l.SortOrder).ToList();

        var partIds = lines.Where(l => l.Kind == JobLineKind.Part).Select(l => l.ProductId).ToList();

        // The stock query is skipped when there are no part lines.
        var onHand = partIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : await StockLevels.GetOnHandAsync(db, partIds, shopId, ct);

        // The long? cast makes a missing sale give null rather than 0.
        var saleNumber = job.SaleId is null
            ? null
            : await db.Sales.Where(s => s.Id == job.SaleId).Select(s => (long?)s.Number).FirstOrDefaultAsync(ct);

        return new JobCardResponse(
            job.Id,
            job.Number,
            job.Status.ToString(),
            job.CustomerId,
            job.CustomerName,
            job.CustomerPhone,
            job.Plate,
            job.VehicleMake,
            job.VehicleModel,
            job.VehicleYear,
            job.Mileage,
            job.Note,
            lines.Where(l => l.Kind == JobLineKind.Part).Sum(l => l.LineTotal),
            lines.Where(l => l.Kind == JobLineKind.Labour).Sum(l => l.LineTotal),
            lines.Sum(l => l.LineTotal),
            job.Deposit,
            job.DepositMethod?.ToString(),
            job.DepositReference,
            job.DepositReceivedAt,
            job.SaleId,
            saleNumber,
            job.CreatedAt,
            job.UpdatedAt,
            lines.Select(l => new JobLineResponse(
                l.Id,
                l.Kind.ToString(),
                l.ProductId,
                l.Sku,
                l.Description,
                l.Mechanic,
                l.Quantity,
                l.UnitPrice,
                l.LineTotal,
                // Labour is done by a person, not sold off a shelf - no stock to show.
                l.Kind == JobLineKind.Part ? onHand.GetValueOrDefault(l.ProductId) : null)).ToList());
    }

    private static IResult NotFound() =>
        Results.NotFound(new { error = "Job card not found." });

    /// <summary>
    /// "already invoiced" is shown for Invoiced and "cancelled" for any other status.
    /// </summary>
    private static IResult Closed(JobCard job) =>
        Results.Conflict(new { error = $"Job card {job.Number} is {(job.Status == JobCardStatus.Invoiced ? "already invoiced" : "cancelled")}." });

    /// Escapes LIKE metacharacters so search input is matched literally.
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
