namespace ZalveRex.Services;

// Pharmacy metadata
public sealed record PharmacyDto(string GenericName = "", string Strength = "", string Form = "", bool PrescriptionOnly = false);

// Prescription header
public sealed record PrescriptionDto(string PatientName = "", string PrescriberName = "", string Reference = "", string Note = "");

// Stock report row
public sealed record BatchDto(Guid Id, Guid ProductId, long ProductNumber, string ProductName, string BatchNumber, DateOnly ExpiryDate, int DaysLeft,
    decimal Quantity, decimal ReceivedQuantity, decimal Value, string ShopName, DateTimeOffset ReceivedAt)
{
    /// <summary>
    /// A negative DaysLeft means expired, so 0 (expiring today) still counts as not expired and
    /// falls under IsSoon instead.
    /// </summary>
    public bool IsExpired => DaysLeft < 0;
    /// <summary>
    /// Days 0 to 30 inclusive are soon, so a batch with DaysLeft 30 shows here but 31 does not.
    /// </summary>
    public bool IsSoon => DaysLeft >= 0 && DaysLeft <= 30;
    public string ExpiryText => ExpiryDate.ToString("dd MMM yyyy");

    // From 60 days on, the text counts whole months of 30 days.
    public string DaysText => DaysLeft switch { < -1 => $"expired {-DaysLeft} days ago", -1 => "expired yesterday", 0 => "expires today",
        1 => "expires tomorrow", < 60 => $"in {DaysLeft} days", _ => $"in {DaysLeft / 30} months" };

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, e.g. 2.500 shows as "2.5" and 3 as "3".
    /// </summary>
    public string QuantityText => Quantity.ToString("0.###");
    /// <summary>
    /// N2 uses the current culture's group and decimal separators, e.g. 1234.5 gives "K 1,234.50".
    /// </summary>
    public string ValueText => $"K {Value:N2}";
}

// Loose units a shop can sell a product in
public sealed record LooseUnitDto(Guid ProductId, long ProductNumber, string Name, string UnitName, decimal UnitsPerPack, decimal Price, bool IsActive);

// Write-off
public sealed record WriteOffDto(Guid Id, decimal Quantity);
