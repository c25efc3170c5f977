namespace ZalveRex.Services;

/// <summary>Cash/card/self-billing handover request from the till to the bar manager (or back).</summary>
public sealed record HandoverDto(
    Guid Id, Guid FromUserId, string FromName, Guid ToUserId, string ToName,
    decimal Amount, string Note, string Status,
    DateTimeOffset SentAt, DateTimeOffset? AnsweredAt, string AnswerNote,
    // Cash-hand method (the original flow and the default) or a card till — kept
    // separate from cash in every report. OwnNumber marks a self-billed quick sale;
    // Reference that sale's number. All default so older servers still read.
    string Method = "Cash", bool OwnNumber = false, string? Reference = null,
    // The tab this hand belongs to, when it's the deck's net (a bartender's
    // role-based payment transfer) — so the serving screen can mark the right tab settled.
    Guid? TabId = null,
    // The tab's name / number as the serving screen shows it — so the receiving
    // till's Review lists it as what it is (a tab with its order lines) instead of an
    // anonymous line 4.50 note. Both default so older servers still read.
    string? Label = null, long? TabNumber = null
);

/// <summary>A serving point — a place guests collect their orders (Front Bar, Patio…).</summary>
public sealed record ServingPointDto(Guid Id, string Name, bool IsActive, int SortOrder);

/// <summary>One floor-service person — a bartender (tablet user with a serving point) or a
/// waiter (staff record). <c>PointId</c> is set for bartenders only (waiters aren't bound to
/// a point); <c>OnTheGo</c> counts an active go-to — taken items still with the waiter.</summary>
public sealed record FloorPersonDto(Guid Id, string Name, Guid? PointId, string? PointName, int OnTheGo);

/// <summary>The week's floor-service setup, set once by the bar manager and synced to every
/// bar tablet — so it works on a fresh tablet and can't drift between tills.</summary>
public sealed record FloorDto(
    IReadOnlyList<ServingPointDto> Points,
    Guid? MyPointId,
    int WaiterOrderLimit,
    int HandoverMinutes,
    IReadOnlyList<FloorPersonDto> Bartenders,
    IReadOnlyList<FloorPersonDto> Waiters);
