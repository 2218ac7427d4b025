using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using Xunit;

namespace PriveLio.Tests;

/// <summary>Desktop jobs followed through the code to the server (the WPF till cannot run here).</summary>
public sealed class DesktopJobsTests(StoreHostFixture host) : IClassFixture<StoreHostFixture>
{
    private static string Repo([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>Every (method, path) the desktop's StoreApi sends: interpolation holes become "{}", the query is dropped.</summary>
    private static IEnumerable<(string Method, string Path)> StoreApiRoutes(string source)
    {
        foreach (Match m in Regex.Matches(source, "\\$?\"api/v1/"))
        {
            var path = new System.Text.StringBuilder();
            for (int i = m.Index + m.Length, depth = 0; i < source.Length; i++)
            {
                var c = source[i];
                if (depth > 0) { depth += c == '{' ? 1 : c == '}' ? -1 : 0; continue; }
                if (c == '"' && Regex.Match(source[(i + 1)..], @"^\s*\+[^;""]*?(\+\s*\$?""|(?=[,;]))") is { Success: true } more)
                {   // "…/" + x + "/…"
                    path.Append("{}");
                    if (more.Groups[1].Length == 0) break;
                    i += more.Length;
                    continue;
                }
                if (c is '"' or '?') break;
                if (c == '{' && m.Value[0] == '$') { depth = 1; path.Append("{}"); continue; }
                path.Append(c);
            }
            var before = source[..m.Index];
            before = before[Math.Max(before.LastIndexOf(';'), before.LastIndexOf("=>", StringComparison.Ordinal))..];
            var cue = Regex.Matches(before, @"HttpMethod\.(\w+)|\b(GetOptional|GetFromJson|Get|Bytes|PostForBytes|PostAsJson|Post|Delete|PutAsJson)Async\b").Last();
            var method = cue.Groups[1].Success ? cue.Groups[1].Value.ToUpperInvariant()
                : cue.Groups[2].Value switch { "Delete" => "DELETE", "PutAsJson" => "PUT", var p when p.StartsWith("Post") => "POST", _ => "GET" };
            yield return (method, path.ToString());
        }
    }

    [Fact]
    public void Every_route_the_desktop_calls_is_mapped_by_the_store_host()
    {
        var files = Directory.GetFiles(Path.Combine(Repo(), "006_PriveLioDesktop"), "*.cs", SearchOption.AllDirectories)
            .Where(f => File.ReadAllText(f).Contains("class StoreApi"));
        var calls = files.SelectMany(f => StoreApiRoutes(File.ReadAllText(f))).Distinct().ToList();
        var mapped = host.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<Microsoft.AspNetCore.Routing.HttpMethodMetadata>()?.HttpMethods ?? ["*"])
                .Select(verb => (verb, Segments: e.RoutePattern.PathSegments.Select(s => s.IsSimple && s.Parts[0].IsLiteral
                    ? ((Microsoft.AspNetCore.Routing.Patterns.RoutePatternLiteralPart)s.Parts[0]).Content : null).ToList(),
                    CatchAll: e.RoutePattern.Parameters.Any(p => p.IsCatchAll))))
            .ToList();

        bool Served((string Method, string Path) call)
        {
            var parts = ("api/v1/" + call.Path).Split('/');
            return mapped.Any(r => (r.verb == call.Method || r.verb == "*")
                && (r.Segments.Count == parts.Length || r.CatchAll && parts.Length >= r.Segments.Count)
                && r.Segments.Select((lit, i) => lit is null || i >= parts.Length || parts[i] == "{}"
                    || Regex.IsMatch(lit, "^" + Regex.Escape(parts[i]).Replace(@"\{}", ".*") + "$", RegexOptions.IgnoreCase)).All(ok => ok));
        }

        Assert.True(calls.Count > 350);
        Assert.Empty(calls.Where(c => !Served(c)).Select(c => $"{c.Method} {c.Path}"));
    }

    private Task<ProductDetailDto> ProductAsync(string title, decimal price, string barcode) =>
        host.PostAsync<ProductDetailDto>("products", new ProductUpsertRequest(ProductKindDto.Goods, title, null, null, null,
            null, null, "Grocery", null, false, null, "active", null, [new UnitInput(null, "PC", "Piece", 1, true, true, true, price, price - 5, [barcode])]));

    [Fact]
    public async Task Checkout_quotes_the_cart_and_posts_the_bill_as_the_payment_dialog_builds_it()
    {
        var tea = await ProductAsync("Tapal Tea 200g", 250m, "8961000100010");
        var sugar = await ProductAsync("Sugar 1kg", 160m, "8961000100027");
        var counter = (await host.GetAsync<List<CounterDetailDto>>("counters"))[0].Id;
        // CartLineViewModel.ToInput, as PosViewModel.QuoteAsync sends it
        List<SaleLineInput> lines = [new(tea.Id, tea.Units[0].Id, 3m), new(sugar.Id, sugar.Units[0].Id, 2m)];

        var quote = await host.PostAsync<QuoteResponse>("sales/quote", new QuoteRequest(null, null, lines, null, counter));
        var zero = await host.Api.PostAsJsonAsync("sales/quote", new QuoteRequest(null, null, [lines[0] with { Qty = 0m }], null, counter), ApiJson.Options);

        Assert.Equal([750m, 320m], quote.Lines.Select(l => l.Total));
        Assert.Equal(1070m, quote.Total);
        Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(zero));

        // PaymentDialogViewModel.Payments() for cash, then PosViewModel.PayAsync's PostSaleRequest
        var sale = new PostSaleRequest(Guid.NewGuid(), counter, null, null, lines,
            [new PaymentInput(TenderDto.Cash, quote.Total, null!, null, null)], 1100m, null, null, null, null, null);
        var posted = await host.Api.PostAsJsonAsync("sales", sale, ApiJson.Options);

        Assert.Equal((422, "licence.restricted"), await StoreHostFixture.RefusalAsync(posted));
    }
}
