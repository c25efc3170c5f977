using System;
using System.ComponentModel;

namespace ZalveRex.Services;

/// <summary>
/// One fiscal (eTIMS) document, mirrored from the service.
/// </summary>
/// <param name="Id">Document identifier.</param>
/// <param name="SaleId">The sale the document belongs to.</param>
/// <param name="SaleNumber">Sale number.</param>
/// <param name="Total">The Total value.</param>
/// <param name="SoldAt">The SoldAt value.</param>
/// <param name="Status">Signing status.</param>
/// <param name="Mode">Fiscal mode.</param>
/// <param name="Attempts">The Attempts value.</param>
/// <param name="LastError">The LastError value.</param>
/// <param name="ReceiptNumber">Fiscal receipt number.</param>
/// <param name="SignedAt">The SignedAt value.</param>
public sealed record FiscalDocumentDto(
    Guid Id,
    Guid SaleId,
    long SaleNumber,
    decimal Total,
    DateTimeOffset SoldAt,
    string Status,
    string Mode,
    int Attempts,
    string? LastError,
    string? ReceiptNumber,
    DateTimeOffset? SignedAt)
{
    /// <summary>
    /// Local time with the current culture's short date and time pattern, so the text differs per
    /// machine and culture.
    /// </summary>
    public string SoldText => SoldAt.ToLocalTime().ToString("g");

    /// <summary>
    /// Any status other than the exact, case-sensitive "Signed" allows a retry, including states
    /// the client does not otherwise know.
    /// </summary>
    public bool CanRetry => Status != "Signed";
}

/// <summary>
/// Result of probing the configured intake URL and credential.
/// </summary>
/// <param name="Ok">Whether the operation succeeded.</param>
/// <param name="Message">Message text.</param>
public sealed record FiscalTestDto(bool Ok, string Message);

/// <summary>
/// One tax category and the ZRA tax code mapped to it.
/// </summary>
public sealed class TaxCodeRow
{
    /// <summary>
    /// Identifier of the tax category, or <see cref="Guid.Empty"/> for the missing-category row.
    /// </summary>
    public Guid TaxCategoryId { get; init; }

    /// <summary>
    /// Gets or sets the tax category name.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Gets or sets the rate percentage.
    /// </summary>
    public decimal RatePercent { get; init; }

    /// <summary>
    /// Gets or sets the mapped ZRA tax code.
    /// </summary>
    public string? ZraTaxCode { get; set; }

    /// <summary>
    /// Gets the display text.
    /// </summary>
    public string Text => TaxCategoryId == Guid.Empty
        ? Name
        : $"{Name} ({RatePercent:0.##}%)";
}

/// <summary>
/// One product and its eTIMS item-code state, mirrored from the service.
/// </summary>
public sealed class ItemCodeRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backs ItemClassCode so its setter can raise change notification for bound views.
    /// </summary>
    private string? _itemClassCode;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProductId { get; init; }

    public long ProductNumber { get; init; }

    public string Name { get; init; } = "";

    public string? ItemClassCode
    {
        get => _itemClassCode;
        // Raises the event on every assignment, even when the value is unchanged.
        set
        {
            _itemClassCode = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemClassCode)));
        }
    }

    /// <summary>
    /// Unlike ItemClassCode, the unit codes raise no change notification, so a binding will not see
    /// changes made to them in code.
    /// </summary>
    public string? PackagingUnitCode { get; set; }

    public string? QuantityUnitCode { get; set; }

    public string? Category { get; init; }

    /// <summary>
    /// Init-only: the client displays this code but never sends it back when saving.
    /// </summary>
    public string? ZraItemCode { get; init; }
}
