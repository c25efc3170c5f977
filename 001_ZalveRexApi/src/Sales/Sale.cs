using ZalveRex.Api.Customers;

namespace ZalveRex.Api.Sales;

/// <summary>
/// A posted sale with its lines and payments. Configured in DaltanoDbContext and PhoneSales.Configure.
/// </summary>
public sealed class Sale
{
    public Guid Id { get; set; }

    /// <summary>The receipt number; identity-always, so only the database issues it.</summary>
    public long Number { get; set; }

    /// <summary>When the sale was priced (a replayed offline sale keeps its own time); UTC.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>When the server stored it.</summary>
    public DateTimeOffset RecordedAt { get; set; }

    /// <summary>Null = walk-in.</summary>
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }

    public Guid? ShopId { get; set; }
    public Guid? UserId { get; set; }
    public string? Note { get; set; }

    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal Total { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal ReturnedTotal { get; set; }

    public List<SaleLine> Lines { get; set; } = [];
    public List<SalePayment> Payments { get; set; } = [];

    /// <summary>The id a till or phone gave the sale, so a sale sent again is not taken twice.</summary>
    public Guid? ClientSaleId { get; set; }
    public Guid? SalesPhoneId { get; set; }
    public string? PhoneReceipt { get; set; }
    public string? PhoneFlags { get; set; }
    public bool PhoneFlagsChecked { get; set; }
}
