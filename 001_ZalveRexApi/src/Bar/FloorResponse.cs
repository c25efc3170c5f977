namespace ZalveRex.Api.Bar;

/// <summary>The places orders are carried to, and who's stood at which one.</summary>
public sealed record FloorResponse(
    IReadOnlyList<ServingPointResponse> Points,
    Guid? MyPointId,
    int WaiterOrderLimit,
    int HandoverMinutes,
    IReadOnlyList<FloorPerson> Bartenders,
    IReadOnlyList<FloorPerson> Waiters,
    bool MayUseOwnNumber = false,
    IReadOnlyList<FloorStaff>? Staff = null);

/// <summary>
/// OwnMobileMoney reflects this person's own-number setting.
/// </summary>
public sealed record FloorStaff(Guid Id, string Name, bool OwnMobileMoney);

/// <summary>
/// A null UserId names no particular person.
/// </summary>
public sealed record OwnNumberRequest(Guid? UserId, bool Allowed);

/// <summary>
/// A null UserId comes with only a name.
/// </summary>
public sealed record HandToResponse(Guid? UserId, string Name);
