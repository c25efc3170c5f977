namespace ZalveRex.ViewModels;

/// <summary>
/// What becomes of the tab someone picks out of the list. AddItems puts what's in the
/// bill onto the tab; Pay takes the tab straight to Payment.
/// </summary>
public enum TabsAction
{
    /// <summary>
    /// The chosen value decides whether the tab is extended or settled immediately.
    /// </summary>
    AddItems,
    Pay,
}
