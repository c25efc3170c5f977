namespace ZalveRex.ViewModels;

/// <summary>A ready-made cash amount: the amount, how it reads, and the change it leaves.</summary>
public sealed record QuickAmount(decimal Amount, string AmountText, string ChangeText);
