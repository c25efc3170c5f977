using System.Globalization;

namespace ZalveRex.ViewModels;

/// <summary>
/// One line of the purchase being typed: what is bought, how many, at what cost, and the
/// selling price beside it. LastCost is what was paid last time, when known.
/// </summary>
public sealed class PurchaseLineItem(Guid productId, long? productNumber, string sku, string name,
    decimal quantity, decimal unitCost, decimal sellingPrice, decimal? lastCost = null) : Bindable
{
    private decimal _quantity = quantity;
    private decimal _unitCost = unitCost;
    private decimal _sellingPrice = sellingPrice;
    private decimal? _noteQuantity;
    private string _batchNumber = "";
    private string _expiryText = "";

    public Guid ProductId { get; } = productId;
    public long? ProductNumber { get; } = productNumber;
    public string Sku { get; } = sku;
    public string Name { get; } = name;
    public decimal? LastCost { get; } = lastCost;
    /// <summary>The selling price the product had when the line was made.</summary>
    public decimal OriginalSellingPrice { get; } = sellingPrice;

    public decimal Quantity
    {
        get => _quantity;
        set { if (Set(ref _quantity, value)) RaiseSums(); }
    }

    public decimal UnitCost
    {
        get => _unitCost;
        set { if (Set(ref _unitCost, value)) RaiseSums(); }
    }

    public decimal SellingPrice
    {
        get => _sellingPrice;
        set { if (Set(ref _sellingPrice, value)) { RaiseSums(); Raise(nameof(SellingPriceChanged)); } }
    }

    /// <summary>The quantity the supplier's delivery note says, when typed.</summary>
    public decimal? NoteQuantity
    {
        get => _noteQuantity;
        set { if (Set(ref _noteQuantity, value)) { Raise(nameof(HasNoteDifference)); Raise(nameof(NoteDifferenceText)); } }
    }

    public string BatchNumber { get => _batchNumber; set => Set(ref _batchNumber, value ?? ""); }

    /// <summary>The expiry as typed or picked, dd/MM/yyyy.</summary>
    public string ExpiryText
    {
        get => _expiryText;
        set { if (Set(ref _expiryText, value ?? "")) { Raise(nameof(ExpiryDate)); Raise(nameof(ExpiryIsWrong)); } }
    }

    public DateOnly? ExpiryDate =>
        DateOnly.TryParseExact(_expiryText.Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : null;

    /// <summary>Something is typed as the expiry that isn't a date.</summary>
    public bool ExpiryIsWrong => _expiryText.Trim().Length > 0 && ExpiryDate is null;

    public decimal LineTotal => decimal.Round(_quantity * _unitCost, 2, MidpointRounding.AwayFromZero);
    public decimal SellingTotal => decimal.Round(_quantity * _sellingPrice, 2, MidpointRounding.AwayFromZero);

    /// <summary>"Loss" when it sells below cost, "Low" under a tenth above cost, else "Good".</summary>
    public string MarginLevel =>
        _sellingPrice < _unitCost ? "Loss"
        : _sellingPrice < _unitCost * 1.1m ? "Low"
        : "Good";

    public bool SellingPriceChanged => _sellingPrice != OriginalSellingPrice;

    public bool HasNoteDifference => _noteQuantity is { } note && note != _quantity;

    public string NoteDifferenceText => _noteQuantity is not { } note || note == _quantity ? ""
        : _quantity < note ? $"{note - _quantity:0.###} short"
        : $"{_quantity - note:0.###} over";

    private void RaiseSums()
    {
        Raise(nameof(LineTotal));
        Raise(nameof(SellingTotal));
        Raise(nameof(MarginLevel));
        Raise(nameof(HasNoteDifference));
        Raise(nameof(NoteDifferenceText));
    }
}
