using System.ComponentModel.DataAnnotations;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Staff
{
    /// <summary>A staff member's own shift report for a window. Everything is computed on the
    /// server from the shared tables; the client only displays it.</summary>
    /// <param name="UserId">The member the report is about.</param>
    /// <param name="From">Window start (the member's shift start by default).</param>
    /// <param name="To">Window end (now, by default).</param>
    public sealed record ShiftReportResponse(
        Guid UserId,
        string Name,
        string Role,
        DateTimeOffset From,
        DateTimeOffset To,
        decimal Sold,                              // gross of cash + non-cash
        IReadOnlyList<MethodTotal> Payments,       // by method, cash first
        decimal CashTaken,
        decimal HandedOverConfirmed,
        decimal HandedOverPending,
        decimal HandedOverQueried,                 // flagged "that wasn't right" — excluded from Confirmed/Pending
        decimal ReceivedConfirmed,
        decimal ReceivedPending,
        decimal CashToAccountFor,                  // CashTaken + ReceivedConfirmed - HandedOverConfirmed
        decimal? CashHoldingNow,                   // still awaiting; null once reconciled
        string TipMode,                            // 'personal' | 'equal_split' | 'manual_split'
        decimal TipsCash,                          // personal cash tips
        decimal TipsOther,                         // personal card + transfer tips
        decimal TipsOwedToThem,                    // personal tips not yet paid out
        decimal? PoolTotal,                        // the pool split won't be fixed until its window closes
        int? PoolPeople,
        decimal? PoolShare,
        decimal ItemsSold = 0m,
        int TabsServed = 0,
        int OpenTabs = 0,
        decimal OpenTabsBalance = 0m,
        decimal OwnNumberOwed = 0m);
}
