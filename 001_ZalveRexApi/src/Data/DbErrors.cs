using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace ZalveRex.Api.Data;

/// <summary>
/// Recognises the database errors that mean "somebody already did this".
///
/// That is what makes buttons from different tills safe to press at the same instant:
/// the second press loses the race and the database refuses the insert. Treating that as
/// what it is — a duplicate — turns the second press into a quiet success instead of an
/// error the cashier has to notice.
/// </summary>
public static class DbErrors
{
    /// <summary>True when the save failed on a duplicate-key / unique-index violation.</summary>
    public static bool IsUniqueViolation(DbUpdateException ex) =>
        // 23505 = unique_violation
        ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation };
}
