using System.Linq;

namespace ZalveRex.Services;

/// What's already buzzing through the kitchen — the pass, the printed slip, KDS.
public sealed record KitchenLineDto(string ProductName, decimal Quantity, string Choices, string Note)
{
    /// <summary>
    /// The format drops trailing zeros, so 2 shows "2 × Tea" and 1.5 shows "1.5 × Tea".
    /// </summary>
    public string Text => $"{Quantity:0.###} × {ProductName}";

    /// The lines worth a second glance — modifiers and the note.
    public string Details => string.Join("  ·  ", new[] { Choices, Note }.Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>
    /// Blank or whitespace choices and notes are skipped, so this is false when both are empty.
    /// </summary>
    public bool HasDetails => Details.Length > 0;
}
