using System.Collections.Concurrent;
using System.Windows.Media.Imaging;

namespace ZalveRex.Services;

/// <summary>
/// Product pictures and thumbnails fetched once per picture version and kept for the session, so
/// tiles and lists don't ask the server again.
/// </summary>
public sealed class ProductImageCache(ProductImagesApiClient api)
{
    private readonly ConcurrentDictionary<(Guid Id, long? Version, bool Thumbnail), BitmapImage?> _cache = new();

    public ProductImagesApiClient Api { get; } = api;

    /// <summary>Null when the product has no picture.</summary>
    public Task<BitmapImage?> GetThumbnailAsync(Guid productId, long? version) => GetAsync(productId, version, true);

    public Task<BitmapImage?> GetImageAsync(Guid productId, long? version) => GetAsync(productId, version, false);

    /// <summary>Drops what is kept for the product, after its picture changed or went.</summary>
    public void Forget(Guid productId)
    {
        foreach (var key in _cache.Keys.Where(k => k.Id == productId).ToList())
            _cache.TryRemove(key, out _);
    }

    private async Task<BitmapImage?> GetAsync(Guid productId, long? version, bool thumbnail)
    {
        var key = (productId, version, thumbnail);
        if (_cache.TryGetValue(key, out var kept)) return kept;
        var bytes = thumbnail ? await Api.GetThumbnailAsync(productId) : await Api.GetImageAsync(productId);
        var image = bytes is null ? null : ImageTools.ToBitmap(bytes);
        _cache[key] = image;
        return image;
    }
}
