using System.Collections.Concurrent;

namespace ZalveRex.Api.Bar;

/// <summary>One active waiter or bartender as bar managers and the departments dashboard see them.</summary>
public sealed record FloorPerson(
    Guid Id,
    string Name,
    Guid? PointId,
    string? PointName,
    int OnTheGo);

/// <summary>Maintains a serving point.</summary>
/// <param name="Name">Display name.</param>
/// <param name="IsActive">Whether it is offered to drink-order clients.</param>
/// <param name="SortOrder">Display order.</param>
public sealed record SavePointRequest(string? Name, bool? IsActive, int? SortOrder);

/// <summary>Assigns the signed-in user to a serving point; null releases the assignment.</summary>
/// <param name="PointId">The selected point; null means no specific point.</param>
public sealed record MyPointRequest(Guid? PointId);

/// <summary>Records that someone is working this venue's floor.</summary>
public static class StaffPresence
{
    // One entry per user, holding the time they were last heard from.
    private static readonly ConcurrentDictionary<Guid, DateTimeOffset> Seen = new();
    /// <summary>How long after the last reading a person still counts as working.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>Notes that the user was heard from on this venue's floor just now.</summary>
    public static void Mark(Guid userId) => Seen[userId] = DateTimeOffset.UtcNow;

    /// <summary>Whether someone is currently signalled from this venue within the window.</summary>
    public static bool IsHere(Guid userId) =>
        Seen.TryGetValue(userId, out var at) && (DateTimeOffset.UtcNow - at) < Window;

    /// <summary>Everyone currently signalled from this venue, within the window.</summary>
    public static IReadOnlyList<Guid> Here() =>
        Seen.Where(s => (DateTimeOffset.UtcNow - s.Value) < Window).Select(s => s.Key).ToList();
}
