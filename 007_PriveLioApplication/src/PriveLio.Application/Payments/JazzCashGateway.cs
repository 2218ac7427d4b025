using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Payments;

/// <summary>
/// JazzCash's Mobile Account API (version 2.0): the customer approves a wallet payment on their phone.
///
///  - It works only with a merchant ID, password, integrity salt and API address set, and for real money only
///    after the owner switches it on (Settings › Payments).
///  - Each intent's request is sent at most once. JazzCash's answer is checked against its secure hash, the
///    reference and the amount, and kept with the payment; its codes are read through JazzCashCodes.
///  - No reply, or a reply that cannot be checked, means NOT known: Pending, "unknown", no retry.
/// </summary>
public abstract class JazzCashGateway : IPaymentGateway
{
    private const string Reply = "reply";
    private const string Refused = "refused";
    private const string NotSent = "not_sent";
    private const string Lost = "lost";

    private readonly string code;
    private readonly JazzCashTransport transport;
    private readonly JazzCashOptions options;
    private readonly ConcurrentDictionary<Guid, Task<Answer>> calls = new();

    public string Code => code;

    /// <summary>The sandbox's API host.</summary>
    public const string SandboxHost = "sandbox.jazzcash.com.pk";

    /// <summary>What the customer reads in their JazzCash wallet next to the amount.</summary>
    public const string Description = "PriveLio counter payment";

    public TimeSpan Lifetime => options.Lifetime;
    private bool Production => code == "jazzcash";
    private string System => Production ? "JazzCash" : "JazzCash sandbox";

    protected JazzCashGateway(string code, JazzCashTransport transport, JazzCashOptions options)
    {
        this.code = code;
        this.transport = transport;
        this.options = options;
    }

    public string? Problem(GatewaySetup setup)
    {
        if (Production && !setup.ProductionOn)
            return "JazzCash with real money is switched off. Only the owner can switch it on (Settings › Payments), after a sandbox run.";
        var missing = new List<string>();
        if (!setup.HasMerchantId) missing.Add("merchant ID");
        if (!setup.HasPassword) missing.Add("password");
        if (!setup.HasSecretKey) missing.Add("integrity salt");
        if (setup.ApiUrl is null) missing.Add("API address");
        if (missing.Count > 0)
            return $"Enter the {System} {(missing.Count == 1 ? missing[0] : string.Join(", ", missing.Take(missing.Count - 1)) + " and " + missing[^1])} (Settings › Payments).";
        return null;
    }

    /// <summary>
    /// Checks a JazzCash API address; null means fine. Only an https address without user info, query or fragment
    /// is taken: on the sandbox host for the sandbox, and on jazzcash.com.pk but not the sandbox for real money.
    /// </summary>
    public static string? ApiUrlProblem(string provider, string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return "Paste the https address of JazzCash's Mobile Account API (version 2.0) exactly as JazzCash gives it, without anything after a '?'.";
        var host = uri.Host.ToLowerInvariant();
        if (provider == "jazzcash_sandbox")
        {
            if (host != SandboxHost)
                return "The sandbox's address is on " + SandboxHost + ".";
        }
        else if (host == SandboxHost || !host.EndsWith(".jazzcash.com.pk", StringComparison.Ordinal))
            return "The address for real money is on jazzcash.com.pk, and is not the sandbox's.";
        return null;
    }

    /// <summary>
    /// JazzCash's transaction reference, derived from the intent so the same intent always gets the same reference
    /// and a question about the payment can find it again from the same record.
    /// </summary>
    public static string TxnRefNo(Guid intentId)
        => "MP" + Convert.ToHexString(SHA256.HashData(intentId.ToByteArray()))[..18];

    /// <summary>
    /// The amount in paisa, as plain digits without a decimal point: the signed string and the sent string must be
    /// the same, char for char.
    /// </summary>
    public static string Paisa(decimal amount)
        => ((long)(Money.Round(amount) * 100m)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Pakistan time for JazzCash's date fields (Pakistan has no daylight saving, so a fixed offset holds).
    /// </summary>
    public static readonly TimeSpan PakistanOffset = TimeSpan.FromHours(5);

    public static string PakistanTime(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).Add(PakistanOffset).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The 11-digit mobile number, 03 prefix - or null when it is not one.
    /// </summary>
    public static string? Mobile(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        if (phone.Contains('*')) return null; // the masked display form carries no usable number
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        if (digits.StartsWith("0092", StringComparison.Ordinal)) digits = digits[4..];
        else if (digits.StartsWith("92", StringComparison.Ordinal) && digits.Length == 12) digits = digits[2..];
        if (digits.Length == 10 && digits[0] == '3') digits = "0" + digits;
        return Regex.IsMatch(digits, @"^03\d{9}$") ? digits : null;
    }

    /// <summary>
    /// The last six digits of the customer's CNIC, or null. JazzCash needs them with every wallet request; they are
    /// not kept in the stored provider data.
    /// </summary>
    public static string? Cnic(string? digits)
    {
        var d = digits?.Trim();
        return d is { Length: 6 } && d.All(char.IsAsciiDigit) ? d : null;
    }

    /// <summary>
    /// The DoMWalletTransaction fields in the exact order the secure hash is joined over. The reference, amount and
    /// expiry are derived the same way on every call, which is what makes the answer findable afterwards.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> RequestFields(GatewayCall call, string mobile, string cnic)
    {
        var config = call.Config;
        var reference = TxnRefNo(call.IntentId);
        var fields = new List<KeyValuePair<string, string>>
        {
            new("pp_Language", "EN"),
            new("pp_MerchantID", config.MerchantId!),
            new("pp_Password", config.Password!),
            new("pp_TxnRefNo", reference),
            new("pp_MobileNumber", mobile),
            new("pp_CNIC", cnic),
            new("pp_Amount", Paisa(call.Amount)),
            new("pp_TxnCurrency", "PKR"),
            new("pp_TxnDateTime", PakistanTime(call.CreatedAtUtc)),
            new("pp_BillReference", reference),
            new("pp_Description", Description),
            new("pp_TxnExpiryDateTime", PakistanTime(call.ExpiresAtUtc)),
        };
        fields.Add(new("pp_SecureHash", JazzCashSecureHash.Compute(config.SecretKey ?? string.Empty, fields)));
        return fields;
    }

    public async Task<GatewayStarted> StartAsync(GatewayCall call, CancellationToken ct)
    {
        var data = Read(call.ProviderData) ?? new Data(TxnRefNo(call.IntentId));

        // Already sent (stored, or still waiting for the answer): never repeated.
        if (call.ProviderData is not null || calls.ContainsKey(call.IntentId))
            return Started(call, Settle(call.IntentId, data));

        // A retry whose first attempt may have reached JazzCash: the same request is never sent a second time for one
        // intent, and JazzCash has no status call for wallet payments, so the manager checks the merchant portal.
        if (call.Retry)
            throw new GatewayAnswerUnknownException($"This {System} request may have reached JazzCash before the store PC stopped or lost its answer. PriveLio " +
                "does not send it a second time and cannot ask JazzCash about it (its documentation has no status call for wallet payments): check the JazzCash " +
                "merchant portal before taking the money another way.");

        var problem = Problem(call.Config.Setup) ?? ApiUrlProblem(code, call.Config.ApiUrl);
        if (problem is not null) throw new GatewayUnreachableException(problem + " Nothing was sent to JazzCash.");
        var mobile = Mobile(call.CustomerPhone)
                     ?? throw new GatewayUnreachableException("JazzCash needs the customer's JazzCash mobile number (03XX-XXXXXXX). Nothing was sent to JazzCash.");
        var cnic = Cnic(call.CustomerCnic)
                   ?? throw new GatewayUnreachableException("JazzCash needs the last 6 digits of the customer's CNIC. Nothing was sent to JazzCash.");

        var fields = RequestFields(call, mobile, cnic);
        var json = JsonSerializer.Serialize(fields.ToDictionary(f => f.Key, f => f.Value ?? string.Empty));
        var url = new Uri(call.Config.ApiUrl!);
        var salt = call.Config.SecretKey!;
        var reference = data.TxnRefNo;
        var amount = Paisa(call.Amount);
        var task = calls.GetOrAdd(call.IntentId, _ => Task.Run(() => SendAsync(url, json, salt, reference, amount, mobile, cnic)));
        await Task.WhenAny(task, Task.Delay(options.FirstAnswerWait, ct));
        if (task.IsCompleted)
        {
            calls.TryRemove(call.IntentId, out _);
            var answer = await task;
            if (answer.Kind == NotSent) throw new GatewayUnreachableException($"JazzCash could not be reached from the store PC ({answer.Message}). Nothing was sent.");
            data = data with { Answer = answer };
        }
        return Started(call, data);
    }

    /// <summary>
    /// The wallet flow has no status enquiry, so the state of a wallet request is whatever was in the answer; a
    /// request without one stays unknown. Read only.
    /// </summary>
    public Task<GatewayState> StatusAsync(GatewayCall call, CancellationToken ct)
        => Task.FromResult(Now(call, cancel: false));

    /// <summary>
    /// JazzCash has no way to cancel a wallet request. A request whose answer never arrived stays Pending like any
    /// unknown, and still collects if the customer approves it.
    /// </summary>
    public Task<GatewayState> CancelAsync(GatewayCall call, CancellationToken ct)
        => Task.FromResult(Now(call, cancel: true));

    public Task<string> TestAsync(GatewayConfig config, CancellationToken ct)
    {
        var problem = Problem(config.Setup);
        if (problem is not null) throw new GatewayUnreachableException(problem);

        // Cross-check against JazzCash's documented example: its fields and integrity salt must give its documented
        // hash. This pins the code (field order plus the hash construction); nothing is sent.
        var worked = new List<KeyValuePair<string, string>>
        {
            new("pp_Amount", "2995"), new("pp_MerchantID", "MER123"), new("pp_OrderInfo", "A48cvE28"),
        };
        var expected = "c7689cda7474eb1adcd343fd0c0b676bad0ba66361cc46db589bdb0da4c1c867";
        if (JazzCashSecureHash.Compute("0F5DD14AE2", worked) != expected)
            throw new GatewayUnreachableException("The secure hash on this PC does not match JazzCash's documented example: do not take JazzCash payments.");

        var host = Uri.TryCreate(config.ApiUrl, UriKind.Absolute, out var uri) ? uri.Host : config.ApiUrl!;
        return Task.FromResult(
            $"{System}: merchant ID {SimulatorGateway.Mask(config.MerchantId)}, password and integrity salt saved, API address on {host}. The secure hash matches " +
            "JazzCash's documented example. Nothing was sent to JazzCash: its documentation has no harmless test call, so the first " +
            (Production ? "payment" : "sandbox payment") + " is the real test.");
    }

    public override string ToString() => "JazzCashGateway(" + code + ")";

    private GatewayStarted Started(GatewayCall call, Data data) => new(
        data.TxnRefNo,
        QrPayload: null!, // JazzCash's expiry is the request's own field (the pp_TxnExpiryDateTime above), not an answer's; there is no QR: the customer approves on their phone
        Deeplink: "Sent to " + SimulatorGateway.MaskPhone(call.CustomerPhone ?? string.Empty)
                     + ": the customer approves it in JazzCash on their phone" + (Production ? "." : " (JazzCash sandbox, no real money)."),
        ProviderData: Write(data),
        Answered: data.Answer is null ? null : State(data));

    private GatewayState Now(GatewayCall call, bool cancel)
    {
        var data = Settle(call.IntentId, Read(call.ProviderData) ?? new Data(TxnRefNo(call.IntentId)));
        if (data.Answer is { } answer) return State(data with { Answer = answer });
        var kept = Write(data);
        if (calls.ContainsKey(call.IntentId))
        {
            if (!cancel) return new GatewayState(GatewayOutcome.Pending, null, null, null, kept);
            return new GatewayState(GatewayOutcome.Pending, null, "cancel_refused",
                "JazzCash has no way to cancel a wallet request (none in its documentation): if the customer approves it on their " +
                "phone it is paid, and a manager sees it under Online payments.", kept);
        }
        var reason = call.ProviderData is null
            ? $"This {System} request may have reached JazzCash before the store PC stopped."
            : $"The store PC started again while waiting for {System}'s reply, so the reply is lost.";
        var extra = cancel ? " JazzCash has no way to cancel a wallet request (none in its documentation): if the customer " +
                             "approves it on their phone it is paid, and a manager sees it under Online payments." : string.Empty;
        return Unknown(reason + extra, kept);
    }

    private Data Settle(Guid intentId, Data data)
    {
        if (data.Answer is null && calls.TryGetValue(intentId, out var task) && task.IsCompleted)
        {
            calls.TryRemove(intentId, out _);
            data = data with { Answer = task.Result };
        }
        return data;
    }

    /// <summary>
    /// One POST, read fully. It never throws for what JazzCash answers - an error page or a non-JSON answer is
    /// "Lost" and decides nothing. A silence may mean the request arrived, so it is "Lost" too, never "NotSent".
    /// </summary>
    private async Task<Answer> SendAsync(Uri url, string json, string salt, string reference, string amount, string mobile, string cnic)
    {
        JazzCashReply reply;
        try { reply = await transport.PostAsync(url, json, options.CallTimeout, CancellationToken.None); }
        catch (HttpRequestException e) when (e.HttpRequestError is HttpRequestError.NameResolutionError
                                              or HttpRequestError.SecureConnectionError or HttpRequestError.ConnectionError)
        {
            var why = e.HttpRequestError switch {HttpRequestError.NameResolutionError => "the internet or JazzCash's address cannot be reached from this PC",
                                                 HttpRequestError.SecureConnectionError => "a secure connection to JazzCash could not be made",
                                                 _ => "the connection was refused or this PC is offline"};
            return new Answer(NotSent, Message: why);
        }
        catch (Exception e) when (e is OperationCanceledException or TimeoutException)
        {
            var waited = options.CallTimeout;
            var time = waited >= TimeSpan.FromMinutes(2)
                ? waited.TotalMinutes.ToString("0.#", CultureInfo.InvariantCulture) + " minutes"
                : $"{Math.Max(1, (int)Math.Round(waited.TotalSeconds))} seconds";
            return new Answer(Lost, Message: "no reply within " + time);
        }
        catch (Exception) { return new Answer(Lost, Message: "the connection to JazzCash broke before its reply arrived"); }
        return Parse(reply, salt, reference, amount, mobile, cnic);
    }

    // Internal and pure, so the reply-side checks are unit-tested without a gateway: none of this touches a socket.

    internal static Answer Parse(JazzCashReply reply, string salt, string reference, string amount, string mobile, string cnic)
    {
        if (reply.Status is >= 300 and < 500) return new Answer(Refused, reply.Status, Message: $"HTTP {reply.Status}");
        if (reply.Status is < 200 or >= 500) return new Answer(Lost, reply.Status, Message: $"JazzCash answered HTTP {reply.Status}");

        List<KeyValuePair<string, string?>> fields;
        string? code, hash, hashProblem = null;
        try
        {
            using var doc = JsonDocument.Parse(reply.Body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new Answer(Lost, reply.Status, Message: "its reply could not be read");
            fields = doc.RootElement.EnumerateObject().Select(p => new KeyValuePair<string, string?>(p.Name, p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.Null => null,
                _ => p.Value.GetRawText(), // JazzCash answers with strings; a number is taken as the text it would be in a form
            })).ToList();
        }
        catch (JsonException) { return new Answer(Lost, reply.Status, Message: "its reply could not be read"); }

        code = Field("pp_ResponseCode");
        hash = Field("pp_SecureHash");

        // JazzCash would normally sign its own answer; signed answers are checked, unsigned ones kept under their code
        // (and never taken as paid, see State).
        if (hash is not null && !JazzCashSecureHash.Verify(salt, fields, hash)) hashProblem = "JazzCash's reply does not match its secure hash, so PriveLio does not trust it";
        else if (Field("pp_TxnRefNo") is { } echoed && !string.Equals(echoed, reference, StringComparison.OrdinalIgnoreCase))
            hashProblem = "JazzCash's reply names another payment";
        else if (Field("pp_Amount") is { } returned && !SameAmount(returned, amount))
            hashProblem = "JazzCash's reply is for another amount";
        else if (code is null) hashProblem = "JazzCash's reply has no response code";

        return new Answer(Reply, reply.Status, code, Scrub(Field("pp_ResponseMessage"), mobile, cnic),
            Rrn: Clip(Field("pp_RetrievalReferenceNo") ?? Field("pp_RetreivalReferenceNo"), 40),
            AuthCode: Clip(Field("pp_AuthCode"), 40), Problem: hashProblem, HashChecked: hash is not null);

        string? Field(string name)
        {
            var value = fields.FirstOrDefault(f => string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            return value is null || value.Trim().Length == 0 ? null : value.Trim();
        }
    }

    private GatewayState State(Data data)
    {
        var answer = data.Answer!;
        var kept = Write(data);
        switch (answer.Kind)
        {
            case NotSent:
                return new GatewayState(GatewayOutcome.Failed, null, "gateway_unreachable",
                    $"{System} could not be reached from the store PC ({answer.Message}). Nothing was sent; no money moved.", kept);
            case Refused:
                return new GatewayState(GatewayOutcome.Failed, null, "gateway_refused",
                    $"{System} refused the request ({answer.Message}). No money moved. Check JazzCash's API address and credentials in Settings › Payments.", kept);
            case Lost:
                return Unknown($"{System}'s reply did not arrive or could not be read ({answer.Message}).", kept);
        }
        if (answer.Problem is not null) return Unknown(answer.Problem + ".", kept);

        var entry = JazzCashCodes.Find(answer.Code);
        var saying = $"{System}: {answer.Message ?? entry.Description} (code {entry.Code})";
        if (entry.Kind == JazzCashKind.Paid && !answer.HashChecked)
            return Unknown(saying + ", but JazzCash's reply carries no secure hash, so PriveLio cannot check it.", kept);
        return entry.Kind switch
        {
            JazzCashKind.Paid => new GatewayState(GatewayOutcome.Paid, data.TxnRefNo, null, "Paid. JazzCash reference " + (answer.Rrn ?? data.TxnRefNo) + ".", kept),
            JazzCashKind.Declined => new GatewayState(GatewayOutcome.Failed, null, "declined",
                saying + ". No money moved. Ask the customer to check their JazzCash account, or take the payment another way.", kept),
            JazzCashKind.CustomerCancelled => new GatewayState(GatewayOutcome.Cancelled, null, "customer_cancelled", saying + ". No money moved.", kept),
            JazzCashKind.TimedOut => new GatewayState(GatewayOutcome.Expired, null, "timeout",
                saying + ". The customer did not approve it in time; no money moved.", kept),
            JazzCashKind.MerchantSetup => new GatewayState(GatewayOutcome.Failed, null, "gateway_refused",
                saying + ". No money moved. JazzCash refused the shop's request: check the JazzCash settings (Settings › Payments) or ask JazzCash.", kept),
            JazzCashKind.NotProcessed => new GatewayState(GatewayOutcome.Failed, null, "not_processed",
                saying + ". JazzCash did not complete it; no money moved. Try again in a few minutes, or take the payment another way.", kept),
            JazzCashKind.Pending => Unknown(saying + ": JazzCash has not finished it, and PriveLio cannot ask JazzCash again (its documentation has no status call for wallet payments).", kept),
            _ => Unknown(saying + ".", kept),
        };
    }

    private static GatewayState Unknown(string why, string kept) => new(GatewayOutcome.Pending, null, "unknown",
        why + " PriveLio does not know whether the customer paid: check this payment in the JazzCash merchant portal before taking the money another way. A manager sees it under Online payments.", kept);

    /// <summary>
    /// JazzCash repeats the amount in paisa with the same digits; an amount in rupees with a decimal point that
    /// comes to the same paisa is accepted too, and any other amount is a reply that does not belong to this sale.
    /// </summary>
    private static bool SameAmount(string echoed, string paisa)
        => long.TryParse(echoed, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value.ToString(CultureInfo.InvariantCulture) == paisa
           || decimal.TryParse(echoed, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rupees) && echoed.Contains('.') && Paisa(rupees) == paisa;

    /// <summary>
    /// JazzCash's own wording can echo the customer's mobile number or CNIC; those are masked before the message is
    /// kept or shown.
    /// </summary>
    private static string? Scrub(string? message, string? mobile, string? cnic)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        foreach (var secret in new[] { mobile, mobile?.Length == 11 ? "92" + mobile[1..] : null, cnic }.Where(s => !string.IsNullOrEmpty(s)))
            message = message.Replace(secret!, "***", StringComparison.Ordinal);
        return Clip(Regex.Replace(message.Trim(), @"\s+", " "), 200);
    }

    private static string? Clip(string? text, int max) => text is not null && text.Length > max ? text[..max] : text;

    private static string Write(Data data) => JsonSerializer.Serialize(data, Contracts.ApiJson.Options);
    private static Data? Read(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<Data>(json, Contracts.ApiJson.Options); }
        catch (JsonException) { return null; }
    }

    internal sealed record Data(string TxnRefNo, Answer? Answer = null);

    /// <summary>
    /// What came back for one request: its kind (reply, refused, not sent, lost), JazzCash's own code and message,
    /// and, when a reply cannot be trusted, the problem with it.
    /// </summary>
    internal sealed record Answer(string Kind, int? Http = null, string? Code = null, string? Message = null,
        string? Rrn = null, string? AuthCode = null, string? Problem = null, bool HashChecked = false);
}
