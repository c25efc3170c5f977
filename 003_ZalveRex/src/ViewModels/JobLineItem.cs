using System.Runtime.CompilerServices;

namespace ZalveRex.ViewModels;

/// <summary>
/// One line of a job: a part or a piece of labour. Names the mechanic who did
/// it, says what is in stock ("in stock 8" or "Order: 2 here"), and invoices
/// with the VAT folded in: the add-on VAT is taken out of the VAT-inclusive
/// total, for both parts and labour.
/// </summary>
public sealed class JobLineItem : Bindable
{
    private string _description;
    private string _mechanic;
    private decimal _quantity;
    private decimal _unitPrice;

    public JobLineItem(string kind, Guid productId, string sku, string description, string mechanic, decimal quantity, decimal unitPrice, decimal? onHand, decimal taxRate)
    {
        Kind = kind;
        ProductId = productId;
        Sku = sku;
        _description = description;
        _mechanic = mechanic;
        _quantity = quantity;
        _unitPrice = unitPrice;
        OnHand = onHand;
        TaxRate = taxRate;
    }

    public string Kind { get; }
    public bool IsLabour => Kind == "Labour";
    public Guid ProductId { get; }
    public string Sku { get; }
    public decimal? OnHand { get; }
    public decimal TaxRate { get; }

    public string Description
    {
        get => _description;
        set => Set(ref _description, value ?? "");
    }

    public string Mechanic
    {
        get => _mechanic;
        set => Set(ref _mechanic, value);
    }

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // A zero or negative quantity is ignored rather than stored, so the line keeps its
            // last positive quantity and no change is raised.
            if (value <= 0m)
            {
                return;
            }
            // Stock text and the short flag both compare on-hand with quantity, so they are raised
            // with the total.
            Set(ref _quantity, value);
            Raise(nameof(LineTotal));
            Raise(nameof(TaxAmount));
            Raise(nameof(StockText));
            Raise(nameof(IsShort));
        }
    }

    public decimal UnitPrice
    {
        get => _unitPrice;
        set
        {
            // A zero price is allowed (a free item); only a negative one is dropped.
            if (value < 0m)
            {
                return;
            }
            Set(ref _unitPrice, value);
            Raise(nameof(LineTotal));
            Raise(nameof(TaxAmount));
        }
    }

    /// <summary>Inc-VAT line total: quantity x unit price.</summary>
    public decimal LineTotal => decimal.Round(_quantity * _unitPrice, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The VAT inside the line total: prices include VAT, so it comes out
    /// of the total.
    /// </summary>
    public decimal TaxAmount => decimal.Round(LineTotal * TaxRate / (100m + TaxRate), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Null on-hand means stock is not tracked for this line, and the text is empty. With 2 on hand
    /// and a quantity of 5 it reads "Order: 2 here".
    /// </summary>
    public string StockText => OnHand is { } on
        ? on >= _quantity ? $"In stock {on:0.##}" : on > 0m ? $"Order: {on:0.##} here" : "Order: none here"
        : "";

    /// <summary>
    /// Never true when on-hand is null, so untracked lines are never flagged short.
    /// </summary>
    public bool IsShort => OnHand is { } on && on < _quantity;
}
