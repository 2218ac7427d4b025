/*
 * Drives fiscal reporting, billing scales, shelf labels, CSV imports, payment gateways and
 * settlements, and print jobs through the running store host of StoreHostFixture. SendAsync
 * asserts success and returns the JSON body, while ErrorAsync and RefusedAsync assert a 4xx answer
 * and return its error object or code. ShopAsync creates one counter, open shift and set of
 * products per fixture and caches them, so tests that call it share that shop. The fiscal tests
 * first turn FBR POS reporting on and then make a credit note; some start their own web app on
 * localhost:8524 that answers FBR's invoice endpoint with a chosen HTTP status.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.OutsideHosts;
using PriveLio.Printing;
using Xunit;

namespace PriveLio.Tests;

/// <summary>Jobs 26–28, 30, 31 and 34 through the running StoreHost: fiscal (FBR stand-in), billing scales (simulator),
/// shelf labels, imports, payment gateways and settlements, print jobs.</summary>
public sealed class DevicesAndPaymentsJobsTests(StoreHostFixture host) : IClassFixture<StoreHostFixture>
{
    /// <summary>
    /// Lets only one caller at a time check and fill Made, so the shop is not created twice.
    /// </summary>
    static readonly SemaphoreSlim Setup = new(1, 1);
    /// <summary>
    /// Static because xUnit makes a new test class instance per test; keyed by fixture so each
    /// store host keeps its own shop.
    /// </summary>
    static readonly Dictionary<StoreHostFixture, (Guid Counter, Guid Shift, Guid Rice, Guid Soap, Guid Fee, Guid FeeUnit)> Made = [];

    async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // The runtime type of the body is serialized, so every property of the actual request
        // record is sent.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options);
        var r = await host.Api.SendAsync(request);
        var text = await r.Content.ReadAsStringAsync();
        // The failure message carries the verb, path, status and body so a refusal explains
        // itself.
        Assert.True(r.IsSuccessStatusCode, $"{method} {path}: {(int)r.StatusCode} {text}");
        // Clone gives an element that does not depend on the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    async Task<string?> RefusedAsync(HttpMethod method, string path, object body) =>
        (await ErrorAsync(method, path, body)).GetProperty("code").GetString();

    /// <summary>A request the server refuses (4xx): its error object.</summary>
    async Task<JsonElement> ErrorAsync(HttpMethod method, string path, object body)
    {
        using var request = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options) };
        var r = await host.Api.SendAsync(request);
        // Any 4xx status passes; a success or a server error fails the test here.
        Assert.InRange((int)r.StatusCode, 400, 499);
        // Refusals carry their details under an "error" property, whose "code" RefusedAsync reads.
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error");
    }

    /// <summary>The counter with an open shift, a loose item sold by the kilogram with scale PLU 101, a packed item
    /// and a service — made once per store.</summary>
    async Task<(Guid Counter, Guid Shift, Guid Rice, Guid Soap, Guid Fee, Guid FeeUnit)> ShopAsync()
    {
        await Setup.WaitAsync();
        try
        {
            // A shop already made for this host is returned as is.
            if (Made.TryGetValue(host, out var made)) return made;
            // Products are made in the Grocery category with one unit of the given code and factor
            // 1, a second price ten lower, and no barcodes; the weighed flag is set only for the
            // KG unit, and plu becomes ScaleItemCode.
            async Task<JsonElement> Product(ProductKindDto kind, string title, string unit, decimal price, string? plu) =>
                await SendAsync(HttpMethod.Post, "products", new ProductUpsertRequest(kind, title, null, null, null, "Shan", null, "Grocery",
                    null, unit == "KG", null, "active", null, [new UnitInput(null, unit, unit, 1, true, true, true, price, price - 10, [])],
                    ScaleItemCode: plu));
            var counter = (await SendAsync(HttpMethod.Get, "counters"))[0].GetProperty("id").GetGuid();
            // Opens a shift on the first counter with an opening amount of 1000.
            var shift = await SendAsync(HttpMethod.Post, "shifts", new OpenShiftRequest(counter, 1000));
            // The NonStock fee product is kept whole so its unit id can be returned as well.
            var fee = await Product(ProductKindDto.NonStock, "Home delivery", "PC", 120, null);
            made = (counter, shift.GetProperty("id").GetGuid(),
                (await Product(ProductKindDto.Goods, "Basmati Rice", "KG", 320, "101")).GetProperty("id").GetGuid(),
                (await Product(ProductKindDto.Goods, "Lux Soap", "PC", 95, null)).GetProperty("id").GetGuid(),
                fee.GetProperty("id").GetGuid(), fee.GetProperty("units")[0].GetProperty("id").GetGuid());
            // Cached before returning, so later callers for this host get the same ids.
            return Made[host] = made;
        }
        finally { Setup.Release(); }
    }

    /// <summary>A return without a bill of the service: with FBR POS reporting on, it makes a credit note to send.</summary>
    async Task<Guid> CreditNoteAsync()
    {
        var shop = await ShopAsync();
        // Two of the NonStock fee are returned for cash with no bill named.
        var ret = await SendAsync(HttpMethod.Post, "returns/without-bill", new PostReturnWithoutBillRequest(Guid.NewGuid(), shop.Counter, null,
            [new ReturnWithoutBillLineInput(shop.Fee, shop.FeeUnit, 2, null, null, StockStateDto.Sellable)], TenderDto.Cash, "Delivery not made"));
        // The return answers with the id of the fiscal document it made.
        return ret.GetProperty("fbr").GetProperty("documentId").GetGuid();
    }

    async Task FbrPosOnAsync()
    {
        // Read first so its current version can go back with the save.
        var saved = await SendAsync(HttpMethod.Get, "fiscal/fbr-pos");
        // Turns FBR POS reporting on with POS id 812345 in the sandbox, passing the version just
        // read.
        await SendAsync(HttpMethod.Put, "fiscal/fbr-pos", new SaveFbrPosSettingsRequest(true, "fiscal_component", "sandbox", "812345", null,
            "1234567-8", null, true, "1006.3090", saved.GetProperty("version").GetInt32()));
    }

    [Fact]
    public async Task Fiscal_reports_a_credit_note_to_the_fbr_stand_in_and_keeps_each_attempt()
    {
        // Builds the host named "fbr" to listen on localhost:8524; await using stops it when the
        // test ends.
        var fbr = OutsideHost.Build("fbr", ["--urls", "http://localhost:8524"])!;
        await fbr.StartAsync();
        await using var running = fbr;
        // An empty POS id is refused with exactly one detail, and that detail is named posId.
        Assert.Equal("posId", Assert.Single((await ErrorAsync(HttpMethod.Put, "fiscal/fbr-pos", new SaveFbrPosSettingsRequest(true,
            "fiscal_component", "sandbox", "", null, null, null, false, "1006.3090", null))).GetProperty("details").EnumerateObject()).Name);
        var version = (await SendAsync(HttpMethod.Get, "fiscal/profile")).GetProperty("version").GetInt32();
        // A tax profile request in the given mode with mock behaviour "timeout" and the version
        // read just before.
        SaveTaxProfileRequest Profile(string mode) => new(mode, "fbr_pos", "1234567-8", null, "Zam Zam Traders", null, null, false, "timeout", version);
        // Live mode is refused with fiscal.live_disabled.
        Assert.Equal("fiscal.live_disabled", await RefusedAsync(HttpMethod.Put, "fiscal/profile", Profile("live")));
        var mock = await SendAsync(HttpMethod.Put, "fiscal/profile", Profile("mock"));
        Assert.Equal(("mock", "timeout"), (mock.GetProperty("mode").GetString(), mock.GetProperty("mockBehaviour").GetString()));
        await FbrPosOnAsync();
        // Turning FBR POS reporting on sets the tax profile's mode to pral.
        Assert.Equal("pral", (await SendAsync(HttpMethod.Get, "fiscal/profile")).GetProperty("mode").GetString());

        var id = await CreditNoteAsync();
        var sent = await SendAsync(HttpMethod.Get, $"fiscal/documents/{id}");
        // The document may have been sent when it was made; a pending one is sent now, and a later
        // status is left as is.
        if (sent.GetProperty("status").GetString() == "pending") sent = await SendAsync(HttpMethod.Post, $"fiscal/documents/{id}/send", new { });
        // The stand-in numbered the credit note PriveLio made (a return without a bill names no invoice).
        var listed = (await SendAsync(HttpMethod.Get, "fiscal/documents")).EnumerateArray().Single(d => d.GetProperty("id").GetGuid() == id);
        // The listing and the detail agree on the accepted status and the provider's reference.
        Assert.Equal(("accepted", sent.GetProperty("providerReference").GetString()), (listed.GetProperty("status").GetString(), listed.GetProperty("providerReference").GetString()));
        // The reference begins with the POS id that FbrPosOnAsync saved.
        Assert.StartsWith("812345", sent.GetProperty("providerReference").GetString());
        // Every send attempt is kept in the history, one entry per counted attempt.
        Assert.Equal(sent.GetProperty("attempts").GetInt32(), sent.GetProperty("history").GetArrayLength());
        // An accepted document cannot be retried, can be reconciled only when its outcome is
        // unknown, and "maybe" is not a valid resolution.
        Assert.Equal("fiscal.not_retryable", await RefusedAsync(HttpMethod.Post, $"fiscal/documents/{id}/retry", new { }));
        Assert.Equal("fiscal.not_unknown", await RefusedAsync(HttpMethod.Post, $"fiscal/documents/{id}/reconcile", new { }));
        Assert.Equal("validation.failed", await RefusedAsync(HttpMethod.Post, $"fiscal/documents/{id}/resolve", new ResolveFiscalRequest("maybe", null, null)));
    }

    [Fact]
    public async Task Fiscal_an_answer_fbr_may_have_recorded_is_reconciled_not_sent_again()
    {
        // FBR answering HTTP 500: it may have recorded the invoice.
        var builder = WebApplication.CreateBuilder(["--urls", "http://localhost:8524"]);
        // A bare web app on the same address whose invoice endpoint always answers HTTP 500.
        var down = builder.Build();
        down.MapPost("/api/IMSFiscal/GetInvoiceNumberByModel", () => Results.StatusCode(500));
        await down.StartAsync();
        await using var running = down;
        await FbrPosOnAsync();
        var id = await CreditNoteAsync();
        var doc = await SendAsync(HttpMethod.Get, $"fiscal/documents/{id}");
        if (doc.GetProperty("status").GetString() == "pending") doc = await SendAsync(HttpMethod.Post, $"fiscal/documents/{id}/send", new { });
        // A 500 leaves the outcome unknown instead of failed or pending.
        Assert.Equal("unknown_outcome", doc.GetProperty("status").GetString());

        // Both send and retry are refused, so the invoice is not sent a second time.
        Assert.Equal("fiscal.not_retryable", await RefusedAsync(HttpMethod.Post, $"fiscal/documents/{id}/send", new { }));
        Assert.Equal("fiscal.not_retryable", await RefusedAsync(HttpMethod.Post, $"fiscal/documents/{id}/retry", new { }));
        // Reconciling asks again and, with the endpoint still answering 500, the outcome stays
        // unknown.
        Assert.Equal("unknown_outcome", (await SendAsync(HttpMethod.Post, $"fiscal/documents/{id}/reconcile", new { })).GetProperty("status").GetString());
        // A reference that is not a valid number is refused even with "received".
        Assert.Equal("validation.failed", await RefusedAsync(HttpMethod.Post, $"fiscal/documents/{id}/resolve", new ResolveFiscalRequest("received", "no number!", null)));
        var resolved = await SendAsync(HttpMethod.Post, $"fiscal/documents/{id}/resolve", new ResolveFiscalRequest("received", "812345101226150405", "Seen on FBR's portal"));
        // Resolving as received with a valid reference marks the document accepted with that
        // reference.
        Assert.Equal(("accepted", "812345101226150405"), (resolved.GetProperty("status").GetString(), resolved.GetProperty("providerReference").GetString()));
    }

    [Fact]
    public async Task Labels_make_a_pdf_sheet_a_zpl_and_tspl_roll_job_and_a_preview()
    {
        var shop = await ShopAsync();
        // Two soap labels and one rice label.
        var items = new LabelItemInput[] { new(shop.Soap, null, 2), new(shop.Rice, null, 1) };
        // labels.pdf answers with the sheet as an application/pdf body.
        var pdf = await host.Api.PostAsJsonAsync("labels.pdf", new LabelRequest(items, "a4_3x8", true), ApiJson.Options);
        Assert.Equal("application/pdf", pdf.EnsureSuccessStatusCode().Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync(), 0, 4));

        // The same items on the roll_50x30 layout come back as a job that LabelCommands can
        // encode.
        var job = (await SendAsync(HttpMethod.Post, "labels", new LabelRequest(items, "roll_50x30", true))).Deserialize<LabelJobDto>(ApiJson.Options)!;
        // Each label keeps its requested copy count, in the order the items were given.
        Assert.Equal([2, 1], job.Labels.Select(l => l.Copies));
        // ZPL commands for the job, checked for the soap's title and a copy count of two closing
        // its label.
        var zpl = Encoding.UTF8.GetString(LabelCommands.Build(job, new LabelPrinterSetup("zpl")));
        Assert.Contains("Lux Soap", zpl);
        Assert.Contains("^PQ2\n^XZ", zpl);
        var tspl = Encoding.UTF8.GetString(LabelCommands.Build(job, new LabelPrinterSetup("tspl")));
        Assert.Contains("PRINT 1,1", tspl);

        // The second layout from the label settings is used to preview the rice label.
        var layout = (await SendAsync(HttpMethod.Get, "settings/labels")).GetProperty("layouts")[1].Deserialize<LabelLayoutDto>(ApiJson.Options)!;
        Assert.Single((await SendAsync(HttpMethod.Post, "labels/preview", new LabelPreviewRequest(shop.Rice, null, layout))).GetProperty("labels").EnumerateArray());
        // A price raised after its labels were printed: the labels are listed to reprint.
        ProductUpsertRequest Surf(Guid? unit, decimal price) => new(ProductKindDto.Goods, "Surf Excel", null, null, null, "Surf", null, "Grocery",
            null, false, null, "active", null, [new UnitInput(unit, "PC", "PC", 1, true, true, true, price, price - 10, [])]);
        // A product at 150 whose three labels are printed before its price changes.
        var surf = await host.PostAsync<ProductDetailDto>("products", Surf(null, 150));
        await SendAsync(HttpMethod.Post, "labels", new LabelRequest([new LabelItemInput(surf.Id, null, 3)], "roll_50x30", true));
        // The existing unit id and the current version are sent, so the same unit's price is
        // raised to 160.
        await host.PutAsync<ProductDetailDto>($"products/{surf.Id}", Surf(surf.Units[0].Id, 160) with { ExpectedVersion = surf.Version });
        var stale = (await SendAsync(HttpMethod.Get, "reports/label-refresh")).GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("productId").GetGuid() == surf.Id);
        // The label refresh report shows the price on the printed labels next to the current one.
        Assert.Equal(("150", "160"), (stale.GetProperty("printedPrice").ToString(), stale.GetProperty("currentPrice").ToString()));
        // A label with zero copies is refused with label.too_many.
        Assert.Equal("label.too_many", await RefusedAsync(HttpMethod.Post, "labels", new LabelRequest([new LabelItemInput(shop.Soap, null, 0)], "roll_50x30", true)));
        // An unknown layout code is refused with label.layout_unknown.
        Assert.Equal("label.layout_unknown", await RefusedAsync(HttpMethod.Post, "labels", new LabelRequest(items, "zebra", true)));
    }

    [Fact]
    public async Task Print_jobs_are_logged_and_take_one_final_status()
    {
        var shop = await ShopAsync();
        var job = await SendAsync(HttpMethod.Post, "print-jobs", new CreatePrintJobRequest("shift", shop.Shift, PrintFormatDto.Thermal80, "EPSON TM-T20", "PC1"));
        // A new print job starts as queued.
        Assert.Equal("queued", job.GetProperty("status").GetString());
        var id = job.GetProperty("id").GetGuid();
        // "printed" is not a status a job can be set to and is refused with print.bad_status.
        Assert.Equal("print.bad_status", await RefusedAsync(HttpMethod.Patch, $"print-jobs/{id}", new UpdatePrintJobRequest("printed")));
        Assert.Equal("sent", (await SendAsync(HttpMethod.Patch, $"print-jobs/{id}", new UpdatePrintJobRequest("sent"))).GetProperty("status").GetString());
        // Once sent, the job is final and cannot be marked failed.
        Assert.Equal("print.already_final", await RefusedAsync(HttpMethod.Patch, $"print-jobs/{id}", new UpdatePrintJobRequest("failed", "Out of paper")));
        // A "label" job naming a product id is refused with print.unknown_document.
        Assert.Equal("print.unknown_document", await RefusedAsync(HttpMethod.Post, "print-jobs", new CreatePrintJobRequest("label", shop.Soap, PrintFormatDto.Thermal80, "Zebra", "PC1")));
        // A shift report may be printed again by anyone: the next copy is numbered.
        Assert.Equal(1, (await SendAsync(HttpMethod.Post, "print-jobs", new CreatePrintJobRequest("shift", shop.Shift, PrintFormatDto.Thermal80, "EPSON TM-T20", "PC1"))).GetProperty("copyNumber").GetInt32());
    }

    [Fact]
    public async Task Billing_scale_on_the_simulator_takes_items_keys_and_clock_and_its_sale_meets_the_licence()
    {
        var shop = await ShopAsync();
        // The first scale model the host offers, used to build the save requests.
        var model = (await SendAsync(HttpMethod.Get, "billing-scales/models"))[0].Deserialize<BillingScaleModelDto>(ApiJson.Options)!;
        // A blank name is refused with exactly one detail, named "name".
        Assert.Equal("name", Assert.Single((await ErrorAsync(HttpMethod.Post, "billing-scales",
            SaveBillingScaleRequest.FromModel(model, " ", shop.Counter, "simulator"))).GetProperty("details").EnumerateObject()).Name);
        // A scale on the first counter using the simulator connection, added switched off.
        var added = (await SendAsync(HttpMethod.Post, "billing-scales", SaveBillingScaleRequest.FromModel(model, "Meat scale", shop.Counter, "simulator")))
            .Deserialize<BillingScaleDto>(ApiJson.Options)!;
        var id = added.Id;
        // Posts to billing-scales/{id}/{action} with an empty body and reads the action's result.
        async Task<BillingScaleActionDto> Act(string action) =>
            (await SendAsync(HttpMethod.Post, $"billing-scales/{id}/{action}", new { })).Deserialize<BillingScaleActionDto>(ApiJson.Options)!;
        // Added switched off: PriveLio clears nothing on a scale it is not in charge of.
        Assert.False((await Act("clear-items")).Ok);
        // The saved scale is sent back with Active set, and the answer shows it switched on.
        Assert.True((await SendAsync(HttpMethod.Put, $"billing-scales/{id}", SaveBillingScaleRequest.Of(added) with { Active = true })).GetProperty("active").GetBoolean());
        Assert.Contains((await SendAsync(HttpMethod.Get, "billing-scales")).EnumerateArray(), s => s.GetProperty("id").GetGuid() == id);

        Assert.True((await Act("test")).Ok);
        Assert.True((await Act("clear-items")).Ok);
        // One item is sent: rice, the only product given a scale PLU.
        Assert.StartsWith("1 item(s) sent", (await Act("send-items")).Message);
        Assert.Equal("sent", Assert.Single((await SendAsync(HttpMethod.Get, $"billing-scales/{id}/items?q=rice")).EnumerateArray()).GetProperty("status").GetString());
        var keys = await SendAsync(HttpMethod.Get, $"billing-scales/{id}/keys");
        // Fills the keys by "order", passing the version read just before.
        keys = await SendAsync(HttpMethod.Post, $"billing-scales/{id}/keys/fill", new FillBillingScaleKeysRequest("order", keys.GetProperty("version").GetInt32()));
        Assert.Equal(101, keys.GetProperty("keys")[0].GetProperty("plu").GetInt32());
        // The soap was made without a scale PLU, so putting it on key 2 is refused.
        Assert.Equal("validation.failed", await RefusedAsync(HttpMethod.Put, $"billing-scales/{id}/keys",
            new SaveBillingScaleKeysRequest([new BillingScaleKeyInput(2, shop.Soap)], keys.GetProperty("version").GetInt32())));
        // Each save passes the version from the last answer; key 5 is the fifth entry, keys[4],
        // which gets rice's PLU 101.
        keys = await SendAsync(HttpMethod.Put, $"billing-scales/{id}/keys", new SaveBillingScaleKeysRequest(
            [new BillingScaleKeyInput(5, shop.Rice)], keys.GetProperty("version").GetInt32()));
        Assert.Equal(101, keys.GetProperty("keys")[4].GetProperty("plu").GetInt32());
        Assert.True((await Act("send-keys")).Ok);
        Assert.True((await Act("set-clock")).Ok);

        // A simulated sale for PLU 999, which the scale does not hold, is refused.
        Assert.Equal("billing_scale.simulator_plu", await RefusedAsync(HttpMethod.Post, $"billing-scales/{id}/simulator/sale", new SimulatorSaleRequest(999, 1250)));
        Assert.True((await SendAsync(HttpMethod.Post, $"billing-scales/{id}/simulator/sale", new SimulatorSaleRequest(101, 1250))).GetProperty("ok").GetBoolean());
        Assert.True((await SendAsync(HttpMethod.Post, $"billing-scales/{id}/read-one", new { })).GetProperty("ok").GetBoolean());
        // The collected record is new but not posted to a sale.
        Assert.StartsWith("1 record(s) read, 1 new, 0 posted.", (await Act("collect")).Message);
        var records = await SendAsync(HttpMethod.Get, $"billing-scales/records?scaleId={id}&filter=&page=1&pageSize=50");
        var record = Assert.Single(records.GetProperty("items").EnumerateArray());
        // The record's problem states that new sales are stopped because the licence is not
        // activated.
        Assert.StartsWith("New sales are stopped: Not activated", record.GetProperty("problem").GetString());
        var rid = record.GetProperty("id").GetGuid();
        // Retrying leaves it pending while sales stay stopped.
        Assert.Equal("pending", (await SendAsync(HttpMethod.Post, $"billing-scales/records/{rid}/retry", new { })).GetProperty("status").GetString());
        // Mapping the record to rice answers with a list whose first entry names rice.
        Assert.Equal(shop.Rice, (await SendAsync(HttpMethod.Post, $"billing-scales/records/{rid}/map", new MapBillingScaleRecordRequest(shop.Rice)))[0].GetProperty("productId").GetGuid());
        // Dismissing needs a non-blank reason.
        Assert.Equal("validation.failed", await RefusedAsync(HttpMethod.Post, $"billing-scales/records/{rid}/dismiss", new DismissBillingScaleRecordRequest(" ")));
        Assert.Equal("dismissed", (await SendAsync(HttpMethod.Post, $"billing-scales/records/{rid}/dismiss", new DismissBillingScaleRecordRequest("Test sale on the simulator"))).GetProperty("status").GetString());
        // The only record is already dismissed, so dismissing all sets none aside.
        Assert.Equal(0, (await SendAsync(HttpMethod.Post, $"billing-scales/{id}/records/dismiss-all", new DismissBillingScaleRecordRequest("Test sales"))).GetProperty("setAside").GetInt32());

        // Searching the loopback address for scales answers with a non-empty message.
        Assert.NotEmpty((await SendAsync(HttpMethod.Get, "billing-scales/find?host=127.0.0.1")).GetProperty("message").GetString()!);
        // The com-ports answer has a ports property, whatever this PC's ports are.
        Assert.True((await SendAsync(HttpMethod.Get, "billing-scales/com-ports")).TryGetProperty("ports", out _));
    }

    async Task<(JsonElement Preview, JsonElement Done)> ImportAsync(ImportKindDto kind, string file, string csv)
    {
        // Inspecting the file gives the column mapping that the preview and the import reuse.
        var inspected = (await SendAsync(HttpMethod.Post, "imports/inspect", new InspectImportRequest(kind, file, csv))).Deserialize<InspectImportResponse>(ApiJson.Options)!;
        // The second option set to true lets a file with bad rows start; the products test shows
        // the refusal when it is false.
        var options = new ImportOptionsDto(null, true);
        var preview = await SendAsync(HttpMethod.Post, "imports/preview", new PreviewImportRequest(kind, file, csv, inspected.SuggestedMapping, options));
        // A new Guid for each start, so the request is not taken as a repeat of an earlier one.
        var batch = await SendAsync(HttpMethod.Post, "imports", new StartImportRequest(Guid.NewGuid(), kind, file, csv, inspected.SuggestedMapping, options));
        var id = batch.GetProperty("id").GetGuid();
        // Polls every 100 ms, at most 100 times, while the batch is queued or running; after that
        // the last answer is returned whatever its status.
        for (var i = 0; i < 100 && batch.GetProperty("status").GetString() is "queued" or "running"; i++)
        {
            await Task.Delay(100);
            batch = await SendAsync(HttpMethod.Get, $"imports/{id}");
        }
        return (preview, batch);
    }

    [Fact]
    public async Task Imports_take_a_csv_of_products_and_of_customers_in_the_background()
    {
        // Three product rows, the third with an empty name.
        const string items = "Name,Barcode,Sale price,Unit,Category\nSugar 1kg,8964000000038,150,PC,Grocery\nTea 200g,8964000000045,450,PC,Grocery\n,8964000000052,99,PC,Grocery\n";
        var inspected = (await SendAsync(HttpMethod.Post, "imports/inspect", new InspectImportRequest(ImportKindDto.Products, "items.csv", items)))
            .Deserialize<InspectImportResponse>(ApiJson.Options)!;
        // With the second option false, a file with an invalid row is refused with
        // import.has_errors.
        Assert.Equal("import.has_errors", await RefusedAsync(HttpMethod.Post, "imports", new StartImportRequest(Guid.NewGuid(),
            ImportKindDto.Products, "items.csv", items, inspected.SuggestedMapping, new ImportOptionsDto(null, false))));
        var (preview, products) = await ImportAsync(ImportKindDto.Products, "items.csv", items);
        // The preview counts three rows: two ready and one with errors.
        Assert.Equal((3, 2, 1), (preview.GetProperty("rows").GetInt32(), preview.GetProperty("ready").GetInt32(), preview.GetProperty("withErrors").GetInt32()));
        // The background import creates the two good rows and fails the nameless one.
        Assert.Equal(("completed", 2, 1), (products.GetProperty("status").GetString(), products.GetProperty("created").GetInt32(), products.GetProperty("failed").GetInt32()));
        Assert.Equal("The item name is empty.", Assert.Single(products.GetProperty("issues").EnumerateArray()).GetProperty("message").GetString());
        Assert.Equal(1, (await SendAsync(HttpMethod.Get, "products?q=Sugar")).GetProperty("total").GetInt32());

        var (_, customers) = await ImportAsync(ImportKindDto.Customers, "khata.csv", "Name,Phone,City\nAslam Butt,03001234567,Lahore\nNazia Bibi,03217654321,Karachi\n");
        Assert.Equal(("completed", 2), (customers.GetProperty("status").GetString(), customers.GetProperty("created").GetInt32()));
        // The thirty most recent batches include both imports just made.
        var list = (await SendAsync(HttpMethod.Get, "imports?take=30")).EnumerateArray().Select(b => b.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(products.GetProperty("id").GetGuid(), list);
        Assert.Contains(customers.GetProperty("id").GetGuid(), list);
    }

    [Fact]
    public async Task Payment_gateways_are_set_and_tested_intents_meet_the_licence_and_settlements_book_what_the_gateway_paid()
    {
        var shop = await ShopAsync();
        // The sandbox gateway's https API address, which the save below accepts.
        const string api = "https://sandbox.jazzcash.com.pk:47603/ApplicationAPI/API/2.0/Purchase/DoMWalletTransaction";
        var version = (await SendAsync(HttpMethod.Get, "settings/payment-gateways")).GetProperty("version").GetInt32();
        // Settings for the sandbox gateway with the given API address and the version read just
        // before.
        SavePaymentGatewaySettingsRequest JazzCash(string url) =>
            new("approve", 2, [new GatewayCredentialsInput("jazzcash_sandbox", "MC1", "SALT", Password: "pw", ApiUrl: url)], version);
        // The https-only check: a plain http address on this PC is refused.
        Assert.Equal("credentials.jazzcash_sandbox.apiUrl", Assert.Single((await ErrorAsync(HttpMethod.Put, "settings/payment-gateways",
            JazzCash("http://127.0.0.1:47603/ApplicationAPI/API/2.0/Purchase/DoMWalletTransaction"))).GetProperty("details").EnumerateObject()).Name);
        var saved = await SendAsync(HttpMethod.Put, "settings/payment-gateways", JazzCash(api));
        // The saved sandbox provider is reported ready with no real money.
        Assert.Equal("Ready: sandbox, no real money", saved.GetProperty("providers").EnumerateArray()
            .Single(p => p.GetProperty("code").GetString() == "jazzcash_sandbox").GetProperty("status").GetString());
        // Testing the sandbox gateway checks its API address and its secure hash.
        var test = await SendAsync(HttpMethod.Post, "settings/payment-gateways/test", new TestGatewayRequest("jazzcash_sandbox"));
        Assert.True(test.GetProperty("ok").GetBoolean());
        Assert.Contains("API address on sandbox.jazzcash.com.pk. The secure hash matches", test.GetProperty("message").GetString());
        Assert.True((await SendAsync(HttpMethod.Post, "settings/payment-gateways/test", new TestGatewayRequest("simulator"))).GetProperty("ok").GetBoolean());
        // easypaisa is refused with gateway.not_connected.
        Assert.Equal("gateway.not_connected", await RefusedAsync(HttpMethod.Post, "settings/payment-gateways/test", new TestGatewayRequest("easypaisa")));

        var payments = await SendAsync(HttpMethod.Get, "settings/payments");
        // Card tenders are routed to the simulator gateway and JazzCash tenders to the sandbox
        // gateway; the other tenders are left unchanged.
        var tenders = payments.GetProperty("tenders").Deserialize<List<TenderSettingDto>>(ApiJson.Options)!
            .Select(t => t.Tender == TenderDto.Card ? t with { Gateway = "simulator" } : t.Tender == TenderDto.JazzCash ? t with { Gateway = "jazzcash_sandbox" } : t).ToList();
        await SendAsync(HttpMethod.Put, "settings/payments", new SavePaymentSettingsRequest(tenders, payments.GetProperty("version").GetInt32()));
        // Payment intents for both routed tenders are refused by the licence, so none is created.
        Assert.Equal("licence.restricted", await RefusedAsync(HttpMethod.Post, "payment-intents",
            new CreatePaymentIntentRequest(Guid.NewGuid(), Guid.NewGuid(), shop.Counter, TenderDto.Card, 500)));
        Assert.Equal("licence.restricted", await RefusedAsync(HttpMethod.Post, "payment-intents",
            new CreatePaymentIntentRequest(Guid.NewGuid(), Guid.NewGuid(), shop.Counter, TenderDto.JazzCash, 500, CustomerPhone: "03001234567", CustomerCnic: "345678")));
        Assert.Equal(0, (await SendAsync(HttpMethod.Get, "payment-intents")).GetProperty("total").GetInt32());
        // "paid" is not an accepted notice kind, while "payment.paid" for an unknown intent is
        // not_found.
        Assert.Equal("validation.failed", await RefusedAsync(HttpMethod.Post, "settings/payment-gateways/notices", new SimulateGatewayNoticeRequest(Guid.NewGuid(), "paid")));
        Assert.Equal("not_found", await RefusedAsync(HttpMethod.Post, "settings/payment-gateways/notices", new SimulateGatewayNoticeRequest(Guid.NewGuid(), "payment.paid")));
        Assert.Empty((await SendAsync(HttpMethod.Get, "gateway-notices")).EnumerateArray());
        // With nothing paid, the gateway clearing balance is zero.
        Assert.Equal("0", (await SendAsync(HttpMethod.Get, "gateway-reconciliation")).GetProperty("clearingBalance").ToString());

        // A CSV holding only a header is refused with gateway_settlement.csv_invalid.
        Assert.Equal("gateway_settlement.csv_invalid", await RefusedAsync(HttpMethod.Post, "gateway-settlements/parse", new ParseGatewaySettlementCsvRequest("settlement_reference")));
        var parsed = await SendAsync(HttpMethod.Post, "gateway-settlements/parse", new ParseGatewaySettlementCsvRequest(
            "settlement_reference,settlement_date,provider,kind,transaction_reference,amount,fee\nSET-1,2026-12-10,simulator,payment,TX-1,500,10\nSET-1,2026-12-10,simulator,payment,TX-2,300,6\n", "sim.csv"));
        // Two lines of 500 and 300 with fees of 10 and 6: 800 − 16 = 784.
        Assert.Equal("784", parsed.GetProperty("net").ToString());
        var request = parsed.GetProperty("settlement").Deserialize<GatewaySettlementRequest>(ApiJson.Options)!;
        // No payment of the gateway's matches the lines: the difference needs a reason.
        Assert.True((await SendAsync(HttpMethod.Post, "gateway-settlements/preview", request)).GetProperty("needsReason").GetBoolean());
        // Posting without a difference reason is refused.
        Assert.Equal("gateway_settlement.reason_required", await RefusedAsync(HttpMethod.Post, "gateway-settlements", request));
        var posted = await SendAsync(HttpMethod.Post, "gateway-settlements", request with { DifferenceReason = "Payments the gateway counted twice" });
        var id = posted.GetProperty("id").GetGuid();
        // Neither line matched a payment, so both are unmatched.
        Assert.Equal(2, (await SendAsync(HttpMethod.Get, $"gateway-settlements/{id}")).GetProperty("unmatchedLines").GetInt32());
        // The simulator's fees are 10 + 6 = 16.
        Assert.Equal("16", (await SendAsync(HttpMethod.Get, "gateway-reconciliation")).GetProperty("providers").EnumerateArray()
            .Single(p => p.GetProperty("provider").GetString() == "simulator").GetProperty("fees").ToString());
        Assert.Contains((await SendAsync(HttpMethod.Get, "gateway-settlements")).GetProperty("items").EnumerateArray(), g => g.GetProperty("id").GetGuid() == id);
        Assert.Equal("reversed", (await SendAsync(HttpMethod.Post, $"gateway-settlements/{id}/reverse", new ReverseGatewaySettlementRequest(Guid.NewGuid(), "Booked twice"))).GetProperty("status").GetString());
        // A settlement already reversed cannot be reversed again.
        Assert.Equal("gateway_settlement.reversed", await RefusedAsync(HttpMethod.Post, $"gateway-settlements/{id}/reverse", new ReverseGatewaySettlementRequest(Guid.NewGuid(), "Again")));
        var report = await host.Api.GetAsync("gateway-settlements/simulator-report");
        // The simulator report has nothing to settle and is refused with 422.
        Assert.Equal((422, "gateway_settlement.nothing_to_settle"), await StoreHostFixture.RefusalAsync(report));
    }

    [Fact]
    public async Task An_accountant_lists_the_imports_of_customers_while_there_are_imports_of_products()
    {
        var (_, products) = await ImportAsync(ImportKindDto.Products, "more.csv", "Name,Barcode,Sale price,Unit,Category\nRusk 300g,8964000000069,180,PC,Bakery\n");
        var (_, customers) = await ImportAsync(ImportKindDto.Customers, "more-khata.csv", "Name,Phone,City\nFaisal Rana,03331234567,Multan\n");
        // Creates an accountant login with a known password.
        await SendAsync(HttpMethod.Post, "staff", new CreateStaffRequest("hina.acc", "Hina", "accountant", "Cash1234word", false));
        // A separate client on the same base address, so the host's own client keeps its
        // credentials.
        var accountant = host.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { BaseAddress = host.Api.BaseAddress });
        // The accountant's bearer token from signing in is sent with every request.
        accountant.DefaultRequestHeaders.Authorization = new("Bearer", (await host.SignInAsync("hina.acc", "Cash1234word")).Token);
        var r = await accountant.GetAsync("imports?take=30");
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        var ids = (await r.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray().Select(b => b.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(customers.GetProperty("id").GetGuid(), ids);
        // The accountant sees the customer import but not the product import.
        Assert.DoesNotContain(products.GetProperty("id").GetGuid(), ids);
    }

    [Fact]
    public async Task Fiscal_an_access_token_fbr_refuses_leaves_the_invoice_to_send_again()
    {
        // FBR refusing the access token (HTTP 401): the invoice itself was not taken.
        var builder = WebApplication.CreateBuilder(["--urls", "http://localhost:8524"]);
        var refusing = builder.Build();
        // A bare web app whose invoice endpoint always answers HTTP 401.
        refusing.MapPost("/api/IMSFiscal/GetInvoiceNumberByModel", () => Results.StatusCode(401));
        await refusing.StartAsync();
        await using var running = refusing;
        await FbrPosOnAsync();
        var id = await CreditNoteAsync();
        // The document is sent explicitly, whatever status it was made with.
        var doc = await SendAsync(HttpMethod.Post, $"fiscal/documents/{id}/send", new { });
        // A refused access token leaves the document pending so it can be sent again.
        Assert.Equal("pending", doc.GetProperty("status").GetString());
        Assert.Contains("access token", doc.GetProperty("lastMessage").GetString());
    }
}
