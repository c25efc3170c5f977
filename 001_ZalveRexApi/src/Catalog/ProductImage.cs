namespace ZalveRex.Api.Catalog;

/// <summary>A product's picture and thumbnail (1:1 with the product).</summary>
public sealed class ProductImage
{
    public Guid ProductId { get; set; }

    public byte[] Image { get; set; } = [];

    public byte[] Thumbnail { get; set; } = [];

    public string ContentType { get; set; } = "";

    /// <summary>Rises on every upload, so clients can tell a new picture.</summary>
    public long Version { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
}
