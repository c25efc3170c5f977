// Stand-in for the vendor's hub (see README.md): what the service has sent it, kept in memory only.
using System.Security.Cryptography;
using ZalveRex.Licensing;

namespace ZalveRex.Stubs.Hub;

/// <summary>Everything the stand-in holds. One lock guards it all: callers take <see cref="Gate"/>.</summary>
public sealed class HubState
{
    public object Gate { get; } = new();
    public Dictionary<Guid, Installation> Installations { get; } = [];
    private int _regulars;

    /// <summary>
    /// The installation these credentials name. An installation seen for the first time is taken on
    /// with the secret it shows; a known one must show the same secret again.
    /// </summary>
    public Installation? Known(Guid id, string? secret)
    {
        if (id == Guid.Empty || string.IsNullOrEmpty(secret)) return null;
        if (!Installations.TryGetValue(id, out var found))
            Installations[id] = found = new Installation(id, secret, NewCode(8));
        return found.Secret == secret ? found : null;
    }

    /// <summary>A new regular's code in the service's own alphabet (Regulars.Normalize), never the same twice.</summary>
    public string NextRegularCode()
    {
        const string alphabet = "ACDEFGHJKMNPQRTUVWXY34679";
        // 7919 shares no factor with 25^6, so successive counts give distinct, scattered codes.
        var n = (++_regulars * 7919L + 12345) % 244140625;
        var code = new char[6];
        for (var i = 5; i >= 0; i--, n /= 25) code[i] = alphabet[(int)(n % 25)];
        return new string(code);
    }

    /// <summary>A random code of letters and digits that can't be misread.</summary>
    public static string NewCode(int length) => RandomNumberGenerator.GetString("ACDEFGHJKMNPQRTUVWXY34679", length);

    /// <summary>A random URL-safe token.</summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>One installation: its secret, what it said about its business, and its QR shop.</summary>
public sealed class Installation(Guid id, string secret, string referralCode)
{
    public Guid Id { get; } = id;
    public string Secret { get; } = secret;
    public string ReferralCode { get; } = referralCode;
    public string? BusinessName { get; set; }
    public string? Phone { get; set; }
    public string? ReferredBy { get; set; }
    public int Referred { get; set; }
    public string? RemoteToken { get; set; }
    public Dictionary<string, (string PhoneAddress, DateTimeOffset ExpiresAt)> LinkCodes { get; } = [];

    // The QR shop, as last published and set.
    public string? ShopName { get; set; }
    public string? MenuHash { get; set; }
    public QrMenu? Menu { get; set; }
    public List<QrPlaceOut> Places { get; } = [];
    public bool OrderingOpen { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int RadiusMeters { get; set; }
    public bool BlockWithoutLocation { get; set; }
    public bool DjTips { get; set; } = true;
    public string? PerformerTips { get; set; } = "Off";
    public Dictionary<string, (string Version, byte[] Data, string ContentType)> Images { get; } = [];
    public List<QrOrderOut> Orders { get; } = [];
    public List<QrPromoOut> Promos { get; } = [];
    public QrDjState Dj { get; set; } = new(false, null, null, []);
    public List<QrDjRequestOut> DjRequests { get; } = [];
    public Dictionary<Guid, QrPerformerOut> Performers { get; } = [];
    public Dictionary<string, QrRegularProgress?> Regulars { get; } = [];

    public bool TakingOrders => OrderingOpen && Menu is not null && Places.Any(p => p.IsActive);

    public QrShopState Shop() => new(
        OrderingOpen, Latitude is not null && Longitude is not null, Latitude, Longitude, RadiusMeters,
        BlockWithoutLocation, MenuHash, [.. Places], Images.ToDictionary(i => i.Key, i => i.Value.Version),
        DjTips, PerformerTips);

    public QrDjState DjNow() => Dj with { Requests = [.. DjRequests] };

    public QrMenuItem? MenuItem(Guid id) => Menu?.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == id);

    /// <summary>Replaces an order by id and answers the new one.</summary>
    public QrOrderOut Replace(QrOrderOut order)
    {
        Orders[Orders.FindIndex(o => o.Id == order.Id)] = order;
        return order;
    }
}
