using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;

namespace ZalveRex.Api.Tills;

// The main computer is always one of the tills, so a plan with 1 till allows this computer and no
// others.
public static class TillLimits
{
    public static async Task<(int MaxTills, HashSet<Guid> AllowedIds)> AllowedAsync(
        DaltanoDbContext db, LicenceService licences, CancellationToken ct)
    {
        // A plan that reports 0 or fewer tills is taken as 1, the main computer.
        var maxTills = Math.Max(1, (await licences.GetStatusAsync(ct)).MaxTills);
        var alreadyPaired = maxTills - 1;
        // The allowed tills are the active ones paired first. Switching an early till off frees
        // its slot for the next one in pairing order. With 1 till allowed, Take(0) allows none.
        var allowedIds = (await db.Tills.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.PairedAt)
            .Select(t => t.Id)
            .Take(alreadyPaired)
            .ToListAsync(ct)).ToHashSet();
        return (maxTills, allowedIds);
    }

    // Null if there is a spare slot for one more: the main computer plus every paired till that is on.
    public static async Task<IResult?> NoFreeSlotAsync(
        DaltanoDbContext db, LicenceService licences, Guid? exceptId, CancellationToken ct)
    {
        var status = await licences.GetStatusAsync(ct);
        var maxTills = Math.Max(1, status.MaxTills);
        var paired = await db.Tills.CountAsync(t => t.IsActive && t.Id != exceptId, ct);
        // There has to be room for the main computer plus the new till. With a plan of 3 and 1
        // paired till on, 1 + 2 <= 3, so one more can join.
        if (paired + 2 <= maxTills)
        {
            return null;
        }

        return TypedResults.Conflict(new
        {
            message = maxTills <= 1
                ? $"The {status.PlanName} plan is for one till (this computer). Contact Daltano to add tills."
                : $"The {status.PlanName} plan allows {maxTills} tills including this computer. " +
                  "Switch another till off in Settings > Tills, or contact Daltano to add tills.",
        });
    }
}
