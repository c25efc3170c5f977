using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// "Give extra permissions": the owner ticks what one person may do for a while (or copies
/// another position's permissions), says for how long and why, and the window hands back the
/// request.
/// </summary>
public sealed class GrantViewModel : ViewModelBase
{
    private PositionDto? _copyFrom;
    private PickListItem _duration;
    private string _label = "";
    private string _reason = "";

    public GrantViewModel(string displayName, IReadOnlyList<PermissionInfoDto> catalogue,
        List<PositionDto> choices, HashSet<string> currentPermissions)
    {
        DisplayName = displayName;
        Positions = choices;
        foreach (var row in PermissionRow.From(catalogue, currentPermissions)) Rows.Add(row);
        _duration = Durations[1];
        GiveCommand = new RelayCommand(_ => Give());
    }

    public string DisplayName { get; }
    public string Title => "Extra permissions for " + DisplayName;

    public ObservableCollection<PermissionRow> Rows { get; } = [];

    /// <summary>Other positions whose permissions can be ticked in one go.</summary>
    public List<PositionDto> Positions { get; }

    public PositionDto? CopyFrom
    {
        get => _copyFrom;
        set
        {
            if (!SetField(ref _copyFrom, value) || value is null) return;
            foreach (var row in Rows) row.IsChecked = value.Permissions.Contains(row.Key);
            if (_label.Length == 0) Label = value.Name;
        }
    }

    /// <summary>For how long; the Value is hours, or null for until removed.</summary>
    public IReadOnlyList<PickListItem> Durations { get; } =
    [
        new PickListItem(4, "4 hours"),
        new PickListItem(12, "Today (12 hours)"),
        new PickListItem(24 * 7, "A week"),
        new PickListItem(24 * 30, "A month"),
        new PickListItem(null, "Until removed"),
    ];

    public PickListItem Duration { get => _duration; set => SetField(ref _duration, value ?? Durations[1]); }

    /// <summary>A short name for the grant, e.g. "Covering the till".</summary>
    public string Label { get => _label; set => SetField(ref _label, value ?? ""); }
    public string Reason { get => _reason; set => SetField(ref _reason, value ?? ""); }

    public ICommand GiveCommand { get; }

    /// <summary>Raised with the request when Give is pressed with something ticked.</summary>
    public event Action<GrantRequestDto>? Completed;

    private void Give()
    {
        var picked = Rows.Where(r => r.IsChecked && !r.AlreadyHas).Select(r => r.Key).ToList();
        if (picked.Count == 0)
        {
            ShowError("Tick what they may do.");
            return;
        }
        Completed?.Invoke(new GrantRequestDto(picked,
            string.IsNullOrWhiteSpace(_label) ? null : _label.Trim(),
            string.IsNullOrWhiteSpace(_reason) ? null : _reason.Trim(),
            _duration.Value as int?, null));
    }
}
