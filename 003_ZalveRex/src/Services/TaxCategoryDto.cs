/*
 * Holds one tax rate category and builds its on-screen label.
 */
using System.Net.Http;

namespace ZalveRex.Services;

/// <summary>A tax rate category.</summary>
public sealed record TaxCategoryDto(Guid Id, string Name, decimal RatePercent, bool IsActive)
{
    /// <summary>
    /// The 0.## format drops trailing zeros, so 7.50 shows as 7.5%.
    /// </summary>
    public string Display => $"{Name} ({RatePercent:0.##}%)";
}
