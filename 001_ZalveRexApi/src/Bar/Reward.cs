using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Bar;

/// <summary>
/// A venue-defined reward programme — "next beer free at five rounds".
/// The rule is static; each tab computes its own standing against it, and a
/// redemption is one that gave it away.
/// </summary>
public sealed class Reward
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>`rounds` (bought alcoholic serves) or `spend` (ordered value).</summary>
    public RewardKind Kind { get; set; }
    /// <summary>Rounds needed, or spend amount in kr.</summary>
    public decimal Threshold { get; set; }
    /// <summary>The free item when given; null means a matching free serve is redeemed at a time.</summary>
    public Guid? ProductId { get; set; }
    /// <summary>
    /// New rewards start active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Trimmed/length limit for the reward name.</summary>
    public const int NameMaxLength = 60;
}

/// <summary>
/// A reward given on a tab: which reward, which tab, who gave it and when.
/// </summary>
public sealed class RewardRedemption
{
    public Guid Id { get; set; }
    public Guid RewardId { get; set; }
    public Guid TabId { get; set; }
    /// <summary>
    /// Nullable, so a redemption can be stored without a giving user.
    /// </summary>
    public Guid? UserId { get; set; }
    public DateTimeOffset GivenAt { get; set; }
    /// <summary>
    /// Defaults to empty so a redemption never carries a null code.
    /// </summary>
    public string RegularCode { get; set; } = "";
}
