using ZalveRex.Services;
using ZalveRex.Commands;

namespace ZalveRex.ViewModels;

/// <summary>
/// A line in the Tabs dialog's items list - the tab's line wrapped with a
/// tick-box.
/// </summary>
public sealed class TabLineItem : ViewModelBase
{
    /// <summary>
    /// Starts unticked; nothing in this type ties the tick to the tab line.
    /// </summary>
    private bool _isChecked;

    public TabLineItem(TabLineDto line)
    {
        Line = line;
    }

    /// <summary>
    /// The wrapped line does not change; only the tick does.
    /// </summary>
    public TabLineDto Line { get; }
    public bool IsChecked { get => _isChecked; set => SetField(ref _isChecked, value); }
}
