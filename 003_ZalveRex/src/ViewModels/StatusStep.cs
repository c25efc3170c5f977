namespace ZalveRex.ViewModels;

/// <summary>
/// One step on the ladder a job climbs along; it shows as done or as the
/// current step.
/// </summary>
public sealed class StatusStep : Bindable
{
    private bool _isDone;
    private bool _isCurrent;

    public StatusStep(string name) => Name = name;

    public string Name { get; }

    /// <summary>
    /// Done and current are set separately, and neither setter clears the other.
    /// </summary>
    public bool IsDone
    {
        get => _isDone;
        set => Set(ref _isDone, value);
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => Set(ref _isCurrent, value);
    }
}
