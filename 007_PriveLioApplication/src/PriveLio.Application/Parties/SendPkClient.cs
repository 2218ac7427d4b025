namespace PriveLio.Application.Parties;

/// <summary>Where SendPK is reached (SendPk:BaseAddress).</summary>
public sealed class SendPkOptions
{
    public Uri BaseAddress { get; set; } = new("https://sendpk.com/");
}

/// <param name="Outcome">Sent; refused by SendPK (final); or no answer at all (tried again).</param>
/// <param name="ProviderId">SendPK's id of the message once sent.</param>
/// <param name="Reply">SendPK's answer as it came.</param>
/// <param name="Message">What the shop is told.</param>
public sealed record SmsSendResult(SmsOutcome Outcome, string? ProviderId, string? Reply, string Message);

/// <summary>The SendPK SMS gateway: the balance of an account, and one template message sent. SendPK answers in
/// plain text, "OK ID:&lt;id&gt;" for a message it took.</summary>
public sealed class SendPkClient
{
    private readonly HttpClient _http;
    private readonly SendPkOptions _options;

    public SendPkClient(HttpClient http, SendPkOptions options)
    {
        _http = http;
        _options = options;
    }

    public async Task<(bool Ok, string Message)> BalanceAsync(string apiKey, CancellationToken ct)
    {
        var (status, reply) = await GetAsync("api/balance.php", [new("api_key", apiKey)], ct);
        if (status is null) return (false, "SendPK could not be reached: " + reply);
        return status.Value && !reply.StartsWith("error", StringComparison.OrdinalIgnoreCase)
            ? (true, "SendPK balance: " + reply)
            : (false, "SendPK refused: " + reply);
    }

    public async Task<SmsSendResult> SendAsync(string apiKey, string senderId, string mobile, string templateId,
        IReadOnlyDictionary<string, string> values, CancellationToken ct)
    {
        var query = new List<KeyValuePair<string, string>>
        {
            new("api_key", apiKey), new("sender", senderId), new("mobile", mobile), new("template_id", templateId),
        };
        query.AddRange(values);
        var (status, reply) = await GetAsync("api/sms.php", query, ct);
        if (status is null) return new(SmsOutcome.Unreachable, null, null, "SendPK could not be reached: " + reply);
        if (status.Value && reply.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
        {
            var at = reply.IndexOf("ID:", StringComparison.OrdinalIgnoreCase);
            return new(SmsOutcome.Sent, at < 0 ? null : reply[(at + 3)..].Trim(), reply, "Sent.");
        }
        return new(SmsOutcome.Refused, null, reply, "Not sent: SendPK refused it (" + reply + ").");
    }

    /// <summary>The answer's status (null when none came) and its text, or why none came.</summary>
    private async Task<(bool? Ok, string Reply)> GetAsync(string path, IEnumerable<KeyValuePair<string, string>> query, CancellationToken ct)
    {
        var uri = new Uri(_options.BaseAddress, path + "?" + string.Join('&',
            query.Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value))));
        try
        {
            using var response = await _http.GetAsync(uri, ct);
            var text = (await response.Content.ReadAsStringAsync(ct)).Trim();
            return (response.IsSuccessStatusCode, text.Length > 200 ? text[..200] : text);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return (null, e.Message);
        }
    }
}
