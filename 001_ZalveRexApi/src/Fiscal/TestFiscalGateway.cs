/*
 * Makes fake fiscal signatures locally, using random hex for the key and the internal data, so
 * each result differs even for the same sale. Signing a sale still checks tax codes first and
 * throws a permanent FiscalException when any are missing.
 */
using System.Security.Cryptography;

namespace ZalveRex.Api.Fiscal;

/// <summary>Test mode: random test signature, never contacts ZRA. Still refuses a sale whose lines have no
/// ZRA tax code.</summary>
public sealed class TestFiscalGateway : IFiscalGateway
{
    public Task<FiscalSignature> SignSaleAsync(FiscalSale sale, FiscalSettings settings, CancellationToken ct)
    {
        // Collects the distinct names of lines whose ZraTaxCode is null or empty; for example,
        // uncoded lines Milk, Milk and Bread give Milk, Bread.
        List<string> missing = [ .. sale.Lines.Where(l => string.IsNullOrEmpty(l.ZraTaxCode)).Select(l => l.Name).Distinct() ];
        if (missing.Count > 0)
        {
            // Only the first three names appear in the message, and the failure is marked
            // permanent because retrying the same lines cannot succeed.
            throw new FiscalException("No ZRA tax code for the tax of: " + string.Join(", ", missing.Take(3)) +
                ". Set it on Settings → ZRA Smart Invoice → ZRA codes.", permanent: true);
        }
        // 8 random bytes give a 16-character hex key, used both as the Signature and as the last
        // QR field.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        return Task.FromResult(new FiscalSignature(
            ReceiptNumber: $"TEST-{sale.Number}",
            InternalData: Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
            Signature: key,
            SdcId: "TEST-SDC",
            MrcNo: "TEST-MRC",
            QrCode: $"TEST NOT A ZRA INVOICE|{settings.Tpin}|{sale.BranchId}|{sale.Number}|{key}",
            ResponseJson: null));
    }

    public Task<FiscalSignature> SignCreditNoteAsync(FiscalCreditNote note, FiscalSettings settings, CancellationToken ct)
    {
        // Credit notes skip the tax code check and take their receipt number from ReturnNumber.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        return Task.FromResult(new FiscalSignature(
            ReceiptNumber: $"TEST-CN-{note.ReturnNumber}",
            InternalData: Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
            Signature: key,
            SdcId: "TEST-SDC",
            MrcNo: "TEST-MRC",
            QrCode: $"TEST NOT A ZRA CREDIT NOTE|{settings.Tpin}|{note.Sale.BranchId}|{note.ReturnNumber}|{key}",
            ResponseJson: null));
    }

    public Task<string> TestAsync(FiscalSettings settings, CancellationToken ct) =>
        Task.FromResult("Test mode: nothing is sent to ZRA. Receipts print \"TEST - NOT A ZRA INVOICE\".");
}
