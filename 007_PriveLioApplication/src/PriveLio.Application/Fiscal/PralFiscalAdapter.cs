using System.Text.Json;
using PriveLio.Application.Sync;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Fiscal;

/// <summary>
/// FBR's POS API, as an <see cref="IFiscalAdapter"/>. Deliberately thin:
/// the token and the endpoint are resolved from the submission's saved profile
/// and environment on every call.
///
/// HTTP 200 alone does NOT mean accepted: the body's code and invoice number
/// (USIN) decide.
/// </summary>
public sealed class PralFiscalAdapter : IFiscalAdapter
{
    private readonly IPralTransport _transport;
    private readonly ISecretProtector _secrets;

    public PralFiscalAdapter(IPralTransport transport, ISecretProtector secrets)
    {
        _transport = transport;
        _secrets = secrets;
    }

    public Domain.Fiscal.FiscalMode Mode => Domain.Fiscal.FiscalMode.Pral;

    public async Task<FiscalAnswer> SubmitAsync(FiscalSubmission submission, CancellationToken ct)
    {
        var environment = submission.Environment ?? "sandbox";

        // The fiscal-component channel sends no token at all; only the FBR POS
        // API channels require one.
        string? token = null;
        if (environment != "fiscal_component")
        {
            var protectedToken = submission.Profile.TokenProtected;
            if (string.IsNullOrEmpty(protectedToken))
                throw new FiscalNotSentException(
                    "No FBR access token is saved. Enter it under Settings → FBR POS.");

            try { token = _secrets.Unprotect(protectedToken); }
            catch (DomainException)
            {
                // The token cannot be unsealed here. Nothing has been sent, so
                // reporting "not sent" is exactly right.
                throw new FiscalNotSentException(
                    "The saved FBR access token cannot be read on this PC (a restored or moved database). Enter it again under Settings → FBR POS.");
            }
        }

        var result = await _transport.PostAsync(
            PralEndpoints.For(environment), token,
            submission.PayloadJson, submission.AtCounter, ct);

        if (result is null)
            throw new FiscalUnreachableException("FBR could not be reached and did not take the invoice.");

        return Interpret(result);
    }

    public Task<FiscalAnswer> StatusAsync(Guid documentId, CancellationToken ct)
        // No status query for FBR's POS API is used. "unknown" leaves the outbox
        // row where it is -- it never promotes and never demotes.
        => Task.FromResult(new FiscalAnswer("unknown", null,
            "FBR's POS API has no status query that PriveLio has verified. Check FBR's records for this invoice number (USIN), then record what you found."));

    /* ---- The result contract, stated in one place ----------------------------
     *
     *  accepted      Code 100 with an invoice number; the sale may finalise
     *  rejected      the invoice itself was refused; resending cannot succeed
     *  timeout       FBR may have recorded the invoice; check before retrying
     *  unreachable   FBR did not take the invoice; safe to resend
     */
    internal static FiscalAnswer Interpret(PralHttpResult result)
    {
        JsonElement? body = null;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(result.Body) ? "null" : result.Body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) body = doc.RootElement.Clone();
        }
        catch (JsonException) { /* a non-JSON reply is simply not one of those shapes */ }

        if (result.StatusCode is >= 200 and < 300)
        {
            // A 2xx without a readable body is NOT an acceptance.
            if (body is not { } ok)
                throw new FiscalTimeoutException($"FBR answered HTTP {result.StatusCode} without a readable result; it may have recorded the invoice.");

            var code = Text(ok, "Code");
            // InvoiceNumber first, falling back to FBRInvoiceNumber.
            var invoiceNumber = Text(ok, "InvoiceNumber") is { Length: > 0 } modern
                ? modern : Text(ok, "FBRInvoiceNumber");

            if (code == "100" && !string.IsNullOrWhiteSpace(invoiceNumber))
                return new FiscalAnswer("accepted", invoiceNumber.Trim(), Message(ok, result.StatusCode) is { } said ? "FBR: " + said : "Accepted by FBR.");

            if (code == "100")
                // Code 100 with no number to file: the outcome is unknown.
                throw new FiscalTimeoutException("FBR answered code 100 but sent no invoice number; it may have recorded the invoice.");

            // Any other code is a refusal.
            var refusal = Message(ok, result.StatusCode);
            return new FiscalAnswer("rejected", null, "FBR: " + (refusal ?? $"code {code ?? "none"}"));
        }

        // 429 Too Many Requests / 503 Service Unavailable: FBR explicitly could not
        // take the work and signalled retry -- nothing to find, nothing to check.
        if (result.StatusCode is 429 or 503)
            throw new FiscalUnreachableException($"FBR is busy or down (HTTP {result.StatusCode}) and did not take the invoice.");

        // Any other server error: the outcome is unknown.
        if (result.StatusCode >= 500)
            throw new FiscalTimeoutException($"FBR answered HTTP {result.StatusCode}; it may or may not have recorded the invoice.");

        // 401/403: the access token was refused, not the invoice; it was not taken.
        if (result.StatusCode is 401 or 403)
            throw new FiscalNotSentException($"FBR refused the access token (HTTP {result.StatusCode}) and did not take the invoice. Check the token under Settings → FBR POS.");

        var reason = (body is { } rejected ? Message(rejected, result.StatusCode) : null) ?? $"HTTP {result.StatusCode}";
        // An invoice-level refusal. Resending the same payload cannot succeed.
        return new FiscalAnswer("rejected", null, "FBR: " + reason);
    }

    private static string? Text(JsonElement body, string name) => body.TryGetProperty(name, out var v)
        ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null }
        : null;

    /// <summary>
    /// FBR's error text, whichever of the several shapes carried it: the gateway
    /// fault, the <c>Response</c> string, or the <c>Errors</c> list.
    /// </summary>
    private static string? Message(JsonElement body, int status)
    {
        string? said = null;
        if (body.TryGetProperty("fault", out var fault) && fault.ValueKind == JsonValueKind.Object
            && fault.TryGetProperty("message", out var m)) said = m.ToString();

        said ??= Text(body, "Response");

        if (said is null && body.TryGetProperty("Errors", out var errors))
            said = errors.ValueKind == JsonValueKind.Array
                ? string.Join("; ", errors.EnumerateArray().Select(e => e.ToString()))
                : errors.ToString();

        said = string.IsNullOrWhiteSpace(said) ? null : said.Trim();
        return said is { Length: > 240 } ? said[..240] : said ?? (status >= 300 ? $"HTTP {status}" : null);
    }
}
