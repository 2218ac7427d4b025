using System.Threading.Channels;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Payments;

public sealed record GatewaySetup(bool HasMerchantId, bool HasPassword, bool HasSecretKey, string? ApiUrl, bool ProductionOn);

/// <summary>
/// What the engine passes down so a gateway knows what to send where.
/// </summary>
public sealed class GatewayConfig
{
    public GatewayConfig(string provider, string behaviour, int delaySeconds,
        string? merchantId, string? secretKey, GatewayRelay? relay = null,
        string? password = null, string? apiUrl = null, bool productionOn = false)
    {
        Provider = provider;
        Behaviour = behaviour;
        DelaySeconds = delaySeconds;
        MerchantId = merchantId;
        SecretKey = secretKey;
        Relay = relay;
        Password = password;
        ApiUrl = apiUrl;
        ProductionOn = productionOn;
    }

    public string Provider { get; }
    public string Behaviour { get; }
    public int DelaySeconds { get; }
    public string? MerchantId { get; }
    public string? SecretKey { get; }
    public GatewayRelay? Relay { get; }
    public string? Password { get; }
    /// <summary>Where each call goes. Null when it has never been set.</summary>
    public string? ApiUrl { get; }
    public bool ProductionOn { get; }

    /// <summary>Which of the merchant's credentials are filled, where a call goes,
    /// and whether the deployment's switch is on.</summary>
    public GatewaySetup Setup => new(MerchantId != null, Password != null, SecretKey != null,
        ApiUrl, ProductionOn);

    /// <summary>Never includes the credentials.</summary>
    public override string ToString() => $"GatewayConfig({Provider}, credentials hidden)";
}

/// <summary>Everything a gateway needs to know about one intent.</summary>
public sealed record GatewayCall(
    Guid IntentId,
    TenderDto Tender,
    decimal Amount,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc,
    string? ProviderIntentId,
    string? ProviderData,
    string? CustomerPhone,
    GatewayConfig Config,
    DateTime NowUtc,
    string? CustomerCnic = null,
    bool Retry = false)
{
    /// <summary>Leaves out the customer's details.</summary>
    public override string ToString() => $"GatewayCall({IntentId}, {Tender}, {Amount})";
}

/// <summary>Everything the provider had to say about one intent, in one shape.</summary>
public sealed record GatewayState(
    GatewayOutcome Outcome,
    string? ProviderReference = null,
    string? Code = null,
    string? Message = null,
    string? ProviderData = null);

/// <summary>
/// What <see cref="IPaymentGateway.StartAsync"/> hands back once the provider has
/// taken the order.
///
/// - <see cref="QrPayload"/> - what a customer scans.
/// - <see cref="Deeplink"/> - a link that opens the payment directly, where there is one.
/// - <see cref="Answered"/> - the provider's answer when it said no while being asked.
/// </summary>
public sealed record GatewayStarted(string? ProviderIntentId, string QrPayload,
    string? Deeplink, string? ProviderData, GatewayState? Answered = null);

/// <summary>
/// The provider's answer to a request is not known.
/// </summary>
public sealed class GatewayAnswerUnknownException : Exception
{
    public GatewayAnswerUnknownException(string message) : base(message) { }
}

/// <summary>
/// Raised when the provider would not release the money.
/// </summary>
public sealed class GatewayUnavailableException : DomainException
{
    public GatewayUnavailableException(string message, Guid intentId, string? reason = null)
        : base("gateway.unreachable", message,
            new Dictionary<string, object?> { ["intentId"] = intentId, ["reason"] = reason })
    {
    }
}

/// <summary>
/// We could not reach the provider at all.
/// </summary>
public sealed class GatewayUnreachableException : Exception
{
    public GatewayUnreachableException(string message) : base(message) { }
}
