using System.ComponentModel;

namespace ZalveRex.ViewModels;

/// <summary>
/// One line of the Positions page's list of screens and buttons: a tick box, a
/// title, what it means, and the heading it starts under (blank within a group).
/// The page builds its list with a line for every permission the server knows -
/// see <see cref="From"/> - and shows them all at once, in the groups they
/// arrive in.
/// </summary>
public sealed class PermissionRow : INotifyPropertyChanged
{
    private readonly ZalveRex.Services.PermissionInfoDto _info;
    private bool _isChecked;

    public PermissionRow(ZalveRex.Services.PermissionInfoDto info, string? groupHeader,
        bool alreadyHas = false)
    {
        _info = info;
        _isChecked = alreadyHas;
        GroupHeader = groupHeader;
        AlreadyHas = alreadyHas;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What is ticked (saved with the position, in this form).</summary>
    public string Key => _info.Key;
    public string Name => _info.Name;
    public string Description => _info.Description;

    /// <summary>
    /// The heading this line starts under, or blank when it is not the first in
    /// its group.
    /// </summary>
    public string? GroupHeader { get; }

    /// <summary>
    /// Whether this line starts a group.
    /// </summary>
    public bool HasHeader => GroupHeader is not null;

    /// <summary>
    /// Whether the position already has this, so there is nothing to tick here
    /// for it.
    /// </summary>
    public bool AlreadyHas { get; }

    /// <summary>Whether the tick box can be ticked at all (off when the position has it already).</summary>
    public bool IsEnabled => !AlreadyHas;

    /// <summary>The title, noting when the position has this already.</summary>
    public string NameText => AlreadyHas ? Name + " (already has)" : Name;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // A row the position already has keeps its tick, whatever the binding sets.
            if (_isChecked == value || AlreadyHas) return;

            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    /// <summary>
    /// Builds one line per permission, grouped the same way the server sends them
    /// (in order) - the first line of each group carries its heading, and a line
    /// whose key is in <paramref name="already"/> is marked as already held.
    /// </summary>
    public static IEnumerable<PermissionRow> From(
        IEnumerable<ZalveRex.Services.PermissionInfoDto> catalogue,
        IReadOnlyCollection<string>? already = null)
    {
        string? last = null;
        foreach (var info in catalogue)
        {
            // Groups are found only by a change from the line before. If the server splits a
            // group, its heading shows twice, and a null group never gets a heading.
            var heading = info.Group == last ? null : info.Group;
            yield return new PermissionRow(info, heading,
                already?.Contains(info.Key) == true);
            last = info.Group;
        }
    }
}
