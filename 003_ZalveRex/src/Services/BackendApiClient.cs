using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZalveRex;

namespace ZalveRex.Services;

/// <summary>
/// Record of one shop-floor report as the backend sends it. The nullable quantities are left empty
/// for a kind that carries no number, and AnsweredBy and AnsweredAt stay null while no one has
/// answered.
/// </summary>
public sealed record FloorReportDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    string Kind,
    decimal? Quantity,
    decimal? SystemQuantity,
    decimal? Difference,
    string Note,
    bool HasPhoto,
    string Status,
    string ReportedBy,
    DateTimeOffset ReportedAt,
    string? AnsweredBy,
    DateTimeOffset? AnsweredAt,
    string AnswerNote,
    decimal? AppliedQuantity,
    decimal Value,
    string Shop)
{
    // Kind arrives as the wire value ("MissingTag", "EmptyShelf", "Count");
    // show the human words.
    public string KindText => Kind switch
    {
        "MissingTag" => "Price tag missing",
        "EmptyShelf" => "Shelf empty",
        "Count" => "Shelf count",
        _ => Kind
    };

    // A count shows counted and system quantities with the difference,
    // a missing tag or empty shelf shows no number.
    public string QuantityText => Kind switch
    {
        "Count"                              => $"counted {Quantity:0.###}, system {SystemQuantity:0.###} ({(Difference > 0 ? "+" : "")}{Difference:0.###})",
        "MissingTag" or "EmptyShelf"         => "",
        _                                    => $"{Quantity:0.###}"
    };

    /// <summary>
    /// A zero value shows as blank instead of "K 0.00".
    /// </summary>
    public string ValueText => Value == 0 ? "" : $"K {Value:N2}";
    public string ReportedText => $"{ReportedBy}, {ReportedAt.ToLocalTime():g}";

    /// <summary>
    /// Unanswered reports show nothing. An empty answer note adds no trailing colon.
    /// </summary>
    public string AnswerText => AnsweredBy == null
        ? ""
        : $"{Status} by {AnsweredBy}, {AnsweredAt?.ToLocalTime():g}"
          + (string.IsNullOrEmpty(AnswerNote) ? "" : ": " + AnswerNote);

    public bool IsOpen         => Status == "Open";
    /// <summary>
    /// Any kind other than the two no-number kinds counts as moving stock, so an unrecognised wire
    /// value is treated like a count.
    /// </summary>
    public bool ChangesStock   => Kind is not ("MissingTag" or "EmptyShelf");
}

// One row of the loss sheet, by kind.
public sealed record LossKindDto(string Reason, int Count, decimal Units, decimal Value);

// The same, by product.
public sealed record LossProductDto(Guid ProductId, string Name, int Count, decimal Units, decimal Value);
