// Stand-in for the ZRA fiscal device (VSDC) at the fiscal settings' device address (see README.md).
// Written from the service's VsdcFiscalGateway calls only: every answer is built from what was sent,
// and everything sent is kept in memory (VsdcState, which an in-process test can read).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalveRex.Stubs.Vsdc;

/// <summary>Every device the stand-in has heard of, and every request it was sent. Callers take <see cref="Gate"/>.</summary>
public sealed class VsdcState
{
    public object Gate { get; } = new();
    public Dictionary<(string Tpin, string BranchId), VsdcDevice> Devices { get; } = [];
    public List<(string Path, JsonObject Body)> Received { get; } = [];

    public VsdcDevice Device(string tpin, string branchId) =>
        Devices.TryGetValue((tpin, branchId), out var d) ? d : Devices[(tpin, branchId)] = new VsdcDevice(tpin, branchId);
}

/// <summary>One device, by TPIN and branch: its serial once initialised, its receipt count, and what it holds.</summary>
public sealed class VsdcDevice(string tpin, string branchId)
{
    public string Tpin { get; } = tpin;
    public string BranchId { get; } = branchId;
    public string? Serial { get; set; }
    public long LastReceipt { get; set; }
    public Dictionary<string, JsonObject> Items { get; } = [];
    public Dictionary<string, (JsonObject Invoice, JsonObject Answer)> Invoices { get; } = [];
    public Dictionary<string, JsonObject> StockMoves { get; } = [];
    public Dictionary<string, decimal> OnHand { get; } = [];

    private string Id => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Tpin}|{BranchId}|{Serial}")));
    public string SdcId => "SDC" + Id[..9];
    public string MrcNo => "MRC" + Id[9..18];
}

public static class VsdcServer
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>Builds the stand-in; a test passes <c>["--urls", "http://127.0.0.1:0"]</c>, starts it and reads <c>Urls</c>.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<VsdcState>();
        var app = builder.Build();

        Post(app, "/initializer/selectInitInfo", (d, b, _) =>
        {
            if (d.Serial is not null) return Answer("902", "This device is already initialised.");
            d.Serial = Text(b, "dvcSrlNo");
            return Answer("000", "Initialised.", new JsonObject
            {
                ["info"] = new JsonObject
                {
                    ["sdcId"] = d.SdcId, ["mrcNo"] = d.MrcNo,
                    ["taxprNm"] = $"Taxpayer {d.Tpin}", ["bhfNm"] = $"Branch {d.BranchId}",
                },
            });
        });

        // The code lists hold only the codes this device has been sent with items and invoices, under the
        // class numbers the service reads (FiscalCodeClass: 04 tax type, 10 quantity unit, 17 packaging unit).
        Post(app, "/code/selectCodes", (d, _, _) =>
        {
            var lines = d.Items.Values.Concat(d.Invoices.Values.SelectMany(i => (i.Invoice["itemList"]?.AsArray() ?? []).OfType<JsonObject>())).ToList();
            var classes = new JsonArray();
            foreach (var (cls, field) in new[] { ("04", "vatCatCd"), ("10", "qtyUnitCd"), ("17", "pkgUnitCd") })
            {
                var codes = lines.Select(l => Text(l, field)).OfType<string>().Distinct().Order().ToList();
                if (codes.Count > 0)
                    classes.Add(new JsonObject { ["cdCls"] = cls, ["dtlList"] = new JsonArray([.. codes.Select(c => new JsonObject { ["cd"] = c })]) });
            }
            return classes.Count == 0 ? Answer("001", "No codes have been sent to this device yet.")
                : Answer("000", "Code lists.", new JsonObject { ["clsList"] = classes });
        });

        Post(app, "/itemClass/selectItemsClass", (d, _, _) =>
        {
            var classes = d.Items.Values.GroupBy(i => Text(i, "itemClsCd")).Where(g => g.Key is not null)
                .Select(g => new JsonObject { ["itemClsCd"] = g.Key, ["taxTyCd"] = Text(g.First(), "vatCatCd"), ["useYn"] = "Y" }).ToList();
            return classes.Count == 0 ? Answer("001", "No item classes have been sent to this device yet.")
                : Answer("000", "Item classes.", new JsonObject { ["itemClsList"] = new JsonArray([.. classes]) });
        });

        Post(app, "/items/saveItem", (d, b, _) =>
        {
            var code = Text(b, "itemCd") ?? "";
            if (d.Items.ContainsKey(code)) return Answer("994", $"Item {code} is already registered.");
            d.Items[code] = b;
            return Answer("000", $"Item {code} registered.");
        });

        Post(app, "/items/updateItem", (d, b, _) =>
        {
            d.Items[Text(b, "itemCd") ?? ""] = b;
            return Answer("000", "Item updated.");
        });

        // A receipt number counting up per device, and a signature over the invoice's own fields.
        Post(app, "/trnsSales/saveSales", (d, b, request) =>
        {
            var cis = Text(b, "cisInvcNo") ?? "";
            if (d.Invoices.ContainsKey(cis)) return Answer("924", $"Invoice {cis} is already recorded.");
            var receipt = ++d.LastReceipt;
            var signed = $"{d.Tpin}|{d.BranchId}|{cis}|{Text(b, "rcptTyCd")}|{receipt}|{Text(b, "totAmt")}|{Text(b, "totTaxAmt")}";
            var answer = new JsonObject
            {
                ["rcptNo"] = receipt,
                ["intrlData"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToJsonString())))[..26],
                ["rcptSign"] = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(d.SdcId), Encoding.UTF8.GetBytes(signed)))[..16],
                ["sdcId"] = d.SdcId, ["mrcNo"] = d.MrcNo,
                ["qrCodeUrl"] = $"{request.Scheme}://{request.Host}/invoice/{d.SdcId}/{receipt}",
            };
            d.Invoices[cis] = (b, answer);
            return Answer("000", $"Invoice {cis} signed as receipt {receipt}.", answer.DeepClone());
        });

        Post(app, "/trnsSales/selectInvoice", (d, b, _) =>
            d.Invoices.TryGetValue(Text(b, "cisInvcNo") ?? "", out var found)
                ? Answer("000", "Invoice found.", found.Answer.DeepClone())
                : Answer("001", "No such invoice on this device."));

        Post(app, "/stock/saveStockItems", (d, b, _) =>
        {
            var number = Text(b, "sarNo") ?? "";
            if (d.StockMoves.ContainsKey(number)) return Answer("994", $"Stock movement {number} is already recorded.");
            d.StockMoves[number] = b;
            return Answer("000", $"Stock movement {number} recorded.");
        });

        Post(app, "/stockMaster/saveStockMaster", (d, b, _) =>
        {
            foreach (var item in (b["stockItemList"]?.AsArray() ?? []).OfType<JsonObject>())
                if (Text(item, "itemCd") is { } code && decimal.TryParse(Text(item, "rsdQty"), CultureInfo.InvariantCulture, out var qty))
                    d.OnHand[code] = qty;
            return Answer("000", "Quantities recorded.");
        });

        // Where a receipt's QR code points: the invoice as the device was sent it.
        app.MapGet("/invoice/{sdcId}/{receipt:long}", (string sdcId, long receipt, VsdcState state) =>
        {
            lock (state.Gate)
                return state.Devices.Values.Where(d => d.SdcId == sdcId).SelectMany(d => d.Invoices.Values)
                    .FirstOrDefault(i => Text(i.Answer, "rcptNo") == receipt.ToString(CultureInfo.InvariantCulture)) is { Invoice: { } invoice }
                    ? Results.Text(invoice.ToJsonString(), "application/json") : Results.NotFound();
        });

        return app;
    }

    /// <summary>A device call: the JSON body is kept, and the device it names (tpin, bhfId) answers.</summary>
    private static void Post(WebApplication app, string path, Func<VsdcDevice, JsonObject, HttpRequest, IResult> answer) =>
        app.MapPost(path, async (HttpRequest request, VsdcState state) =>
        {
            JsonNode? sent;
            try { sent = await JsonNode.ParseAsync(request.Body); }
            catch (System.Text.Json.JsonException) { return Results.BadRequest(); }
            if (sent is not JsonObject body) return Results.BadRequest();
            lock (state.Gate)
            {
                state.Received.Add((path, body));
                return answer(state.Device(Text(body, "tpin") ?? "", Text(body, "bhfId") ?? ""), body, request);
            }
        });

    private static IResult Answer(string code, string message, JsonNode? data = null) =>
        Results.Text(new JsonObject { ["resultCd"] = code, ["resultMsg"] = message, ["data"] = data }.ToJsonString(), "application/json");

    /// <summary>A field as text, whether it was sent as a string or a number.</summary>
    private static string? Text(JsonObject o, string name) => o[name] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v => v.ToJsonString(),
        _ => null,
    };
}
