using System.Security.Cryptography;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>
/// Optional desktop add-ons, sold separately. The codes must stay identical to the
/// server's feature codes.
/// </summary>
public static class FeatureCodes
{
    /// <summary>The monitor window that shows a picture of the product being sold.</summary>
    public const string PictureWindow = "picture-window";
}
