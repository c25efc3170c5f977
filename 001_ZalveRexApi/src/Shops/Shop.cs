using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Shops;

/// <summary>
/// One shop location. Every per-shop record stamps <c>ShopId</c>; a null
/// <c>ShopId</c> means the main shop, which has no row here.
/// </summary>
public sealed class Shop
{
    public const int CodeMaxLength = 10;
    public const int NameMaxLength = 100;
    public const int AddressMaxLength = 300;
    public const int PhoneMaxLength = 50;

    /// <summary>
    /// Referenced by the X-Shop-Id header and by every per-shop ShopId.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Required and at most ten characters.
    /// </summary>
    [Required, MaxLength(CodeMaxLength)]
    public string Code { get; set; } = "";

    [Required, MaxLength(NameMaxLength)]
    public string Name { get; set; } = "";

    [MaxLength(AddressMaxLength)]
    public string? Address { get; set; }

    [MaxLength(PhoneMaxLength)]
    public string? Phone { get; set; }

    /// <summary>
    /// An inactive shop stays in reports but is refused for writes by ShopContext.ForWriteAsync.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; }
}
