/*
 * Serves HTTP endpoints under /vehicles/plates to list, look up and save cars by normalized plate.
 * List and get read without tracking and project straight into CustomerVehicleResponse. Put goes
 * through UpsertAsync, which validates, then finds or creates the tracked car and sets its fields;
 * the caller commits with SaveChangesAsync. UpsertAsync is internal so other callers share the
 * same checks and lookup, choosing with keepNote whether the given note is written.
 */
namespace ZalveRex.Api.Vehicles;

using ZalveRex.Api.Customers;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;

using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

public static class CustomerVehicleEndpoints
{
    public static IEndpointRouteBuilder MapCustomerVehicleEndpoints(this IEndpointRouteBuilder app)
    {
        // GET and PUT normalize the plate segment, so 'บ.น. 1234' and 'บน1234' reach the same car.
        var group = app.MapGroup("/vehicles/plates");
        group.MapGet("/", ListAsync);
        group.MapGet("/{plate}", GetAsync);
        group.MapPut("/{plate}", SaveAsync);
        return app;
    }

    static async Task<IResult> ListAsync(
        string? search,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // At most 50 rows come back, sorted by UpdatedAt, which UpsertAsync sets on every save.
        var query = db.CustomerVehicles.AsNoTracking();

        var needle = search?.Trim() ?? "";
        if (needle.Length > 0)
        {
            // Plate holds normalized text, so the term is normalized too: 'ab-12' becomes %AB12%.
            var plate = $"%{Escape(CustomerVehicle.Normalize(needle))}%";
            // Make, model and customer name are stored as typed, so they match the trimmed raw
            // term.
            var pattern = $"%{Escape(needle)}%";
            // ILike ignores case and takes backslash as its escape character, matching Escape; a
            // car matches if any one field does.
            query = query.Where(c =>
                EF.Functions.ILike(c.Plate, plate, @"\")
                || EF.Functions.ILike(c.Make, pattern, @"\")
                || (c.Model != null && EF.Functions.ILike(c.Model, pattern, @"\"))
                || (c.Customer != null && EF.Functions.ILike(c.Customer.Name, pattern, @"\")));
        }

        // The newest first.
        return TypedResults.Ok(await query
            .OrderByDescending(c => c.UpdatedAt)
            .Take(50)
            .Select(c => new CustomerVehicleResponse(
                c.PlateText,
                c.Make,
                c.Model,
                c.Year,
                c.CustomerId,
                c.Customer == null ? null : c.Customer.Name,
                c.Customer == null ? null : c.Customer.Phone,
                c.Note))
            .ToListAsync(ct));
    }

    static async Task<IResult> GetAsync(
        string plate,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // An exact match on the normalized key; Tidy only echoes the plate back readably when
        // nothing is found.
        var key = CustomerVehicle.Normalize(plate);
        var car = await db.CustomerVehicles.AsNoTracking()
            .Where(c => c.Plate == key)
            .Select(c => new CustomerVehicleResponse(
                c.PlateText,
                c.Make,
                c.Model,
                c.Year,
                c.CustomerId,
                c.Customer == null ? null : c.Customer.Name,
                c.Customer == null ? null : c.Customer.Phone,
                c.Note))
            .FirstOrDefaultAsync(ct);

        return car is null
            ? TypedResults.NotFound(new ApiProblem<string>($"No car with plate {CustomerVehicle.Tidy(plate)} yet."))
            : TypedResults.Ok(car);
    }

    static async Task<IResult> SaveAsync(
        string plate,
        SaveCustomerVehicleRequest request,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        // keepNote is false, so the request's note replaces the car's, and a blank note clears it.
        var (car, errors) = await UpsertAsync(db, plate, request.Make, request.Model, request.Year, request.CustomerId, request.Note, false, ct);
        if (errors is not null)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // UpsertAsync only stages changes on the context; nothing is written before this call.
        await db.SaveChangesAsync(ct);
        return TypedResults.Ok(new CustomerVehicleResponse(
            car!.PlateText, car.Make, car.Model, car.Year, car.CustomerId, car.Customer?.Name, car.Customer?.Phone, car.Note));
    }

    // The car behind a plate, made or changed. One place for this, so
    // saving a car from its own page and saving it out of a ticket
    // both check, and find, the same way.
    //
    // A car already in the list keeps its year and its customer when
    // those are left blank.
    //
    // keepNote leaves a note already on the car where it is. Retyping
    // a plate recognises a car, and a car's standing notes ('V6',
    // 'ติด GPS') are theirs - a job's note isn't.
    internal static async Task<(CustomerVehicle? Car, Dictionary<string, string[]>? Errors)> UpsertAsync(
        DaltanoDbContext db,
        string plate,
        string? make,
        string? model,
        int? year,
        Guid? customerId,
        string? note,
        bool keepNote,
        CancellationToken ct)
    {
        // Each failing field gets its own entry, so a client sees every problem at once.
        var errors = new Dictionary<string, string[]>();

        var key = CustomerVehicle.Normalize(plate);
        make = string.IsNullOrWhiteSpace(make) ? null : make.Trim();
        model = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        var platelength = key.Length;
        // Length is counted on the normalized key: 'บ.น. 1234' becomes 'บน1234', six characters.
        if (platelength is < 2 or > CustomerVehicle.PlateMaxLength)
        {
            errors["plate"] = ["Type the number plate (2 to 20 letters and numbers)."];
        }

        if (make is null)
        {
            errors["make"] = ["Choose or type the make (Toyota, Nissan...)."];
        }
        else if (make.Length > CustomerVehicle.NameMaxLength)
        {
            errors["make"] = [$"Make: at most {CustomerVehicle.NameMaxLength} characters."];
        }

        if (model is not null && model.Length > CustomerVehicle.NameMaxLength)
        {
            errors["model"] = [$"Model: at most {CustomerVehicle.NameMaxLength} characters."];
        }

        // The upper bound moves with the clock: in UTC year Y, years 1950 through Y+1 pass.
        if (year is not null && (year < 1950 || year > DateTime.UtcNow.Year + 1))
        {
            errors["year"] = ["Year: from 1950 to next year."];
        }

        if (note is not null && note.Length > CustomerVehicle.NoteMaxLength)
        {
            errors["note"] = [$"Note: at most {CustomerVehicle.NoteMaxLength} characters."];
        }

        Customer? customer = null;
        if (customerId is not null)
        {
            // Looked up even when other fields failed, so a bad customer id is reported with them.
            customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct);
            if (customer is null)
            {
                errors["customerId"] = ["The chosen customer does not exist."];
            }
        }

        // Returning here leaves the context without any new or changed car.
        if (errors.Count > 0)
        {
            return (null, errors);
        }

        var now = DateTimeOffset.UtcNow;
        // Include loads the customer so SaveAsync can answer with its name and phone.
        var car = await db.CustomerVehicles.Include(c => c.Customer).FirstOrDefaultAsync(c => c.Plate == key, ct);
        if (car is null)
        {
            // A new car joins the context at once; Plate, the key, is set only here.
            car = new CustomerVehicle
            {
                Id = Guid.CreateVersion7(),
                Plate = key,
                CreatedAt = now
            };
            db.CustomerVehicles.Add(car);
        }

        // PlateText takes the latest spelling on every save.
        car.PlateText = CustomerVehicle.Tidy(plate);
        car.Make = make!;
        // Unlike year and customer, a blank model clears the stored one.
        car.Model = model;
        car.Year = year ?? car.Year;
        // A null customerId never unlinks a customer already on the car.
        if (customer is not null)
        {
            car.CustomerId = customer.Id;
            car.Customer = customer;
        }
        // With keepNote set the given note is never written, so a car created this way starts
        // without one.
        if (!keepNote)
        {
            car.Note = note;
        }
        car.UpdatedAt = now;

        return (car, null);
    }

    // Escape the LIKE wildcards so a search for 1_3 finds 1_3 and
    // not 1X3.
    static string Escape(string text) => text.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
}
