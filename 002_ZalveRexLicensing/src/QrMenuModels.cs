using System;
using System.Collections.Generic;

namespace ZalveRex.Licensing;

/// <summary>A menu published for the "Scan & order" QR card.</summary>
public sealed record QrMenuItem(Guid Id, string Name, decimal Price, string? Description = null, string? Image = null, bool Food = false);
/// <summary>
/// Items keep the list order given, so that order is the one the menu carries.
/// </summary>
public sealed record QrMenuCategory(string Name, IReadOnlyList<QrMenuItem> Items);
/// <summary>
/// Categories are listed in the order given.
/// </summary>
public sealed record QrMenu(IReadOnlyList<QrMenuCategory> Categories);
