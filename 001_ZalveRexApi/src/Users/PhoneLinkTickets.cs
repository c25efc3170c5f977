using System.Collections.Concurrent;
using System.Security.Cryptography;
using ZalveRex.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace ZalveRex.Api.Users;

/// <summary>
/// Short-lived single-use tickets that let a phone sign in (or link itself) by scanning a
/// QR code from the desktop app. Kept in memory: they live for a few minutes, the desktop
/// talks to the local api so they never cross the internet, and one PC runs one process.
/// </summary>
public sealed class PhoneLinkTickets
{
    /// <summary>
    /// Keyed by the token hash, never the raw ticket, so the value handed out is the only copy that
    /// can be redeemed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Guid UserId, DateTimeOffset ExpiresAt, bool StaffLink)> _tickets = new();

    public string Create(Guid userId, DateTimeOffset expiresAt, bool staff = false)
    {
        // Drop anything expired while we're here so the dictionary can't keep growing.
        foreach (var stale in _tickets.Where(t => t.Value.ExpiresAt <= DateTimeOffset.UtcNow).ToList())
            _tickets.TryRemove(stale.Key, out _);

        // Only the hash is stored; the plain ticket leaves in the link and is not kept here.
        var (ticket, hash) = PasswordHasher.NewToken();
        _tickets[hash] = (userId, expiresAt, staff);
        return ticket;
    }

    /// <summary>Redeems a ticket exactly once. Null when unknown or expired.</summary>
    /// <remarks>
    /// <c>staff</c> is true when the ticket was cut for a staff member's own link and false
    /// when the owner linked a device to their own account. Redeeming one as the other is
    /// refused by the caller.
    /// </remarks>
    public (Guid UserId, bool StaffLink)? Redeem(string? ticket)
    {
        if (string.IsNullOrWhiteSpace(ticket)) return null;
        // TryRemove both finds and consumes the entry, so two concurrent redeems of one ticket
        // cannot both succeed, and an expired ticket is still spent.
        if (!_tickets.TryRemove(PasswordHasher.HashToken(ticket.Trim()), out var found)) return null;
        // Expiry is checked after removal, so a late ticket is dropped rather than left to be
        // tried again.
        return found.ExpiresAt > DateTimeOffset.UtcNow ? (found.UserId, found.StaffLink) : null;
    }
}
