/*
 * Keeps a local copy of the fiscal code lists and item classes from the VSDC and serves them back
 * to the admin screens. RefreshCodesAsync needs saved settings with a TPIN and a VSDC address. It
 * downloads both lists and swaps each one into the cache inside a single transaction.
 * GetCodeListAsync then reads the code table by class, and FindItemClassesAsync searches the item
 * classes. Trim is shared with the item-code save path, so codes are cleaned the same way
 * everywhere.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Fiscal;

public static partial class FiscalEndpoints
{
    /// <summary>
    /// Trims a code, turns empty into null and cuts it to 20 characters.
    /// </summary>
    internal static string? Trim(string? value)
    {
        // Null input stays null through the null-conditional call. For example, "  ABC  " becomes
        // "ABC", "   " becomes null, and a 25-character code keeps its first 20 characters.
        var v = value?.Trim();
        return string.IsNullOrEmpty(v) ? null : v.Length > 20 ? v[..20] : v;
    }

    private static async Task<IResult> RefreshCodesAsync(
        DaltanoDbContext db, VsdcFiscalGateway vsdc, CancellationToken ct)
    {
        // The settings are read with tracking because CodesUpdatedAt is written back to this same
        // row further down.
        var settings = await db.FiscalSettings.FirstOrDefaultAsync(ct);
        if (settings is null || string.IsNullOrWhiteSpace(settings.VsdcUrl) ||
            string.IsNullOrWhiteSpace(settings.Tpin))
            return Results.Conflict(new { Error = "Enter the TPIN and the VSDC address, and Save, first." });

        VsdcCodeLists lists;
        try
        {
            // A FiscalException from the gateway becomes a 409 carrying the gateway's message. Any
            // other exception is not caught here.
            lists = await vsdc.GetCodeListsAsync(settings, ct);
        }
        catch (FiscalException ex)
        {
            return Results.Conflict(new { Error = ex.Message });
        }

        // ExecuteDeleteAsync runs in the database at once, while AddRange waits for
        // SaveChangesAsync. The transaction makes the delete and the inserts commit together. If
        // anything throws before CommitAsync, disposing the transaction rolls the delete back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // If a list comes back empty, keep what we have rather than
        // wiping the cache and replacing it with nothing.
        if (lists.Codes.Count > 0)
        {
            await db.FiscalCodes.ExecuteDeleteAsync(ct);
            db.FiscalCodes.AddRange(lists.Codes);
        }

        if (lists.ItemClasses.Count > 0)
        {
            await db.FiscalItemClasses.ExecuteDeleteAsync(ct);
            db.FiscalItemClasses.AddRange(lists.ItemClasses);
        }

        // The timestamp moves forward even when both lists came back empty and the cache was kept.
        settings.CodesUpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The counts are of the downloaded lists, so a list that was kept because it came back
        // empty reports zero.
        return Results.Ok(new CodesRefreshResponse(
            lists.Codes.Count, lists.ItemClasses.Count, settings.CodesUpdatedAt.Value));
    }

    private static async Task<IResult> GetCodeListAsync(
        string classCode, DaltanoDbContext db, CancellationToken ct)
    {
        // Matching is exact on the class code. An unknown class returns 200 with an empty list.
        var rows = await db.FiscalCodes.AsNoTracking()
            .Where(c => c.ClassCode == classCode)
            .OrderBy(c => c.Code)
            .Select(c => new FiscalCodeResponse(c.Code, c.Name))
            .ToListAsync(ct);

        return Results.Ok(rows);
    }

    /// <summary>
    /// The picker searches the item-class list instead of downloading it.
    /// Only classes in use are offered.
    /// </summary>
    private static async Task<IResult> FindItemClassesAsync(
        string? q, DaltanoDbContext db, CancellationToken ct)
    {
        // The trimmed query must have at least two characters. Anything shorter returns an empty
        // list instead of scanning the table.
        if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2)
            return Results.Ok(Array.Empty<FiscalCodeResponse>());

        var pattern = $"%{q.Trim()}%";

        // ILike matches regardless of case. The pattern is tried against both the name and the
        // code. Results are sorted deepest level first, then by name, and limited to 60.
        var rows = await db.FiscalItemClasses.AsNoTracking()
            .Where(c => c.InUse && (EF.Functions.ILike(c.Name, pattern) || EF.Functions.ILike(c.Code, pattern)))
            .OrderByDescending(c => c.Level)
            .ThenBy(c => c.Name)
            .Take(60)
            .Select(c => new FiscalCodeResponse(c.Code, c.Name))
            .ToListAsync(ct);

        return Results.Ok(rows);
    }
}
