/*
 * Follows desktop till jobs through the shared libraries to a running store host from
 * StoreHostFixture. One test reads the desktop project's C# sources, pulls every api/v1 route the
 * StoreApi class can request, and matches each against the host's endpoint table and its route
 * constraints. The other tests drive the server directly: they quote and post a sale, encode
 * ESC/POS receipts and send one over TCP to a local listener, turn a sheet label job into PDF
 * pages, and capture steady weights from a simulated scale and from a framed serial byte stream.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Scales;
using PriveLio.Hardware.Scales;
using PriveLio.Printing;
using Xunit;

namespace PriveLio.Tests;

/// <summary>Desktop jobs followed through the code to the server (the WPF till cannot run here).</summary>
public sealed class DesktopJobsTests(StoreHostFixture host) : IClassFixture<StoreHostFixture>
{
    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so two levels up from
    /// tests/PriveLio.Tests is the repository root; the result depends on the file staying at that
    /// depth.
    /// </summary>
    private static string Repo([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>Every (method, path) the desktop's StoreApi sends, the query dropped: a hole becomes each literal value it can
    /// take (its own string literals, or what its callers pass), else "{}".</summary>
    private static IEnumerable<(string Method, string Path)> StoreApiRoutes(string source, Dictionary<string, string[]> passed)
    {
        // Each match is the start of a path literal, with or without the $ of an interpolated
        // string; the scan below runs from just after "api/v1/".
        foreach (Match m in Regex.Matches(source, "\\$?\"api/v1/"))
        {
            // Every candidate path starts from one empty prefix; each hole multiplies the list by
            // its possible values.
            List<string> paths = [""];
            void Hole(string expr)
            {
                // Collects the string literals inside the hole, cut at any '?', so a query string
                // is dropped; string.Empty has no group 1 and so adds an empty value.
                var values = Regex.Matches(expr, "\\$?\"([^\"?]*)[^\"]*\"|string\\.Empty").Select(v => v.Groups[1].Value).Distinct().ToArray();
                // With no literal in the expression, the trimmed expression is looked up in
                // passed, falling back to "{}", which Fits treats as any value; for example a hole
                // "id" becomes "{}", while "action" becomes every action the callers pass.
                values = values.Length > 0 ? values : passed.GetValueOrDefault(expr.Trim(), ["{}"]);
                // Cross product: two candidate paths and three values give six paths, each value
                // appended to each path.
                paths = paths.SelectMany(p => values.Select(v => p + v)).ToList();
            }
            // depth counts braces while inside an interpolation hole, and start marks the hole's
            // first character.
            for (int i = m.Index + m.Length, depth = 0, start = 0; i < source.Length; i++)
            {
                var c = source[i];
                // Nested braces inside a hole are counted so only the brace that returns depth to
                // zero closes it; the text between the braces is the hole's expression.
                if (depth > 0) { depth += c == '{' ? 1 : c == '}' ? -1 : 0; if (depth == 0) Hole(source[start..i]); continue; }
                // A closing quote followed by "+ expr" is a concatenation; group 2 is either the
                // opening of another literal or empty when the expression runs to a ',' or ';'.
                if (c == '"' && Regex.Match(source[(i + 1)..], @"^\s*\+([^;""]*?)(\+\s*\$?""|(?=[,;]))") is { Success: true } more)
                {   // "…/" + x + "/…"
                    Hole(more.Groups[1].Value);
                    // An empty group 2 means the path ends with the concatenated expression, so
                    // nothing more is read.
                    if (more.Groups[2].Length == 0) break;
                    // Moves i onto the next literal's opening quote; the loop's i++ then resumes
                    // at its first character.
                    i += more.Length;
                    continue;
                }
                // Any other closing quote, or a '?' that starts a query string, ends the path.
                if (c is '"' or '?') break;
                // Only an interpolated literal treats '{' as a hole; in a plain literal it is
                // copied like any other character.
                if (c == '{' && m.Value[0] == '$') { depth = 1; start = i + 1; continue; }
                paths = paths.Select(p => p + c).ToList();
            }
            var before = source[..m.Index];
            // Cuts the preceding text back to the last ';' or '=>', so the verb is read from the
            // same statement or expression body as the literal.
            before = before[Math.Max(before.LastIndexOf(';'), before.LastIndexOf("=>", StringComparison.Ordinal))..];
            // The last cue before the literal decides the verb: an explicit HttpMethod member, or
            // the name of the helper being called.
            var cue = Regex.Matches(before, @"HttpMethod\.(\w+)|\b(GetOptional|GetFromJson|Get|Bytes|PostForBytes|PostAsJson|Post|Delete|PutAsJson)Async\b").Last();
            // An HttpMethod cue is upper-cased as is; otherwise Delete maps to DELETE, PutAsJson
            // to PUT, any name starting with Post (including PostForBytes) to POST, and the rest,
            // such as Bytes or GetOptional, to GET.
            var method = cue.Groups[1].Success ? cue.Groups[1].Value.ToUpperInvariant()
                : cue.Groups[2].Value switch { "Delete" => "DELETE", "PutAsJson" => "PUT", var p when p.StartsWith("Post") => "POST", _ => "GET" };
            // Every expanded path is yielded with the same verb; duplicates are removed by the
            // caller.
            foreach (var path in paths) yield return (method, path);
        }
    }

    [Fact]
    public void Every_route_the_desktop_calls_is_mapped_by_the_store_host()
    {
        // The desktop project folder under the repository root.
        var desktop = Path.Combine(Repo(), "006_PriveLioDesktop");
        // Files named by Compile Remove in the project file are not built, so their calls are left
        // out; each is resolved to a full path so it compares equal to the paths
        // Directory.GetFiles returns.
        var left = Regex.Matches(File.ReadAllText(Path.Combine(desktop, "PriveLio.Desktop.csproj")), "Compile Remove=\"([^\"]+)\"")
            .Select(m => Path.GetFullPath(Path.Combine(desktop, m.Groups[1].Value))).ToHashSet();
        var sources = Directory.GetFiles(desktop, "*.cs", SearchOption.AllDirectories).Where(f => !left.Contains(f)).Select(File.ReadAllText).ToList();
        // BillingScaleActionAsync's "{action}": what BillingScaleKeysViewModel and BillingScalesViewModel.ActAsync's callers pass
        var passed = new Dictionary<string, string[]> { ["action"] = sources.SelectMany(s => Regex.Matches(s,
            @"\b(?:BillingScaleAction|Act)Async\([^,()]+, ""([^""]+)""")).Select(a => a.Groups[1].Value).Distinct().ToArray() };
        // Only the source declaring class StoreApi is scanned for routes; Distinct drops repeats
        // of the same verb and path.
        var calls = sources.Where(s => s.Contains("class StoreApi")).SelectMany(s => StoreApiRoutes(s, passed)).Distinct().ToList();
        // Resolves constraint text such as "guid" into route constraints, so literal values can be
        // tested the way routing would test them.
        var constraints = host.Services.GetRequiredService<IInlineConstraintResolver>();
        // Every endpoint with a route pattern, one entry per verb; an endpoint without
        // HttpMethodMetadata gets "*", which Served accepts for any verb.
        var mapped = host.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? ["*"]).Select(verb => (verb, e.RoutePattern)))
            .ToList();

        // A literal matches only itself; a parameter matches a whole hole, or a literal that passes its constraints.
        bool Fits(RoutePatternPathSegment s, string part)
        {
            // The segment's parameters in order; their positions match the regex groups built
            // below.
            var ps = s.Parts.OfType<RoutePatternParameterPart>().ToList();
            // Turns the segment into an anchored, case-insensitive regex: each parameter becomes a
            // lazy group and literal and separator text is escaped.
            var m = Regex.Match(part, "^" + string.Concat(s.Parts.Select(p => p is RoutePatternParameterPart ? "(.+?)"
                : Regex.Escape(p is RoutePatternLiteralPart l ? l.Content : ((RoutePatternSeparatorPart)p).Content))) + "$", RegexOptions.IgnoreCase);
            // A "{}" value fits any parameter; any other value holding '{' fails; a literal must
            // pass every policy that resolves to a constraint, and a policy that does not resolve
            // is skipped, so "clear-items" fits {action} but fails a guid constraint.
            return m.Success && ps.Select((p, k) => (p, v: m.Groups[k + 1].Value)).All(x => x.v == "{}" || !x.v.Contains('{')
                && x.p.ParameterPolicies.All(c => constraints.ResolveConstraint(c.Content!) is not { } rc
                    || rc.Match(null, null, x.p.Name, new() { [x.p.Name] = x.v }, RouteDirection.IncomingRequest)));
        }
        bool Served((string Method, string Path) call)
        {
            // The prefix is put back and split, so "billing-scales/{}/keys" gives five parts: api,
            // v1, billing-scales, {} and keys.
            var parts = ("api/v1/" + call.Path).Split('/');
            // A route serves the call when the verb matches or is "*" and the segment counts are
            // equal, or the route has a catch-all and the call has at least as many parts; the
            // last segment is given all remaining parts joined by '/', which for equal counts is
            // just the last part.
            return mapped.Any(r => (r.verb == call.Method || r.verb == "*") && r.RoutePattern.PathSegments is var segs
                && (segs.Count == parts.Length || r.RoutePattern.Parameters.Any(p => p.IsCatchAll) && parts.Length >= segs.Count)
                && segs.Select((s, i) => Fits(s, i < segs.Count - 1 ? parts[i] : string.Join('/', parts[i..]))).All(ok => ok));
        }

        // Guards the scan itself: a regex that stops seeing StoreApi's calls would otherwise pass
        // the next assertion with an empty list.
        Assert.True(calls.Count > 350);
        // Listing the unserved calls as "VERB path" makes a failure name every route the host
        // lacks.
        Assert.Empty(calls.Where(c => !Served(c)).Select(c => $"{c.Method} {c.Path}"));
    }

    /// <summary>POST, failing with the server's answer when it refuses.</summary>
    private async Task<T> PostAsync<T>(string path, object body)
    {
        // ApiJson.Options is used both ways so enums and property names match what the server
        // reads and writes.
        var r = await host.Api.PostAsJsonAsync(path, body, ApiJson.Options);
        // The response body goes into the failure message so a refusal shows the server's reason.
        Assert.True(r.IsSuccessStatusCode, $"{path}: {await r.Content.ReadAsStringAsync()}");
        return (await r.Content.ReadFromJsonAsync<T>(ApiJson.Options))!;
    }

    /// <summary>
    /// Each product is Goods in the Grocery category with one active PC unit of factor 1, the given
    /// price, a second price five lower, and a single barcode.
    /// </summary>
    private Task<ProductDetailDto> ProductAsync(string title, decimal price, string barcode) =>
        PostAsync<ProductDetailDto>("products", new ProductUpsertRequest(ProductKindDto.Goods, title, null, null, null,
            null, null, "Grocery", null, false, null, "active", null, [new UnitInput(null, "PC", "Piece", 1, true, true, true, price, price - 5, [barcode])]));

    [Fact]
    public async Task Checkout_quotes_the_cart_and_posts_the_bill_as_the_payment_dialog_builds_it()
    {
        var tea = await ProductAsync("Tapal Tea 200g", 250m, "8961000100010");
        var sugar = await ProductAsync("Sugar 1kg", 160m, "8961000100027");
        // The first counter the host lists is used for every request in the test.
        var counter = (await host.GetAsync<List<CounterDetailDto>>("counters"))[0].Id;
        // CartLineViewModel.ToInput, as PosViewModel.QuoteAsync sends it
        List<SaleLineInput> lines = [new(tea.Id, tea.Units[0].Id, 3m), new(sugar.Id, sugar.Units[0].Id, 2m)];

        var quote = await PostAsync<QuoteResponse>("sales/quote", new QuoteRequest(null, null, lines, null, counter));
        // A copy of the first line with quantity zero, sent without PostAsync so its refusal can
        // be read.
        var zero = await host.Api.PostAsJsonAsync("sales/quote", new QuoteRequest(null, null, [lines[0] with { Qty = 0m }], null, counter), ApiJson.Options);

        // 3 × 250 = 750 for tea and 2 × 160 = 320 for sugar, and 750 + 320 = 1070.
        Assert.Equal([750m, 320m], quote.Lines.Select(l => l.Total));
        Assert.Equal(1070m, quote.Total);
        Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(zero));

        // PaymentDialogViewModel.Payments() for cash, then PosViewModel.PayAsync's PostSaleRequest
        var sale = new PostSaleRequest(Guid.NewGuid(), counter, null, null, lines,
            [new PaymentInput(TenderDto.Cash, quote.Total, null!, null, null)], 1100m, null, null, null, null, null);
        // Posted directly so the refusal status and code can be checked rather than failing the
        // test.
        var posted = await host.Api.PostAsJsonAsync("sales", sale, ApiJson.Options);

        // The sale is well formed enough to reach the licence check, which refuses it with 422
        // licence.restricted.
        Assert.Equal((422, "licence.restricted"), await StoreHostFixture.RefusalAsync(posted));
    }

    [Fact]
    public async Task Receipts_from_the_servers_return_and_shift_report_go_to_a_network_printer_as_esc_pos()
    {
        var rice = await ProductAsync("Basmati Rice 5kg", 1800m, "8961000100034");
        var counter = (await host.GetAsync<List<CounterDetailDto>>("counters"))[0].Id;
        // Opening stock of ten of the rice unit is posted before the return.
        await PostAsync<StockAdjustmentDto>("stock/adjustments", new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Opening,
            [new(rice.Id, rice.Units[0].Id, 10m, 1500m)], "opening stock"));
        var shift = await PostAsync<ShiftDto>("shifts", new OpenShiftRequest(counter, 5000m));
        var ret = await PostAsync<ReturnDto>("returns/without-bill", new PostReturnWithoutBillRequest(Guid.NewGuid(), counter, null,
            [new(rice.Id, rice.Units[0].Id, 2m, null, null, StockStateDto.Sellable)], TenderDto.Cash, "Wrong size"));
        await PostAsync<ShiftDto>($"shifts/{shift.Id}/close", new CloseShiftRequest(1400m, null, null));
        var report = await host.GetAsync<ShiftReportDto>($"shifts/{shift.Id}/report");
        var store = await host.GetAsync<StoreInfoDto>("store");
        // The job's CopyNumber is later passed to ReceiptBuilder.ForReturn so the slip carries it.
        var job = await PostAsync<PrintJobDto>("print-jobs", new CreatePrintJobRequest("sale_return", ret.Id, PrintFormatDto.Thermal80, "tcp://127.0.0.1", "tests"));

        // ReceiptPrinter: the document, EscPosEncoder for the shop's printer profile, NetworkPrinter to port 9100's stand-in
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, read back from LocalEndpoint for the target
        // address.
        printer.Start();
        var target = $"tcp://127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}";
        // The printer profile comes from the store's receipt settings together with the target
        // address.
        var profile = PrinterProfile.For(store.Receipt!, target);
        var slip = EscPosEncoder.EncodeCopies(ReceiptBuilder.ForReturn(ret, store, job.CopyNumber), profile).Bytes;
        // The shift report is encoded with copy number 0; it is checked only as bytes and never
        // sent.
        var z = EscPosEncoder.EncodeCopies(ReceiptBuilder.ForShiftReport(report, store, 0), profile).Bytes;
        var received = new MemoryStream();
        // Accepts one connection and copies until the sender closes it, so awaiting this task
        // waits for the whole slip to arrive.
        var reading = Task.Run(async () => { using var c = await printer.AcceptTcpClientAsync(); await c.GetStream().CopyToAsync(received); });
        await NetworkPrinter.SendAsync(target, slip, default);
        await reading;

        // The bytes that reached the listener equal the encoded slip exactly.
        Assert.Equal(slip, received.ToArray());
        Assert.Contains(ret.Number, Encoding.ASCII.GetString(slip));
        Assert.Contains("Basmati Rice", Encoding.ASCII.GetString(slip));
        Assert.Contains(shift.Number, Encoding.ASCII.GetString(z));
        Assert.Equal([0x1D, 0x56, 0x42, 0x00, 0x1B, 0x70, 0x00, 0x19, 0xFA], slip[^9..]);   // cut, then the drawer
        Assert.Equal([0x1D, 0x56, 0x42, 0x00], z[^4..]);                                    // a Z report opens no drawer
    }

    [Fact]
    public async Task An_a4_label_job_from_the_server_becomes_pdf_pages_and_is_refused_as_label_printer_commands()
    {
        var oil = await ProductAsync("Dalda Oil 1L", 560m, "8961000100041");
        var salt = await ProductAsync("National Salt 800g", 60m, "8961000100058");

        // Twenty copies of the oil and six of the salt label on the a4_3x8 layout.
        var job = await PostAsync<LabelJobDto>("labels", new LabelRequest([new(oil.Id, null, 20), new(salt.Id, null, 6)], "a4_3x8", true));

        Assert.True(job.Layout.IsSheet);
        Assert.Equal(["Dalda Oil 1L", "National Salt 800g"], job.Labels.Select(l => l.Title));
        // Latin-1 maps each byte to one character, so the PDF header can be read from the raw
        // bytes.
        Assert.StartsWith("%PDF-", Encoding.Latin1.GetString(Pdf.Labels(job)));
        var pages = Pdf.LabelPages(job);    // LabelDialogViewModel.PrintAsync through the printer's driver
        Assert.Equal(2, pages.Count);       // 26 labels, 24 a sheet
        Assert.Equal(3357, PriveLio.Contracts.Png.Decode(pages[0]).Width);    // 210 mm at 406 dpi
        // A job on a sheet layout cannot be built into ZPL label printer commands and throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => LabelCommands.Build(job, new LabelPrinterSetup("zpl")));
    }

    [Fact]
    public async Task The_till_scale_captures_a_steady_weight_once_from_the_simulator_and_from_a_framed_serial_line()
    {
        // CounterTareKg of 0.05 is subtracted from every captured weight below.
        var options = new ScaleGuardOptions(TimeSpan.FromSeconds(2), 30m, 0.005m, CounterTareKg: 0.05m);
        var capture = new ScaleCapture(0.005m);
        // TillScale: every reading is observed; F3 checks the newest one and captures it once
        ScaleCheck F3(IScaleAdapter scale) => capture.Capture(ScaleGuard.Check(scale.Latest, DateTimeOffset.UtcNow, options));
        await using var simulator = new SimulatedScaleAdapter();
        // Every reading the simulator raises passes through Observe, as the till does.
        simulator.ReadingReceived += capture.Observe;
        await simulator.StartAsync();

        // An unsteady reading is refused by F3 with scale.unstable.
        simulator.Set(1.25m, stable: false, overload: false);
        Assert.Equal("scale.unstable", F3(simulator).Code);
        simulator.Set(1.253m, true, false);
        Assert.Equal(1.2m, F3(simulator).NetKg);        // 1.253 less the 0.05 tare, down to the 5 g division
        // The same steady reading pressed again is refused with scale.rearm, so one weighing is
        // captured once.
        Assert.Equal("scale.rearm", F3(simulator).Code);
        // The scale returns to zero before the next weight; 31 kg with the overload flag is
        // refused with scale.overload.
        simulator.Set(0m, true, false);
        simulator.Set(31m, true, true);
        Assert.Equal("scale.overload", F3(simulator).Code);

        // An in-memory pipe plays the serial line: bytes written to its writer are read by the
        // adapter through PipeSource.
        var line = new System.IO.Pipelines.Pipe();
        // Completed by the first steady reading; TrySetResult ignores any later ones.
        var weighed = new TaskCompletionSource<ScaleReading>();
        // The serial adapter splits frames with the stx-etx framing and reads each with the
        // simulator's parser.
        await using var serial = new SerialScaleAdapter("COM3", new PipeSource(line.Reader.AsStream()), ScaleFraming.Named("stx-etx"), simulator.Parser);
        serial.ReadingReceived += r => { capture.Observe(r); if (r.Stable == true) weighed.TrySetResult(r); };
        await serial.StartAsync();
        // Two frames, an unsteady 2.100 kg followed by a steady 2.480 kg, each between the STX and
        // ETX control characters.
        await line.Writer.WriteAsync(Encoding.ASCII.GetBytes("\x02US,GS,+002.100kg\x03\x02ST,GS,+002.480kg\x03"));
        // Fails the test after five seconds if no steady frame is parsed.
        await weighed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // RecentFrames keeps each frame's text without the framing bytes, in arrival order.
        Assert.Equal(["US,GS,+002.100kg", "ST,GS,+002.480kg"], serial.RecentFrames);
        // 2.480 less the 0.05 tare is 2.43, already a multiple of the 5 g division, so it is
        // captured unchanged.
        Assert.Equal(2.43m, F3(serial).NetKg);
    }

    /// <summary>
    /// Adapts a Stream to IScaleByteSource: Open and Close do nothing and every read goes to the
    /// stream.
    /// </summary>
    private sealed class PipeSource(Stream bytes) : IScaleByteSource
    {
        public void Open() { }
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) => bytes.ReadAsync(buffer, ct);
        public void Close() { }
    }
}
