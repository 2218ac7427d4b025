// Stands in for FBR's POS invoice posting (PRAL), as PralFiscalAdapter / PralHttpTransport post to it: served at the
// fiscal component's path (PralEndpoints.FiscalComponent, http://localhost:8524). Each invoice gets an FBR invoice
// number made from its POSID, its date and time and a running count; the same USIN posted again gets the same number.
// A credit note is numbered like any other invoice: the store sends one without RefUSIN for a return without the bill.
using System.Globalization;
using System.Text.Json.Nodes;

namespace PriveLio.OutsideHosts;

public static class FbrHost
{
    public static void Map(WebApplication app)
    {
        var numbers = new Dictionary<(long PosId, string Usin), string>();
        var counts = new Dictionary<long, int>();
        app.MapPost("/api/IMSFiscal/GetInvoiceNumberByModel", async (HttpContext http) =>
        {
            JsonObject? invoice;
            try { invoice = await JsonNode.ParseAsync(http.Request.Body) as JsonObject; }
            catch (System.Text.Json.JsonException) { invoice = null; }
            if (invoice is null) return Refused("The invoice is not JSON.");

            var errors = new List<string>();
            var posId = invoice["POSID"] is JsonValue p && p.TryGetValue<long>(out var id) && id > 0 ? id : 0;
            if (posId == 0) errors.Add("POSID is missing or not a number.");
            var usin = (invoice["USIN"] as JsonValue)?.ToString().Trim() ?? string.Empty;
            if (usin.Length == 0) errors.Add("USIN is missing.");
            if (!DateTime.TryParseExact((invoice["DateTime"] as JsonValue)?.ToString(), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) errors.Add("DateTime is not yyyy-MM-dd HH:mm:ss.");
            if (invoice["Items"] is not JsonArray { Count: > 0 }) errors.Add("The invoice has no items.");
            var type = invoice["InvoiceType"] is JsonValue t && t.TryGetValue<int>(out var ty) ? ty : 0;
            if (type is not (1 or 3 or 11 or 12)) errors.Add("InvoiceType is not 1, 3, 11 or 12.");
            if (errors.Count > 0) return Refused(string.Join(" ", errors), errors);

            string number;
            lock (numbers)
            {
                if (!numbers.TryGetValue((posId, usin), out number!))
                {
                    counts[posId] = counts.GetValueOrDefault(posId) + 1;
                    number = numbers[(posId, usin)] = $"{posId}{at:ddMMyyHHmmss}{counts[posId]:D4}";
                }
            }
            return Results.Json(new Dictionary<string, object?>
            {
                ["InvoiceNumber"] = number, ["Code"] = "100", ["Response"] = "Fiscal Invoice Number generated successfully.", ["Errors"] = null,
            });
        });
    }

    static IResult Refused(string response, List<string>? errors = null) => Results.Json(new Dictionary<string, object?>
    {
        ["InvoiceNumber"] = null, ["Code"] = "401", ["Response"] = response, ["Errors"] = errors ?? [response],
    });
}
