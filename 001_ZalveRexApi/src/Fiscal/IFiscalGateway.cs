namespace ZalveRex.Api.Fiscal;

/// <summary>How the app has sales and credit notes signed by the tax authority.</summary>
public interface IFiscalGateway
{
    /// <summary>
    /// Returns a FiscalSignature for the sale under the given settings.
    /// </summary>
    Task<FiscalSignature> SignSaleAsync(FiscalSale sale, FiscalSettings settings, CancellationToken ct);

    Task<FiscalSignature> SignCreditNoteAsync(FiscalCreditNote note, FiscalSettings settings, CancellationToken ct);

    /// <summary>
    /// Checks the settings and returns a text result without signing a document.
    /// </summary>
    Task<string> TestAsync(FiscalSettings settings, CancellationToken ct);
}
