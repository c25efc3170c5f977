namespace ZalveRex.Api.Staff;

/// <summary>Someone a handover may go to — cashiers only, by design.</summary>
public sealed record StaffPersonResponse(
    Guid Id,
    string Name,
    string Role,
    bool MayCollectPayments,
    /// <summary>True when this person may take a cash handover — a supervisor's switch,
    /// granted above the role. Omitted from older views, where assignment stays supervisor-only.</summary>
    bool TakesHandovers = false,
    /// <summary>True when this person waits a floor — takes tables on the mobile server. A
    /// supervisor's switch granted above the role; assigned from Staff, in Setup.</summary>
    bool WaitsTables = false,
    /// <summary>True when this person performs on the entertainment floor. A supervisor's
    /// switch granted above the role; assigned from Staff, in Setup.</summary>
    bool Performs = false);
