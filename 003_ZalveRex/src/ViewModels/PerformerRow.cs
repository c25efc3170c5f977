using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>A staff member who could perform tonight, with whether they are
/// booked, the part they play and whether they take tips.
/// </summary>
public sealed class PerformerRow : ViewModelBase
{
    private bool _booked;

    private string _role = "Singer";

    private bool _acceptsTips = true;

    public PerformerRow(StaffPersonDto person) => Person = person;

    public StaffPersonDto Person { get; }

    public string Name => Person.Name;

    public bool Booked
    {
        get => _booked;
        set => SetField(ref _booked, value);
    }

    /// <summary>The part the person plays tonight.</summary>
    public string Role
    {
        get => _role;
        set => SetField(ref _role, value);
    }

    public bool AcceptsTips
    {
        get => _acceptsTips;
        set
        {
            // Changed is raised only when the value really changes, not when the same value is set
            // again.
            if (!SetField(ref _acceptsTips, value)) return;
            Changed?.Invoke(this);
        }
    }

    /// <summary>The mobile money number tips can go to, or null.
    /// </summary>
    public string? MobileMoney { get; set; }

    /// <summary>Says where the person's tips go.</summary>
    public string NumberText => string.IsNullOrEmpty(MobileMoney)
        ? "No mobile money number: tips come with the bill (or they link their phone and add one)."
        : "Takes tips straight to " + MobileMoney + " too (where you allow it).";

    /// <summary>
    /// Sets the field directly so Changed does not fire while stored values are loaded, then raises
    /// the notifications by hand.
    /// </summary>
    internal void Load(bool accepts, string? number)
    {
        _acceptsTips = accepts;

        MobileMoney = number;
        OnPropertyChanged(nameof(AcceptsTips));
        OnPropertyChanged(nameof(NumberText));
    }

    internal event Action<PerformerRow>? Changed;
}
