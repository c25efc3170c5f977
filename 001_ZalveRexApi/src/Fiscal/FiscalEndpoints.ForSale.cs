/*
 * Builds the fiscal block printed on a receipt. It finds the newest fiscal document for a sale
 * (kind Sale) or for a return (kind CreditNote) and maps it, together with the TPIN from the
 * settings row, into a SaleFiscalResponse. Both lookups share ToFiscalAsync, which returns null
 * when no document exists.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using FiscalDoc = ZalveRex.Api.Fiscal.FiscalDocument;

namespace ZalveRex.Api.Fiscal;

public static partial class FiscalEndpoints
{
    /// <summary>
    /// What the receipt should carry for a sale's latest fiscal document, or
    /// null if the sale never entered the queue at all.
    /// </summary>
    public static async Task<SaleFiscalResponse?> ForSaleAsync(DaltanoDbContext db, Guid saleId, CancellationToken ct)
    {
        // When a sale has been queued more than once, the document with the newest CreatedAt wins.
        var doc = await db.FiscalDocuments.AsNoTracking()
            .Where(d => d.SaleId == saleId && d.Kind == FiscalDocumentKind.Sale)
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync(ct);

        return await ToFiscalAsync(db, doc, ct);
    }

    public static async Task<SaleFiscalResponse?> ForReturnAsync(DaltanoDbContext db, Guid returnId, CancellationToken ct)
    {
        // Returns are keyed by ReturnId, and only credit-note documents are considered.
        var doc = await db.FiscalDocuments.AsNoTracking()
            .Where(d => d.ReturnId == returnId && d.Kind == FiscalDocumentKind.CreditNote)
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync(ct);

        return await ToFiscalAsync(db, doc, ct);
    }

    private static async Task<SaleFiscalResponse?> ToFiscalAsync(
        DaltanoDbContext db, FiscalDoc? doc, CancellationToken ct)
    {
        // The null result is what lets callers leave the fiscal block off the receipt.
        if (doc is null) return null;

        // This reads the TPIN from the first settings row and gives null when no settings exist.
        // The value fills the response's last field.
        var sdc = await db.FiscalSettings.AsNoTracking()
            .Select(s => s.Tpin)
            .FirstOrDefaultAsync(ct);

        return new SaleFiscalResponse(
            doc.Status.ToString(),
            doc.Mode.ToString(),
            doc.ReceiptNumber,
            doc.InternalData,
            doc.Signature,
            doc.SdcId,
            doc.MrcNo,
            doc.QrCode,
            doc.SignedAt,
            sdc);
    }
}
