namespace ZalveRex.Api.Licensing;

/// <summary>The add-ons a licence can carry; the codes match the client's FeatureCodes.</summary>
public static class Features
{
    public const string PictureWindow = "picture-window";

    /// <summary>Every add-on, as a trial gets them.</summary>
    public static IEnumerable<LicenceFeature> Everything() => [new(PictureWindow)];

    /// <summary>The codes of the features that apply to this business type and have not ended.</summary>
    public static IReadOnlyList<string>? ActiveFor(IEnumerable<LicenceFeature> features, string? businessType, DateTimeOffset now) =>
        features
            .Where(f => f.Until is null || now < f.Until)
            .Where(f => f.BusinessTypes is not { Count: > 0 } types
                || (businessType is not null && types.Contains(businessType, StringComparer.OrdinalIgnoreCase)))
            .Select(f => f.Code)
            .Distinct()
            .ToList();
}
