using System.IO;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>The snapshot of everything that was on a sale when it was put on hold.</summary>
public sealed record HeldLine(Guid ProductId, string Sku, string Name, decimal UnitPrice, bool IsService, decimal TaxRate,
    decimal? MaxDiscountPercent, decimal OnHand, decimal? ReorderLevel, decimal Quantity, decimal Discount, string Note,
    Guid? CategoryId, bool IsHappyHour, long? ImageVersion, string Details,
    IReadOnlyList<Guid>? ChoiceIds = null, string? ChoicesText = null);

/// <summary>One held sale: the cashier's working docket, saved and put aside while serving someone else.</summary>
public sealed record HeldSale(Guid Id, string Where, DateTimeOffset HeldAt, Guid? CustomerId, string? CustomerName,
    string? Plate, decimal Total, IReadOnlyList<HeldLine> Lines)
{
    /// <summary>Held before today — still waiting, but flagged so it isn't forgotten.</summary>
    public bool IsOld => HeldAt.LocalDateTime.Date < DateTime.Today;

    /// <summary>One line for the list: time, customer, plate, item count, total and the first few item names.</summary>
    public string Text
    {
        get
        {
            DateTime at = HeldAt.LocalDateTime;
            var parts = new List<string>
            {
                IsOld ? at.ToString("ddd d MMM HH:mm") + " (not today)" : at.ToString("HH:mm"),
                CustomerName ?? "Walk-in",
            };
            if (!string.IsNullOrWhiteSpace(Plate)) parts.Add(Plate!);
            decimal items = Lines.Sum(l => l.Quantity);
            // Quantities can be fractional: 2.5 shows as "2.5 items", exactly 1 as "1 item".
            parts.Add($"{items:0.##} item{(items == 1 ? "" : "s")}");
            parts.Add($"K {Total:N2}");
            // Shows at most three names, with "..." when more lines follow.
            parts.Add(string.Join(", ", Lines.Take(3).Select(l => l.Name)) + (Lines.Count > 3 ? "..." : ""));
            return string.Join("  ·  ", parts);
        }
    }
}

/// <summary>
/// Sales put on hold, by where they were taken from: a sale is held at one place and taken back at
/// the same place. Kept in a file on this machine.
/// </summary>
public static class HeldSales
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalveRex", "held-sales.json");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The sales held at one place, oldest first.</summary>
    public static IReadOnlyList<HeldSale> For(string where) => Load().Where(h => h.Where == where).OrderBy(h => h.HeldAt).ToList();

    /// <summary>
    /// Every change reads the whole file and writes it back, so the file is the only state kept
    /// between calls.
    /// </summary>
    public static void Add(HeldSale sale) { var all = Load(); all.Add(sale); Save(all); }

    /// <summary>
    /// Saves only when something was actually removed; an unknown id leaves the file untouched.
    /// </summary>
    public static void Remove(Guid id)
    {
        var all = Load();
        if (all.RemoveAll(h => h.Id == id) > 0) Save(all);
    }

    private static List<HeldSale> Load()
    {
        // A missing, empty-"null" or unreadable file counts as no held sales, so a damaged file
        // never blocks the till; the next Save then overwrites it with whatever is held after
        // that.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<HeldSale>>(File.ReadAllText(FilePath), Json) ?? [] : []; }
        catch (Exception) { return []; }
    }

    private static void Save(List<HeldSale> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json));
        // Writing to a temporary file and then moving it over the old one means a crash mid-write
        // leaves the previous list whole rather than a half-written file.
        File.Move(tmp, FilePath, true);
    }
}

/// <summary>Who a quote is addressed to, and how to reach them.</summary>
public sealed record QuoteDetails(string Name, string? Address, string? Phone);
