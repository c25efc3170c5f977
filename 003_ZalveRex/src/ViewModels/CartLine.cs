using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace ZalveRex.ViewModels;

/// <summary>One line in the basket. Holds the quantity and discount the cashier sets.</summary>
public sealed partial class CartLine : INotifyPropertyChanged
{
    private decimal _discount;
    private string? _note;
    private decimal _quantity = 1m;

    public string Details { get; set; } = "";

    public CartLine(Guid productId, string sku, string name, decimal unitPrice, bool isService, decimal taxRate, decimal? maxDiscountPercent, decimal onHand, decimal? reorderLevel)
    {
        OnHand = onHand;
        ReorderLevel = reorderLevel;
        MaxDiscountPercent = maxDiscountPercent;
        ProductId = productId;
        Sku = sku;
        Name = name;
        UnitPrice = unitPrice;
        IsService = isService;
        TaxRate = taxRate;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProductId { get; }
    public Guid? TabLineId { get; init; }
    /// <summary>The line was brought in from a bar tab to be paid.</summary>
    public bool IsFromTab => TabLineId is not null;
    /// <summary>When set, this sale line comes from a job card part; used when recording payment.</summary>
    public Guid? JobCardLineId { get; init; }
    /// <summary>True when this line is being charged to a hotel room folio (settled at checkout, not now).</summary>
    public bool IsRoomCharge { get; init; }
    public Guid? CategoryId { get; init; }
    public bool IsHappyHour { get; init; }
    /// <summary>The choices the customer made for this line (e.g. "Well done", "+Extra cheese"), shown to the kitchen and customer.</summary>
    public IReadOnlyList<Guid>? ChoiceIds { get; init; }
    public string? ChoicesText { get; init; }
    /// <summary>What the kitchen docket shows beneath the item name.</summary>
    public string? KitchenNote => string.Join("  ·  ", new[] { ChoicesText, Note }.Where(t => !string.IsNullOrWhiteSpace(t))) is { Length: > 0 } s ? s : null;

    /// <summary>Free note for this line, e.g. "no ice".</summary>
    public string? Note
    {
        get => _note;
        set
        {
            var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (_note != v) { _note = v; Changed(); }
        }
    }

    /// <summary>What the receipt and the kitchen docket show for this line: name plus the choices and note.</summary>
    public string DisplayName => Name
        + (ChoicesText is null ? "" : "  [" + ChoicesText + "]")
        + (Note is null ? "" : "  (" + Note + ")")
        + (IsHappyHour ? "  [happy hour]" : "")
        + (IsFromTab ? "  [tab]" : "")
        + (IsRoomCharge ? "  [room]" : "");
    /// <summary>Image version stamp from the product, used to fetch the thumbnail.</summary>
    public long? ImageVersion { get; set; }
    public string Sku { get; }
    public string Name { get; }
    public decimal UnitPrice { get; }
    public bool IsService { get; }
    public decimal TaxRate { get; }
    public decimal? MaxDiscountPercent { get; }
    public decimal OnHand { get; }
    public decimal? ReorderLevel { get; }

    /// <summary>Low-stock (remaining after this line ≤ ReorderLevel) or negative on-hand warning; null otherwise.</summary>
    public string? StockWarning
    {
        get
        {
            if (IsService) return null;
            var newQty = OnHand - Quantity;
            // Negative remainder means the line sells more than is on hand; the warning then
            // quotes the stock figure, not the shortfall.
            if (newQty < 0m) return $"{Name}: only {OnHand:0.###} in stock!";
            // With no reorder level the threshold is zero, so selling the last unit still warns.
            if (newQty <= (ReorderLevel ?? 0m)) return $"{Name}; Quantity: {newQty:0.###} remaining!";
            return null;
        }
    }

    /// <summary>Discount expressed as % of gross, matching the manager cap which is a percentage.</summary>
    public decimal DiscountPercent => Gross == 0m ? 0m : Math.Round(Discount * 100m / Gross, 2);

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // Zero or negative input resets to one rather than leaving an empty line; three
            // decimals allow weighed goods.
            var v = value > 0m ? Math.Round(value, 3) : 1m;
            if (_quantity == v) return;
            _quantity = v;
            // Lowering the quantity can shrink Gross below the existing discount, so the discount
            // is cut back here without going through its setter. E.g. 2 × 10.00 with 15.00 off,
            // set to 1: discount becomes 10.00.
            if (_discount > Gross) _discount = Gross;
            Changed();
        }
    }

    /// <summary>Absolute discount, never more than the line itself and never negative.</summary>
    public decimal Discount
    {
        get => _discount;
        set
        {
            // Rounded first, then clamped to 0..Gross, so LineTotal can never go negative.
            var v = Math.Clamp(Math.Round(value, 2), 0m, Gross);
            if (_discount == v) return;
            _discount = v;
            Changed();
        }
    }

    /// <summary>
    /// E.g. 3 × 0.335 = 1.005 rounds to 1.01.
    /// </summary>
    public decimal Gross => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);

    /// <summary>What the customer pays for this line.</summary>
    public decimal LineTotal => Gross - Discount;

    /// <summary>VAT portion contained in <see cref="LineTotal"/>: extracted from the gross, never added.</summary>
    public decimal TaxAmount => TaxRate <= 0m ? 0m : Math.Round(LineTotal * TaxRate / (100m + TaxRate), 2, MidpointRounding.AwayFromZero);

    public string QuantityText => $"x{Quantity:0.###}";
    public string TaxRateText => $"{TaxRate:0.##}%";
    public string DiscountText => Discount > 0m ? $"-K {Discount:N2}" : "";

    private void Changed([CallerMemberName] string? propertyName = null)
    {
        // Quantity and Discount change each other, and every derived text depends on both, so all
        // are raised together whichever one changed.
        foreach (var p in new[] { propertyName, nameof(Quantity), nameof(Discount), nameof(Gross), nameof(LineTotal), nameof(TaxAmount), nameof(QuantityText), nameof(DiscountText), nameof(DisplayName) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }
}
