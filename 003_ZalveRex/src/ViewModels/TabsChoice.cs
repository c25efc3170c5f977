using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>What the Tabs dialog closed with: what happened, which tab it was
/// about (null for a new tab), and the lines as they stand.</summary>
public sealed record TabsChoice(TabsAction Action, TabDto? Tab, IReadOnlyList<TabLineDto> Lines);
