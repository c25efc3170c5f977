using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// A song, karaoke or tip request for the DJ, with its place in the queue.
/// </summary>
public sealed class QrDjRow
{
    private int _position;

    /// <summary>
    /// The position is the row's place in the queue, with 1 read as "Next"; it does not change once
    /// the row is made.
    /// </summary>
    public QrDjRow(QrDjRequestDto request, int position)
    {
        _position = position;

        Request = request;
    }

    public QrDjRequestDto Request { get; }

    public string Icon => Request.Kind switch
    {
        "Karaoke" => "🎤",
        "Tip" => "💸",
        "Drink" => "🍺",
        _ => "🎵",
    };

    /// <summary>What was asked for.</summary>
    public string Heading => (Request.ForName != null) switch
    {
        // Money for a performer rather than the DJ.
        true => (Request.Kind == "Drink" ? "Drink money" : "A tip")
                + " for " + Request.ForName + " (performer)",
        false when Request.Song is null =>
            Request.Kind == "Drink" ? "Money for the DJ's drinks" : "A tip for the DJ",
        false => $"“{Request.Song}”" + (Request.Artist is { } by ? " by " + by : ""),
    };

    /// <summary>Who is asking, from where, and who it is for.</summary>
    public string WhoText
    {
        get
        {
            var who = $"{Request.Name} at {Request.Place}  ·  {Request.CreatedAt.ToLocalTime():HH:mm}";
            // The DJ's name is added only when the money is not for a performer, since a performer
            // request already names who it is for.
            var dj = Request.ForName is null && Request.DjName is { } name ? "  ·  for " + name : "";
            return who + dj;
        }
    }

    /// <summary>The message sent with the request, when one was given.</summary>
    public string Shoutout => Request.Shoutout;

    public bool HasShoutout => !string.IsNullOrEmpty(Request.Shoutout);

    public string StateText => Request.Status switch
    {
        "Playing" when Request.Kind != "Karaoke" => "Playing now",
        "Playing" => "Singing now",
        "Waiting" when _position == 1 => "Next",
        "Waiting" => Ordinal(_position) + " in the queue",
        _ => Request.Status,
    };

    /// <summary>1st, 2nd, 3rd, 4th and so on.</summary>
    private static string Ordinal(int n)
    {
        // The switch only feeds the guards; the 11, 12 and 13 check comes first so 11 gives
        // "11th", while 21 gives "21st" and 112 gives "112th".
        var suffix = n.ToString() switch
        {
            var _ when n % 100 is 11 or 12 or 13 => "th",
            var _ when n % 10 == 1 => "st",
            var _ when n % 10 == 2 => "nd",
            var _ when n % 10 == 3 => "rd",
            _ => "th",
        };
        return $"{n}{suffix}";
    }

    public bool IsPlaying => Request.Status == "Playing";
    public bool IsWaiting => Request.Status == "Waiting";

    public bool HasMoney => Request.Amount > 0;

    /// <summary>
    /// A zero or negative amount shows nothing; when no collector is recorded it reads "staff".
    /// </summary>
    public string MoneyText => Request.Amount <= 0 ? ""
        : Request.Collected
            ? $"K{Request.Amount:N2} collected by {Request.CollectedBy ?? "staff"}"
            : $"K{Request.Amount:N2} to collect with the bill";
}
