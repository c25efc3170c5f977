using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Api.Fiscal;

/// <summary>
/// Talks to ZRA's Virtual Sales Data Controller (Smart Invoice): plain HTTP on the branch's LAN,
/// JSON in and JSON out. Field names are ZRA's own.
///
/// Every answer carries resultCd: 000 when it worked, 001 accepted for code lists with nothing
/// new; anything else is a refusal. A 902 from /initializer/selectInitInfo means the device was
/// already initialised.
/// </summary>
public sealed class VsdcFiscalGateway : IFiscalGateway
{
    public const string StockOutSale = "11";
    public const string StockInReturn = "03";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Result codes for passing failures on the VSDC's side.
    private static readonly HashSet<string> Transient = ["836", "838", "891", "892", "893", "894", "895", "896", "899", "999"];
    // Zambia is UTC+2 all year round; ZRA reads the wall clock on the invoice.
    private static readonly TimeSpan Zambia = TimeSpan.FromHours(2);

    /// <summary>Earliest date asked for when requesting code lists and item classes.</summary>
    private const string FromTheStart = "20231215000000";

    private IHttpClientFactory clients;

    public VsdcFiscalGateway(IHttpClientFactory http) => clients = http;

    public async Task<VsdcDevice> InitializeAsync(FiscalSettings s, CancellationToken ct)
    {
        Require(s);
        if (string.IsNullOrWhiteSpace(s.DeviceSerial))
            throw new FiscalException("Enter the device serial number ZRA gave for this VSDC.", true);

        var a = await PostAsync(s, "/initializer/selectInitInfo",
            new Dictionary<string, object?> { ["tpin"] = s.Tpin, ["bhfId"] = s.BranchId, ["dvcSrlNo"] = s.DeviceSerial }, ct);
        // 902: the device was already initialised.
        if (a.Code == "902") return new VsdcDevice(null, null, null, null, true);
        if (a.Code != "000") throw Refused(a, "the device initialisation");

        var i = Child(a.Data, "info");
        // Any of these fields that is missing, blank or not a string or number comes back null.
        // Text trims the values it keeps.
        return new(Text(i, "sdcId"), Text(i, "mrcNo"), Text(i, "taxprNm"), Text(i, "bhfNm"), false);
    }

    public async Task<string> TestAsync(FiscalSettings settings, CancellationToken ct)
    {
        // A refusal or a network failure throws here, so the test reports failure as an exception
        // rather than as a returned message.
        var d = await InitializeAsync(settings, ct);
        return d.AlreadyInitialized
            ? "The VSDC answered. This device was already initialised with ZRA."
            : $"The VSDC is initialised for {d.TaxpayerName} ({d.BranchName}). SDC id {d.SdcId}, MRC {d.MrcNo}.";
    }

    public async Task<VsdcCodeLists> GetCodeListsAsync(FiscalSettings s, CancellationToken ct)
    {
        Require(s);
        // Both requests below reuse this same body. With a fixed start date every call asks for
        // the full lists, not only changes since the last call.
        var body = new Dictionary<string, object?> { ["tpin"] = s.Tpin, ["bhfId"] = s.BranchId, ["lastReqDt"] = FromTheStart };

        var codes = await PostAsync(s, "/code/selectCodes", body, ct);
        // A 001 still goes through the loop. If it carries no clsList, Items yields nothing and
        // the result is empty lists.
        if (codes.Code is not ("000" or "001")) throw Refused(codes, "the request for code lists");
        var codeList = new Dictionary<(string, string), FiscalCode>();
        foreach (var klass in Items(codes.Data, "clsList"))
        {
            // A class with no cdCls is skipped along with all of its codes.
            if (Text(klass, "cdCls") is not { } classCode) continue;
            // Keying on (class, code) means a repeated pair overwrites the earlier one. The last
            // entry wins and the result holds no duplicates.
            foreach (var code in Items(klass, "dtlList"))
                if (Text(code, "cd") is { } value)
                    codeList[(classCode, value)] = new FiscalCode
                    {
                        ClassCode = classCode,
                        Code = Clip(value, 10),
                        Name = Clip(Text(code, "cdNm") ?? value, 200)
                    };
        }

        var classes = await PostAsync(s, "/itemClass/selectItemsClass", body, ct);
        if (classes.Code is not ("000" or "001")) throw Refused(classes, "the request for item classes");
        var itemClasses = new Dictionary<string, FiscalItemClass>();
        // A repeated itemClsCd overwrites the earlier entry, so the last one wins.
        foreach (var c in Items(classes.Data, "itemClsList"))
            if (Text(c, "itemClsCd") is { } value)
                itemClasses[value] = new FiscalItemClass
                {
                    Code = Clip(value, 20),
                    Name = Clip(Text(c, "itemClsNm") ?? value, 300),
                    Level = int.TryParse(Text(c, "itemClsLvl"), out var level) ? level : 0,
                    TaxTypeCode = Clip(Text(c, "taxTyCd"), 10),
                    InUse = Text(c, "useYn") != "N"
                };

        // The output order follows the dictionaries' enumeration order, not ZRA's order.
        return new([.. codeList.Values], [.. itemClasses.Values]);
    }

    public async Task RegisterItemAsync(FiscalSettings s, string branchId, FiscalItemRegistration r, CancellationToken ct)
    {
        Require(s);
        var body = new Dictionary<string, object?>
        {
            ["tpin"] = s.Tpin, ["bhfId"] = branchId,
            ["itemCd"] = r.ItemCode, ["itemClsCd"] = r.ItemClassCode,
            ["itemTyCd"] = r.IsService ? "3" : "2",
            ["itemNm"] = Clip(r.Name, 200), ["itemStdNm"] = null, ["orgnNatCd"] = "ZM",
            ["pkgUnitCd"] = r.PackagingUnitCode, ["qtyUnitCd"] = r.QuantityUnitCode,
            ["vatCatCd"] = r.ZraTaxCode, ["iplCatCd"] = null, ["tlCatCd"] = null, ["exciseTxCatCd"] = null,
            ["btchNo"] = null, ["bcd"] = Barcode(r.Barcode), ["dftPrc"] = r.Price,
            ["addInfo"] = null, ["sftyQty"] = null, ["manufacturerTpin"] = null, ["manufacturerItemCd"] = null,
            ["rrp"] = null, ["svcChargeYn"] = "N", ["rentalYn"] = "N", ["useYn"] = "Y"
        };
        AddUser(body);

        var a = await PostAsync(s, r.Update ? "/items/updateItem" : "/items/saveItem", body, ct);
        // On update, a 994 is not accepted and is reported as a refusal.
        if (a.Code == "000") return;
        // On save, "that code already exists" is the other side already having what we wanted.
        if (!r.Update && a.Code == "994") return;
        throw Refused(a, $"the product \"{r.Name}\"");
    }

    /// <summary>
    /// ZRA's invoice number for a sale: ours, unchanged while the sale is unchanged.
    /// </summary>
    public static string CisNumber(FiscalSale sale) => $"PS-{sale.Number}";

    public async Task<FiscalSignature> SignSaleAsync(FiscalSale sale, FiscalSettings s, CancellationToken ct)
    {
        Require(s);

        // No product goes to ZRA without a supported tax code, an item class and a ZRA item code.
        var noTax = sale.Lines.Where(l => !ZraTax.IsSupported(l.ZraTaxCode)).Select(l => l.Name).Distinct().ToList();
        if (noTax.Count > 0)
            throw new FiscalException(
                $"No ZRA tax code for the tax of: {string.Join(", ", noTax.Take(3))}. " +
                "Set it on Settings → ZRA Smart Invoice → ZRA codes: taxes.", true);
        // A line needs both an item class and a ZRA item code. Either one missing blocks the whole
        // sale.
        var noClass = sale.Lines.Where(l => string.IsNullOrEmpty(l.ItemClassCode) || string.IsNullOrEmpty(l.ZraItemCode))
                                .Select(l => l.Name).Distinct().ToList();
        if (noClass.Count > 0)
            throw new FiscalException(
                $"No ZRA item class for: {string.Join(", ", noClass.Take(3))}. " +
                "Set it on Settings → ZRA Smart Invoice → ZRA codes: products.", true);

        // The message lists at most three product names, whatever the number of lines affected.
        return await SendAsync(s, sale, SaleBody(sale, s, CisNumber(sale), null), CisNumber(sale), $"sale {sale.Number}", ct);
    }

    /// <summary>ZRA's invoice number for a refund.</summary>
    public static string CisNumber(FiscalCreditNote note) => $"CN-{note.ReturnNumber}";

    public async Task<FiscalSignature> SignCreditNoteAsync(FiscalCreditNote note, FiscalSettings s, CancellationToken ct)
    {
        Require(s);
        var sale = note.Sale;
        // This runs the same checks as SignSaleAsync in a single pass, so a refund with several
        // problems gets one combined message.
        var missing = sale.Lines.Where(l => !ZraTax.IsSupported(l.ZraTaxCode) || string.IsNullOrEmpty(l.ItemClassCode) || string.IsNullOrEmpty(l.ZraItemCode))
                                .Select(l => l.Name).Distinct().ToList();
        if (missing.Count > 0)
            throw new FiscalException(
                $"ZRA codes missing for: {string.Join(", ", missing.Take(3))}. " +
                "Set them on Settings → ZRA Smart Invoice → ZRA codes.", true);

        var cis = CisNumber(note);
        // The refund reuses the sale's lines as they are. Amounts, quantities and line sequence
        // all come from note.Sale.
        return await SendAsync(s, sale, SaleBody(sale, s, cis, note), cis, $"credit note {note.ReturnNumber}", ct);
    }

    /// <summary>/trnsSales/saveSales, or — when ZRA already has the invoice (924) — the invoice
    /// read back by its number.</summary>
    private async Task<FiscalSignature> SendAsync(
        FiscalSettings s, FiscalSale sale, Dictionary<string, object?> body, string cis, string what, CancellationToken ct)
    {
        var a = await PostAsync(s, "/trnsSales/saveSales", body, ct);
        if (a.Code == "000") return ToSignature(a);
        if (a.Code == "924")
        {
            // The read-back needs invcSdcId. Without a stored SdcId the invoice cannot be fetched,
            // so this fails early instead.
            if (string.IsNullOrEmpty(s.SdcId))
                throw new FiscalException(
                    "ZRA already has this invoice, but this PC doesn't know the VSDC's SDC id. " +
                    "Press Test connection on Settings → ZRA Smart Invoice, then Send again.", true);
            var invoice = await PostAsync(s, "/trnsSales/selectInvoice",
                new Dictionary<string, object?> { ["tpin"] = s.Tpin, ["bhfId"] = sale.BranchId, ["invcSdcId"] = s.SdcId, ["cisInvcNo"] = cis }, ct);
            if (invoice.Code == "000") return ToSignature(invoice);
            throw Refused(invoice, $"the request for invoice {cis}");
        }
        throw Refused(a, what);
    }

    /// <summary>
    /// The invoice for a sale or, when <paramref name="note"/> is given, for its refund: one line
    /// record per product, with taxable amounts and tax summed per tax class in the header.
    /// </summary>
    private static Dictionary<string, object?> SaleBody(FiscalSale sale, FiscalSettings s, string cis, FiscalCreditNote? note)
    {
        var taxable = new Dictionary<string, decimal>();
        var tax = new Dictionary<string, decimal>();
        var items = new List<Dictionary<string, object?>>();

        foreach (var l in sale.Lines)
        {
            // Upper-casing here keeps the per-line vatCatCd and the header suffix lookups on one
            // casing.
            var type = l.ZraTaxCode.ToUpperInvariant();
            var (amountTaxable, taxAmount) = ZraTax.Split(l.LineTotal, type);
            var suffix = ZraTax.Suffix(type);
            // Totals are kept per header suffix, so lines with different tax codes that share a
            // suffix add into one header class.
            taxable[suffix] = taxable.GetValueOrDefault(suffix) + amountTaxable;
            tax[suffix] = tax.GetValueOrDefault(suffix) + taxAmount;

            // Our total is the amount paid, discount already taken off.
            var gross = l.LineTotal + l.Discount;
            items.Add(new()
            {
                ["itemSeq"] = l.Sequence, ["itemCd"] = l.ZraItemCode, ["itemClsCd"] = l.ItemClassCode,
                ["itemNm"] = Clip(l.Name, 200), ["bcd"] = Barcode(l.Barcode),
                ["pkgUnitCd"] = l.PackagingUnitCode, ["pkg"] = l.Quantity,
                ["qtyUnitCd"] = l.QuantityUnitCode, ["qty"] = l.Quantity, ["prc"] = l.UnitPrice,
                ["splyAmt"] = gross, ["dcRt"] = gross > 0 ? Math.Round(l.Discount * 100 / gross, 2, MidpointRounding.AwayFromZero) : 0m,
                ["dcAmt"] = l.Discount,
                ["isrccCd"] = "", ["isrccNm"] = "", ["isrcRt"] = 0m, ["isrcAmt"] = 0m,
                ["vatCatCd"] = type,
                ["exciseTxCatCd"] = null, ["tlCatCd"] = null, ["iplCatCd"] = null,
                // Taxable amount and tax for this line under its own tax.
                ["vatTaxblAmt"] = amountTaxable, ["vatAmt"] = taxAmount,
                ["exciseTaxblAmt"] = 0m, ["tlTaxblAmt"] = 0m, ["iplTaxblAmt"] = 0m,
                ["iplAmt"] = 0m, ["tlAmt"] = 0m, ["exciseTxAmt"] = 0m,
                ["totAmt"] = l.LineTotal
            });
        }

        var body = new Dictionary<string, object?>
        {
            ["tpin"] = s.Tpin, ["bhfId"] = sale.BranchId,
            ["orgInvcNo"] = OriginalInvoice(note), ["cisInvcNo"] = cis,
            ["custTpin"] = sale.CustomerTpin, ["custMblNo"] = sale.CustomerPhone, ["custNm"] = Clip(sale.CustomerName, 60),
            ["salesTyCd"] = "N", ["rcptTyCd"] = note is null ? "S" : "R", ["pmtTyCd"] = PaymentCode(sale), ["salesSttsCd"] = "02",
            ["cfmDt"] = Stamp(sale.RecordedAt), ["salesDt"] = Day(sale.SoldAt),
            ["stockRlsDt"] = null, ["cnclReqDt"] = null, ["cnclDt"] = null, ["rfdDt"] = null,
            ["rfdRsnCd"] = note?.ReasonCode, ["totItemCnt"] = items.Count
        };
        // The VSDC that made the original; without one on record, this one.
        if (note is not null)
            body["orgSdcId"] = note.OriginalSdcId ?? s.SdcId;
        // Taxable amounts, rates and tax for every header tax class.
        foreach (var (suffix, _) in ZraTax.HeaderRates)
            body["taxblAmt" + suffix] = taxable.GetValueOrDefault(suffix);
        foreach (var (suffix, percent) in ZraTax.HeaderRates)
            body["taxRt" + suffix] = percent;
        foreach (var (suffix, _) in ZraTax.HeaderRates)
            body["taxAmt" + suffix] = tax.GetValueOrDefault(suffix);

        // These header totals sum the per-class dictionaries, so they agree with the taxblAmt and
        // taxAmt fields written above.
        body["totTaxblAmt"] = taxable.Values.Sum();
        body["totTaxAmt"] = tax.Values.Sum();
        body["cashDcRt"] = 0m;
        body["cashDcAmt"] = 0m;
        // totAmt is the amount paid after line discounts, matching the per-line totAmt values.
        body["totAmt"] = sale.Lines.Sum(l => l.LineTotal);
        body["prchrAcptcYn"] = "N";
        body["remark"] = null;
        // AddUser runs after the totals, so regrId and the related fields follow them in the JSON.
        AddUser(body, sale.UserId, sale.UserName);
        body["saleCtyCd"] = "1";
        body["lpoNumber"] = null;
        body["currencyTyCd"] = "ZMW";
        body["exchangeRt"] = 1m;
        body["destnCountryCd"] = "";
        body["dbtRsnCd"] = "";
        body["invcAdjustReason"] = "";
        body["itemList"] = items;
        return body;
    }

    /// <summary>The original receipt number — as a number when it is one; 0 for a sale.</summary>
    private static object OriginalInvoice(FiscalCreditNote? note)
    {
        // A sale sends the number 0, not null or an empty string.
        if (note is null) return 0L;
        // A numeric receipt number goes as a JSON number and drops any leading zeros; "00123" is
        // sent as 123. Anything else goes as the string.
        return long.TryParse(note.OriginalReceiptNumber, out var n) ? n : note.OriginalReceiptNumber;
    }

    /// <summary>
    /// ZRA's payment-type code — one per sale: the method that carried the most of the money, with
    /// their own codes for a sale with nothing paid and a sale paid only in part.
    /// </summary>
    private static string PaymentCode(FiscalSale sale)
    {
        // Keep payments received later than half an hour after the sale out of the invoice.
        var paid = sale.Payments.Where(p => p.ReceivedAt <= sale.RecordedAt.AddMinutes(30)).ToList();
        // Payments are compared against the lines' total after discounts.
        var total = sale.Lines.Sum(l => l.LineTotal);
        var paidTotal = paid.Sum(p => p.Amount);
        // Nothing paid within the window, or refunds that bring the total to zero or below, gives
        // 02.
        if (paidTotal <= 0) return "02";
        // A sale paid only in part gets 03, whatever methods were used.
        if (paidTotal < total) return StockInReturn;
        // The method that carried the most of the money.
        return paid.GroupBy(p => p.Method).OrderByDescending(g => g.Sum(p => p.Amount)).First().Key switch
        {
            "Cash" => "01",
            "Card" => "05",
            "MobileMoney" => "06",
            _ => "07"   // anything else is other
        };
    }

    /// <summary>ZRA's answer to a sale: its receipt number and the VSDC's signature data.</summary>
    private static FiscalSignature ToSignature(Answer a) => new(
        Text(a.Data, "rcptNo") ?? throw new FiscalException("The VSDC accepted the invoice but sent no ZRA receipt number.", true),
        Text(a.Data, "intrlData"), Text(a.Data, "rcptSign"), Text(a.Data, "sdcId"), Text(a.Data, "mrcNo"),
        Text(a.Data, "qrCodeUrl"), a.Raw);

    /// <summary>
    /// Report a stock movement for goods (/stock/saveStockItems), then their remaining quantities
    /// (/stockMaster/saveStockMaster).
    /// </summary>
    public async Task SendStockAsync(
        FiscalSettings s, FiscalSale sale, IReadOnlyList<FiscalLine> goods,
        string stockType, string remark, long stockNumber,
        IReadOnlyDictionary<Guid, decimal> onHand, CancellationToken ct)
    {
        Require(s);
        // With no goods, neither request is sent, so remaining quantities are not updated either.
        if (goods.Count == 0) return;

        var items = new List<Dictionary<string, object?>>();
        var totalTaxable = 0m;
        var totalTax = 0m;
        // Sequence numbers restart at 1 here, unlike sale invoices, which keep each line's own
        // Sequence.
        var sequence = 0;
        foreach (var l in goods)
        {
            var type = l.ZraTaxCode.ToUpperInvariant();
            var (amountTaxable, lineTax) = ZraTax.Split(l.LineTotal, type);
            totalTaxable += amountTaxable;
            totalTax += lineTax;

            items.Add(new()
            {
                ["itemSeq"] = ++sequence, ["itemCd"] = l.ZraItemCode, ["itemClsCd"] = l.ItemClassCode,
                ["itemNm"] = Clip(l.Name, 200), ["bcd"] = Barcode(l.Barcode),
                ["pkgUnitCd"] = l.PackagingUnitCode, ["pkg"] = l.Quantity,
                ["qtyUnitCd"] = l.QuantityUnitCode, ["qty"] = l.Quantity, ["itemExprDt"] = null,
                ["prc"] = l.UnitPrice, ["splyAmt"] = l.LineTotal + l.Discount, ["totDcAmt"] = l.Discount,
                ["taxblAmt"] = amountTaxable, ["vatCatCd"] = type, ["iplCatCd"] = null, ["tlCatCd"] = null, ["exciseTxCatCd"] = null,
                ["taxAmt"] = lineTax, ["iplAmt"] = 0m, ["tlAmt"] = 0m, ["exciseTxAmt"] = 0m, ["totAmt"] = l.LineTotal
            });
        }

        var stock = new Dictionary<string, object?>
        {
            ["tpin"] = s.Tpin, ["bhfId"] = sale.BranchId, ["sarNo"] = stockNumber, ["orgSarNo"] = 0,
            ["regTyCd"] = "M", ["custTpin"] = sale.CustomerTpin, ["custNm"] = Clip(sale.CustomerName, 100),
            ["custBhfId"] = null, ["sarTyCd"] = stockType, ["ocrnDt"] = Day(sale.SoldAt),
            ["totItemCnt"] = items.Count, ["totTaxblAmt"] = totalTaxable, ["totTaxAmt"] = totalTax,
            ["totAmt"] = goods.Sum(l => l.LineTotal), ["remark"] = remark
        };
        AddUser(stock, sale.UserId, sale.UserName);
        stock["itemList"] = items;

        // The movement. A 994 is taken as the movement having been recorded already.
        var saved = await PostAsync(s, "/stock/saveStockItems", stock, ct);
        // A 994 still goes on to the quantity update, so a resend refreshes the remaining
        // quantities.
        if (saved.Code != "000" && saved.Code != "994")
            throw Refused(saved, $"the stock report ({remark})");

        // The quantity on hand per product, never below zero.
        var quantities = new Dictionary<string, object?>
        {
            ["tpin"] = s.Tpin, ["bhfId"] = sale.BranchId
        };
        AddUser(quantities, sale.UserId, sale.UserName);
        // Lines are grouped per product, so a product on several lines is reported once. Its item
        // code comes from the first of those lines.
        quantities["stockItemList"] = goods.GroupBy(l => l.ProductId).Select(g => new Dictionary<string, object?>
        {
            ["itemCd"] = g.First().ZraItemCode,
            ["rsdQty"] = Math.Max(0m, onHand.GetValueOrDefault(g.Key))
        }).ToList();

        var quant = await PostAsync(s, "/stockMaster/saveStockMaster", quantities, ct);
        // Only 000 counts as success here. A 994 is treated as a refusal.
        if (quant.Code is not ("000"))
            throw Refused(quant, $"the stock quantities ({remark})");
    }

    private static void Require(FiscalSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Tpin)) throw new FiscalException("Enter the business's TPIN.", true);
        if (string.IsNullOrWhiteSpace(s.VsdcUrl)) throw new FiscalException("Enter the VSDC address.", true);
    }

    private async Task<Answer> PostAsync(FiscalSettings s, string path, Dictionary<string, object?> body, CancellationToken ct)
    {
        var url = s.VsdcUrl.TrimEnd('/') + path;
        using var http = clients.CreateClient("vsdc");

        HttpResponseMessage response;
        try
        {
            // Each request gets a 60-second limit, whatever the named client was configured with.
            http.Timeout = TimeSpan.FromSeconds(60);
            response = await http.PostAsJsonAsync(url, body, Json, ct);
        }
        catch (HttpRequestException e)
        {
            throw new FiscalException($"The VSDC did not answer at {s.VsdcUrl}: {e.Message}", false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new FiscalException("The VSDC took too long to answer.", false);
        }

        using (response)
        {
        // The body is read before the status check but only used after it.
        var raw = await response.Content.ReadAsStringAsync(ct);
        // 200 means the request reached a VSDC — the verdict is in the envelope.
        if (!response.IsSuccessStatusCode)
            throw new FiscalException(
                $"The VSDC answered HTTP {(int)response.StatusCode} to {path}. " +
                "Check the VSDC address and that the VSDC is running.", false);

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            return new(
                Text(root, "resultCd") ?? "",
                Text(root, "resultMsg") ?? "",
                root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var d) ? d.Clone() : default,
                raw);
        }
        catch (JsonException)
        {
            throw new FiscalException($"The VSDC's answer to {path} was not understood.", false);
        }
        }
    }

    private static FiscalException Refused(Answer a, string what) =>
        new($"ZRA refused {what}: {a.Message} (code {a.Code}).", !Transient.Contains(a.Code));

    /// <summary>Every request names who made it; a blank id falls back to "admin".</summary>
    private static void AddUser(Dictionary<string, object?> body, string? id = null, string? name = null)
    {
        // The id is clipped to 20 characters. A blank name falls back to that clipped id, then is
        // clipped to 60.
        var userId = Clip(string.IsNullOrWhiteSpace(id) ? "admin" : id, 20)!;
        var userName = Clip(string.IsNullOrWhiteSpace(name) ? userId : name, 60)!;
        body["regrId"] = userId;
        body["regrNm"] = userName;
        body["modrId"] = userId;
        body["modrNm"] = userName;
    }

    /// <summary>Timestamps as yyyyMMddHHmmss, in Zambian time.</summary>
    private static string Stamp(DateTimeOffset t) => t.ToOffset(Zambia).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The day is taken in Zambian time, so a sale at 23:00 UTC falls on the next calendar day.
    /// </summary>
    private static string Day(DateTimeOffset t) => t.ToOffset(Zambia).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>Barcodes longer than 20 characters are left out.</summary>
    private static string? Barcode(string? b) => string.IsNullOrWhiteSpace(b) || b.Trim().Length > 20 ? null : b.Trim();

    /// <summary>
    /// Clipping counts UTF-16 characters, so a surrogate pair at the cut can be split.
    /// </summary>
    private static string? Clip(string? s, int max) => s is null ? null : s.Length <= max ? s : s[..max];

    private static JsonElement Child(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var c) ? c : default;

    private static IEnumerable<JsonElement> Items(JsonElement e, string name)
    {
        var list = Child(e, name);
        // A missing field or a value that is not an array yields an empty sequence, never an
        // exception.
        return list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : [];
    }

    /// <summary>Reads a field whether ZRA wrote it as a string or as a number.</summary>
    private static string? Text(JsonElement e, string name)
    {
        var v = Child(e, name);
        // A number keeps its raw JSON text, so 1.50 reads as "1.50". Booleans, objects and null
        // read as null.
        string? text = v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null };
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private sealed record Answer(string Code, string Message, JsonElement Data, string Raw);
}
