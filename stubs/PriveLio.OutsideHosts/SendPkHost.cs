// Stands in for the SendPK SMS gateway, as SendPkClient (Application/Parties/SendPkClient.cs) calls it: the balance of
// an account, and a template message sent, answered in plain text ("OK ID:<id>" for a message taken). Accounts and
// their SMS credits come from SendPk:Accounts:<api key>=<credits>, templates from SendPk:Templates:<id>=<text with
// {variable}s>; each message sent costs one credit and is kept in memory.
namespace PriveLio.OutsideHosts;

public static class SendPkHost
{
    public static void Map(WebApplication app)
    {
        var credits = app.Configuration.GetSection("SendPk:Accounts").GetChildren()
            .ToDictionary(c => c.Key, c => int.TryParse(c.Value, out var n) ? n : 0, StringComparer.Ordinal);
        var templates = app.Configuration.GetSection("SendPk:Templates").GetChildren().ToDictionary(c => c.Key, c => c.Value ?? string.Empty);
        var sent = new List<(int Id, string Sender, string Mobile, string Text)>();

        app.MapGet("/api/balance.php", (string? api_key) =>
        {
            lock (credits)
                return api_key is not null && credits.TryGetValue(api_key, out var left) ? Results.Text(left.ToString()) : Results.Text("Error: invalid api_key");
        });

        app.MapGet("/api/sms.php", (HttpContext http) =>
        {
            var q = http.Request.Query;
            string key = q["api_key"].ToString(), sender = q["sender"].ToString(), mobile = q["mobile"].ToString();
            lock (credits)
            {
                if (!credits.TryGetValue(key, out var left)) return Results.Text("Error: invalid api_key");
                if (sender.Trim().Length == 0) return Results.Text("Error: sender is missing");
                if (mobile.Length != 12 || !mobile.StartsWith("923", StringComparison.Ordinal) || !mobile.All(char.IsAsciiDigit))
                    return Results.Text("Error: invalid mobile number");
                if (!templates.TryGetValue(q["template_id"].ToString(), out var text)) return Results.Text("Error: invalid template_id");
                if (left < 1) return Results.Text("Error: insufficient balance");
                foreach (var (name, value) in q.Where(p => p.Key is not ("api_key" or "sender" or "mobile" or "template_id")))
                    text = text.Replace("{" + name + "}", value.ToString(), StringComparison.Ordinal);
                credits[key] = left - 1;
                sent.Add((sent.Count + 1, sender, mobile, text));
                return Results.Text($"OK ID:{sent.Count}");
            }
        });
    }
}
