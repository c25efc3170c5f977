/*
 * Builds the on-screen text for one colleague's handover: whether to check an SMS or receive
 * money, its tab, how old it is, and whether it is past the late limit given when the row is made.
 */
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>One of your colleagues' pay handovers, on the screen that
/// waits for it.</summary>
public sealed class MoneyComingRow
{
    public MoneyComingRow(HandoverDto handover, int lateMinutes)
    {
        Handover = handover;
        LateMinutes = lateMinutes;
    }

    public HandoverDto Handover { get; }

    public int LateMinutes { get; }

    /// <summary>A notification to check, not money to count.</summary>
    private bool Checking => Handover.Method != "Cash" && !Handover.OwnNumber;

    /// <summary>
    /// Whole minutes since SentAt, truncated and never below zero: sent 7.9 minutes ago shows 7,
    /// and a future SentAt shows 0.
    /// </summary>
    private int Minutes => Math.Max(0,
        (int)(DateTimeOffset.Now - Handover.SentAt).TotalMinutes);

    /// <summary>
    /// Any method other than "Cash" is treated as mobile money, and the ID is added only when
    /// Reference is set.
    /// </summary>
    private string What => Handover.Method switch
    {
        "Cash" => $"K {Handover.Amount:N2} cash",
        _ when !Handover.OwnNumber
            => $"K {Handover.Amount:N2} mobile money to the bar"
               + (Handover.Reference is { } id ? " (ID " + id + ")" : ""),
        _ => $"K {Handover.Amount:N2} mobile money on {Handover.FromName}'s own number",
    };

    public string Text => Checking
        ? $"{Handover.FromName} took {What}: check the SMS"
        : $"{Handover.FromName} is bringing you {What}";

    /// <summary>
    /// A queried handover shows only the answer note; otherwise a missing label or tab and the late
    /// note are dropped before joining.
    /// </summary>
    public string SubText => Handover.Status == "Queried"
        ? $"You said: {Handover.AnswerNote}. Sort it out with {Handover.FromName}."
        : string.Join("  ·  ",
            new[] { Handover.Label ?? (Handover.TabNumber is { } n ? $"Tab {n}" : null),
                    $"{Minutes} min",
                    IsLate ? $"late (hand over within {LateMinutes} min)" : null }
            .Where(s => s != null)!);

    /// <summary>It has been waited on long enough to say so.</summary>
    public bool IsLate => Handover.Status == "Queried" || Minutes >= LateMinutes;

    /// <summary>
    /// Only handovers still "Sent" can be answered, so a queried one cannot.
    /// </summary>
    public bool CanAnswer => Handover.Status == "Sent";

    public string OkText => Checking ? "Seen the SMS" : "Received";
}
