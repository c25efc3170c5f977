namespace ZalveRex.Api.Bar;

/// <summary>
/// A group of a drink's options, e.g. "Size" or "Sugar".
/// </summary>
public sealed class ChoiceGroup
{
    public const int NameMaxLength = 60;

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Whether only one option in the group can be picked.
    /// </summary>
    public bool PickOne { get; set; }
    /// <summary>
    /// Whether an option from the group must be chosen.
    /// </summary>
    public bool Required { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }

    public List<ChoiceOption> Options { get; set; } = [];
}

/// <summary>One option inside a <see cref="ChoiceGroup"/>, e.g. "Large" with a surcharge.</summary>
public sealed class ChoiceOption
{
    public const int NameMaxLength = 60;

    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The amount added on top of the product price when this option is chosen; zero means no
    /// surcharge.
    /// </summary>
    public decimal ExtraPrice { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Attaches a <see cref="ChoiceGroup"/> to a product.</summary>
public sealed class ProductChoiceGroup
{
    /// <summary>
    /// A link row only; the pair of product and group identifies it.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid GroupId { get; set; }
}
