namespace ZalveRex.Api.Floor;

/// <summary>What a floor worker is reporting.</summary>
public enum FloorReportKind
{
    /// <summary>
    /// Values are stored numbers; keep them as they are.
    /// </summary>
    Damaged = 0,
    Expired = 1,
    Missing = 2,
    Found = 3,
    Count = 4,
    MissingTag = 5,
    EmptyShelf = 6,
}

public enum FloorReportStatus
{
    Open = 0,
    Done = 1,
    Rejected = 2,
}
