namespace ZalveRex.Documents;

/// <summary>One QR code to print: its label, the shop area it belongs to, and the address it opens.</summary>
public sealed record QrCard(string Label, string Area, string Url);
