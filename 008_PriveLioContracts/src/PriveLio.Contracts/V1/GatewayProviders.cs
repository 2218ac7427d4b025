/*
 * Gives the payment gateways and the simulator's behaviours fixed string codes, and turns those
 * codes into display names and yes-or-no checks on what each gateway needs. The switch expressions
 * and pattern checks compare the codes case-sensitively, so any other spelling is treated as an
 * unknown code. The two records carry one gateway's wiring and the whole gateway settings, and the
 * settings record's Empty instance holds its starting defaults.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// The gateways the shop can take money through.
/// Always use these strings, never a typed literal.
/// </summary>
public static class GatewayProviders
{
    /// <summary>
    /// Only this code and JazzCashSandbox make IsTest return true, so every other code, including
    /// an unknown one, counts as moving real money.
    /// </summary>
    public const string Simulator = "simulator";

    public const string JazzCashSandbox = "jazzcash_sandbox";

    public const string JazzCash = "jazzcash";

    public const string EasyPaisa = "easypaisa";

    public const string RaastQr = "raast_qr";

    public const string CardGateway = "card_gateway";

    /// <summary>
    /// A message text, not a gateway code: no switch or list below uses it.
    /// </summary>
    public const string NotConnected = "Not connected: needs a merchant account and sandbox credentials";

    public const string ProductionConfirmation = "TAKE REAL PAYMENTS";

    /// <summary>JazzCash wants the last six digits of the buyer's CNIC.</summary>
    public const int CnicDigits = 6;

    /// <summary>
    /// An unknown code comes back unchanged, so Name("abc") returns "abc", and null returns an
    /// empty string rather than null.
    /// </summary>
    public static string Name(string code) => code switch
    {
        Simulator => "Test gateway (simulated, no real money)",
        JazzCashSandbox => "JazzCash sandbox (test, no real money)",
        JazzCash => "JazzCash online payments",
        EasyPaisa => "EasyPaisa online payments",
        RaastQr => "Raast QR (through the shop's bank)",
        CardGateway => "Card payment gateway",
        null => string.Empty,
        _ => code
    };

    /// <summary>
    /// Matches codes the same way as Name and handles null and unknown codes the same way, but
    /// returns shorter texts.
    /// </summary>
    public static string ShortName(string code) => code switch
    {
        Simulator => "Test gateway",
        JazzCashSandbox => "JazzCash sandbox",
        JazzCash => "JazzCash online",
        EasyPaisa => "EasyPaisa online",
        RaastQr => "Raast QR",
        CardGateway => "Card gateway",
        null => string.Empty,
        _ => code
    };

    /// <summary>Whether the gateway moves no real money.</summary>
    public static bool IsTest(string code) => code is Simulator or JazzCashSandbox;

    /// <summary>the wallets that need the buyer's number</summary>
    public static bool AsksForPhone(string code) => code is JazzCashSandbox or JazzCash;

    /// <summary>the gateways that need the last six digits of the buyer's CNIC</summary>
    public static bool AsksForCnic(string code) => code is JazzCashSandbox or JazzCash;

    /// <summary>JazzCash's sandbox and its production gateway.</summary>
    public static bool IsJazzCash(string code) => code is JazzCashSandbox or JazzCash;

    /// <summary>
    /// Holds the six gateway codes in a fixed order; NotConnected and ProductionConfirmation are
    /// not codes and are left out.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Simulator, JazzCashSandbox, JazzCash, EasyPaisa, RaastQr, CardGateway];
}

/// <summary>Names of the simulator's behaviours. Use these, never a typed string.</summary>
public static class SimulatorBehaviours
{
    public const string Approve = "approve";
    public const string Decline = "decline";
    public const string CustomerCancels = "customer_cancels";
    public const string Expire = "expire";
    public const string Unreachable = "unreachable";
    public const string SlowApproval = "slow_approval";

    /// <summary>
    /// There is no null arm, so the discard returns the input as it is: Label(null) gives null, and
    /// an unknown behaviour gives back its own code.
    /// </summary>
    public static string Label(string behaviour) => behaviour switch
    {
        Approve => "Approve after the delay",
        Decline => "Decline (the bank refuses)",
        CustomerCancels => "The customer cancels on their phone",
        Expire => "Nobody pays: the request expires",
        Unreachable => "The gateway cannot be reached",
        SlowApproval => "Slow approval (arrives after the till gave up)",
        _ => behaviour
    };

    public static IReadOnlyList<string> All { get; } =
        [Approve, Decline, CustomerCancels, Expire, Unreachable, SlowApproval];
}

/// <summary>One gateway and how it is wired.</summary>
public sealed record GatewayProviderDto(
    string Code,
    string Name,
    bool Connected,
    bool IsTest,
    string Status,
    IReadOnlyList<TenderDto> Tenders,
    string Needs,
    string? MerchantIdHint = null,
    bool HasSecretKey = false,
    bool Built = false,
    bool HasPassword = false,
    string? ApiUrl = null,
    bool RealMoney = false,
    bool ProductionOn = false,
    string? ProductionOnBy = null,
    DateTime? ProductionOnAtUtc = null);

/// <summary>
/// The relay members are optional and default to off, so a caller that does not use the relay can
/// pass just the first five values.
/// </summary>
public sealed record PaymentGatewaySettingsDto(
    IReadOnlyList<GatewayProviderDto> Providers,
    string SimulatorBehaviour,
    int SimulatorDelaySeconds,
    int IntentLifetimeSeconds,
    int Version,
    bool RelayOn = false,
    string? RelayUrl = null,
    bool HasRelaySecret = false,
    string? RelaySecretHint = null)
{
    /// <summary>
    /// No providers, the Approve behaviour, a simulator delay of 4, an intent lifetime of 120 and
    /// version 0, with the relay off and no relay URL or secret.
    /// </summary>
    public static PaymentGatewaySettingsDto Empty { get; } = new([], SimulatorBehaviours.Approve, 4, 120, 0);
}
