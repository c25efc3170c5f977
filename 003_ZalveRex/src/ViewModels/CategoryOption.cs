namespace ZalveRex.ViewModels;

/// <summary>A category choice for the product form plus its filter toolbar; a null Id means "no category" / "all categories" respectively.</summary>
public sealed record CategoryOption(Guid? Id, string Name)
{
    public static CategoryOption None { get; } = new(null, "(none)");
}
