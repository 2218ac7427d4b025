using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Payments;

/// <summary>
/// The gateway the store can try without moving any money: every answer it gives is scripted
/// from Settings (<see cref="SimulatorBehaviours"/>).
/// </summary>
/// <remarks>
/// Every code it shows says in words that it is a test.
/// </remarks>
public sealed class SimulatorGateway : IPaymentGateway
{
    public const string QrMarker = "TEST — no real money";

    private const string NotFound =
        "The test gateway has no such payment: it was never started there. No money moved.";

    public string Code => "simulator";

    /// <summary>The simulated request waits this long for the customer to answer.</summary>
    public TimeSpan Lifetime { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>How long after the request expires a slow approval is decided.</summary>
    public static readonly TimeSpan SlowAfterLifetime = TimeSpan.FromSeconds(15);

    public Task<GatewayStarted> StartAsync(GatewayCall call, CancellationToken ct)
    {
        Reachable(call.Config);

        var id = ProviderId(call.IntentId);

        // A request that already carries a script keeps it, so starting it again shows the
        // same code and the same behaviour.
        var script = Read(call.ProviderData);
        script ??= new Script(
            call.Config.Behaviour,
            (call.Config.Behaviour == "slow_approval"
                ? call.ExpiresAtUtc + SlowAfterLifetime
                : call.CreatedAtUtc.AddSeconds(Math.Clamp(call.Config.DelaySeconds, 1, 60))),
            Relay: call.Config.Relay is not null);

        var qr = call.CustomerPhone is null
            ? $"PRIVELIO TEST GATEWAY | {QrMarker} | {id} | PKR {Money.Format(call.Amount)}"
            : null;
        var sent = call.CustomerPhone is null
            ? null
            : "Sent to " + MaskPhone(call.CustomerPhone) + " (test gateway, no real money)";

        return Task.FromResult(new GatewayStarted(id, qr, sent, Write(script)));
    }

    public Task<GatewayState> StatusAsync(GatewayCall call, CancellationToken ct) =>
        Read(call.ProviderData) is not { } script
            ? Task.FromResult(new GatewayState(
                GatewayOutcome.Cancelled,
                Code: "not_found",
                Message: NotFound))
            : Task.FromResult(StateAt(call, script));

    /// <summary>One delivery of one business notice through the relay.</summary>
    public static Task<GatewayNoticeDelivery> SendNoticeAsync(
        GatewayRelay relay,
        Guid intentId,
        string type,
        decimal? amount,
        string transactionReference,
        int sequence,
        DateTime nowUtc,
        CancellationToken ct)
    {
        // A refund carries a reference the sandbox issues itself (see RefundReference).
        var refundReference = type == "payment.refunded" ? RefundReference(intentId, sequence) : null;

        var body = SimulatorNotice.Body(
            SimulatorNotice.EventId(intentId, type, sequence.ToString(CultureInfo.InvariantCulture)),
            type,
            nowUtc,
            intentId,
            ProviderId(intentId),
            transactionReference,
            amount,
            refundReference,
            failureCode: type == "payment.failed" ? "declined" : null);

        return relay.SendAsync(body, nowUtc, ct);
    }

    /// <summary>The gateway's own id for an intent, derived from it so a reply can be matched without a round trip.</summary>
    public static string ProviderId(Guid intentId) =>
        "SIM-" + intentId.ToString("N")[^12..].ToUpperInvariant();

    /// <summary>
    /// A refund's identifier in the sandbox's own format.
    /// </summary>
    /// <remarks>
    /// The sequence is part of the input so two refunds of one intent get different numbers. It is
    /// derived rather than counted, so computing it again always gives the same number.
    /// </remarks>
    public static string RefundReference(Guid intentId, int sequence)
    {
        var input = new byte[17];
        intentId.ToByteArray().CopyTo(input, 0);
        input[16] = (byte)sequence;

        var number = BitConverter.ToUInt64(SHA256.HashData(input), 0) % 10_000_000_000UL;
        return $"SIMRF-{number:D10}";
    }

    public Task<GatewayState> CancelAsync(GatewayCall call, CancellationToken ct)
    {
        Reachable(call.Config);

        if (Read(call.ProviderData) is not { } script)
        {
            return Task.FromResult(new GatewayState(GatewayOutcome.Cancelled, Code: "not_found", Message: NotFound));
        }

        var current = StateAt(call, script);
        if (current.Outcome is not GatewayOutcome.Pending)
        {
            return Task.FromResult(current);
        }

        // "slow_approval" is the one behaviour that refuses to be cancelled: its whole point is
        // that the gateway keeps processing after the cashier has walked away, so the till keeps
        // the sale Pending and the late answer arrives through the status poll instead.
        if (script.Behaviour == "slow_approval")
        {
            return Task.FromResult(new GatewayState(
                GatewayOutcome.Pending,
                Code: "cancel_refused",
                Message: "The test gateway is still processing the customer's payment and did not cancel it (simulated).",
                ProviderData: Write(script)));
        }

        return Task.FromResult(new GatewayState(
            GatewayOutcome.Cancelled,
            Code: "cashier_cancelled",
            Message: "Cancelled at the till.",
            ProviderData: Write(script with { Cancelled = true })));
    }

    /// <returns>One human-readable line for the Settings > Payments "Test the account" button.</returns>
    public Task<string> TestAsync(GatewayConfig config, CancellationToken ct)
    {
        Reachable(config);

        var merchant = config.MerchantId is null
            ? "no test merchant ID saved"
            : "test merchant ID " + Mask(config.MerchantId) + " accepted";
        var key = config.SecretKey is null ? "no test key saved" : "test key accepted";

        return Task.FromResult<string>(
            $"The test gateway answered (simulated on the store PC, no real money): {merchant}, " +
            $"{key}. It will {SimulatorBehaviours.Label(config.Behaviour).ToLowerInvariant()}.");
    }

    /// <summary>
    /// Where a request stands now, scripted. "Now" comes in as a parameter rather than being read
    /// from a clock so that reading the same saved script twice gives the same answer.
    /// </summary>
    private GatewayState StateAt(GatewayCall call, Script script)
    {
        if (script.Cancelled)
        {
            return new GatewayState(GatewayOutcome.Cancelled, Code: "cashier_cancelled", Message: "Cancelled at the till.", ProviderData: Write(script));
        }

        var data = Write(script);
        var decided = call.NowUtc >= script.DecideAtUtc;

        switch (script.Behaviour)
        {
            case "approve" when decided:
            case "slow_approval" when decided:
                return new GatewayState(GatewayOutcome.Paid, Reference(call.IntentId), ProviderData: data);

            case "slow_approval":
                return new GatewayState(GatewayOutcome.Pending, ProviderData: data);

            case "decline" when decided:
                return new GatewayState(GatewayOutcome.Failed, Code: "declined", Message: "Declined by the customer's bank (simulated).", ProviderData: data);

            case "customer_cancels" when decided:
                return new GatewayState(GatewayOutcome.Cancelled, Code: "customer_cancelled", Message: "The customer cancelled on their phone (simulated).", ProviderData: data);

            case var _ when call.NowUtc < call.ExpiresAtUtc:
                return new GatewayState(GatewayOutcome.Pending, ProviderData: data);

            default:
                return new GatewayState(GatewayOutcome.Expired, Code: "timeout", Message: "Nobody paid before the request expired (simulated).", ProviderData: data);
        }
    }

    /// <summary>The receipt number an approved card payment would carry, shaped like one; deterministic per intent.</summary>
    public static string Reference(Guid intentId)
    {
        var number = BitConverter.ToUInt64(SHA256.HashData(intentId.ToByteArray()), 0) % 10_000_000_000UL;
        return $"SIMTEST-{number:D10}";
    }

    private static void Reachable(GatewayConfig config)
    {
        if (config.Behaviour == "unreachable")
        {
            throw new GatewayUnreachableException(
                "The test gateway is set to be unreachable (Settings › Payments), as when the " +
                "store PC has no internet.");
        }
    }

    /// <remarks>Written with the API's JSON options.</remarks>
    private static string Write(Script script) => JsonSerializer.Serialize(script, ApiJson.Options);

    private static Script? Read(string data)
    {
        try
        {
            return string.IsNullOrWhiteSpace(data) ? null : JsonSerializer.Deserialize<Script>(data, ApiJson.Options);
        }
        catch (JsonException)
        {
            // Data that cannot be read counts as no script.
            return null;
        }
    }

    /// <summary>A key typed to be tested is shown back as its last four characters only.</summary>
    internal static string Mask(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length <= 4 ? "****" : "****" + trimmed[^4..];
    }

    internal static string MaskPhone(string phone)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        return digits.Length < 7 ? "***" : digits[..4] + " ***" + digits[^4..];
    }

    /// <summary>
    /// What the simulated request was set up to do, kept with the request so the same answer can
    /// be read again later.
    /// </summary>
    /// <param name="Relay">Whether a relay was configured when the request was started.</param>
    private sealed record Script(
        string Behaviour,
        DateTime DecideAtUtc,
        bool Cancelled = false,
        bool Relay = false,
        string? Notified = null);
}
