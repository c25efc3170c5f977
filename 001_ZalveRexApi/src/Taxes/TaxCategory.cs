namespace ZalveRex.Api.Taxes;

// One tax category a product can be charged under, with its name and rate.
public sealed class TaxCategory
{
    /// <summary>The longest tax name allowed.</summary>
    public const int NameMaxLength = 100;

    /// <summary>
    /// The key of the category.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>The tax name, for example "Standard (20%)".</summary>
    public string Name { get; set; } = "";

    /// <summary>The same name in normalized form, for comparing names.</summary>
    public string NormalizedName { get; set; } = "";

    /// <summary>
    /// A percentage, so 20 means 20%.
    /// </summary>
    public decimal RatePercent { get; set; }

    /// <summary>False once the category is switched off.</summary>
    public bool IsActive { get; set; } = true;
}
