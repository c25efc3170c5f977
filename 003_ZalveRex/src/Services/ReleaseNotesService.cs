using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

/// <summary>
/// One change, with the business types it's for. <c>For</c> empty, holding "All", or <c>Important</c>,
/// shows for everyone.
/// </summary>
public sealed record ReleaseChange(string Text, IReadOnlyList<string> For, bool Important = false)
{
    /// <summary>
    /// Important wins over the list, and a null For counts as empty, so either shows the change to
    /// everyone. "All" and the business type both match whatever their case.
    /// </summary>
    public bool IsFor(string businessType) =>
        Important || For is null || For.Count == 0 ||
        For.Any(f => f.Equals("All", StringComparison.OrdinalIgnoreCase) || f.Equals(businessType, StringComparison.OrdinalIgnoreCase));
}

public sealed record Release(string App, string Version, string Date, IReadOnlyList<ReleaseChange> Changes, bool Full = false);

public sealed record ReleaseNotes(IReadOnlyList<Release> Releases);

/// <summary>
/// What comes with whatever update is waiting on daltano.net: the versions in between, newest first,
/// the notes offered before installing, and, when the two files won't chain, that it has to be the
/// whole setup and not a patch.
/// </summary>
public sealed record UpdateOffer(string Version, IReadOnlyList<string> Changes, bool Important,
    IReadOnlyList<WhatsNewVersion>? Versions = null, bool NeedsFull = false);
