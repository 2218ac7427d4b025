/*
 * Holds the editable state of one JazzCash mode in the gateway setup window, sandbox or production
 * depending on Code. Fill loads a GatewayProviderDto: it clears every typed secret, turns the
 * saved values into hint text and resets errors and test results. The constructor calls Fill as
 * well. Input turns what the user typed into a GatewayCredentialsInput, or returns null when
 * nothing would change. ShowErrors keeps only the server errors whose keys belong to this row's
 * code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One JazzCash mode in the setup window: the fields it takes, whether its
/// credentials are saved (and never shown), and how to show its grid row.
/// </summary>
public sealed partial class JazzCashSetupRow : ObservableObject
{
    /// <summary>True for JazzCash with real money; false for the sandbox.</summary>
    public bool IsProduction => Code == "jazzcash";

    /// <summary>
    /// Only Fill sets Code. IsProduction, Title, Help, ApiUrlPlaceholder and OffForRealMoney are
    /// all computed from it, so Fill has to raise their change notices by hand.
    /// </summary>
    public string Code { get; private set; } = "jazzcash_sandbox";

    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _tone = "muted";
    [ObservableProperty] private bool _connected;
    [ObservableProperty] private string _apiUrl = string.Empty;
    [ObservableProperty] private string _merchantId = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _salt = string.Empty;
    [ObservableProperty] private bool _clearCredentials;
    [ObservableProperty] private string _merchantHint = "Merchant ID";
    [ObservableProperty] private string _passwordHint = "Password";
    [ObservableProperty] private string _saltHint = "Integrity salt";
    [ObservableProperty] private ErrorBag _errors = ErrorBag.Empty;
    [ObservableProperty] private string? _testResult;
    [ObservableProperty] private bool _testOk;

    // Real-money switch; only the owner turns it on.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProductionText), nameof(OffForRealMoney))] private bool _productionOn;
    /// <summary>
    /// Changing who switched it on, or when, only changes the wording of ProductionText.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProductionText))] private string? _productionBy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProductionText))] private DateTime? _productionAtUtc;

    public JazzCashSetupRow(GatewayProviderDto provider) => Fill(provider);

    public string Title => IsProduction ? "JazzCash with real money (production)" : "JazzCash sandbox (no real money)";

    public string Help => IsProduction
        ? "Real money. The merchant ID, password, integrity salt and API address JazzCash gives once it has approved the shop. Do a sandbox run first; then only the owner can switch it on below."
        : "JazzCash's test system: no money moves. From the JazzCash sandbox portal: the merchant ID, password, integrity salt and the address of its Mobile Account API (version 2.0). Use it on a test store only.";

    public string ApiUrlPlaceholder => IsProduction
        ? "https://….jazzcash.com.pk/… (JazzCash gives it after approval)"
        : "https://sandbox.jazzcash.com.pk/… (from the sandbox portal)";

    /// <summary>Production mode, but real money is switched off.</summary>
    public bool OffForRealMoney => IsProduction && !ProductionOn;

    /// <summary>Readable state of the real-money switch, for the UI.</summary>
    public string? ProductionText
    {
        get
        {
            if (!IsProduction)
            {
                return null;
            }
            if (!ProductionOn)
            {
                return "Real money is switched off: JazzCash payments with real money are refused until the owner switches them on.";
            }
            // With ProductionBy "owner" and no time set, this gives "Real money is switched on (by
            // owner)." When a time is set, it is converted to local time and appended as ", d MMM
            // yyyy".
            return "Real money is switched on" + (ProductionBy is null ? string.Empty
                : $" (by {ProductionBy}{(ProductionAtUtc is { } at ? $", {at.ToLocalTime():d MMM yyyy}" : null)})") + ".";
        }
    }

    public void Fill(GatewayProviderDto p)
    {
        Code = p.Code;
        Status = p.Status;
        Connected = p.Connected;
        // A connected production row shows "success" and a connected sandbox row shows "warning".
        // A row that is not connected shows "muted".
        Tone = p.Connected ? (IsProduction ? "success" : "warning") : "muted";
        // The saved URL is kept so that Input can tell whether the user edited the address box.
        _savedUrl = p.ApiUrl;
        ApiUrl = p.ApiUrl ?? string.Empty;
        // Saved secrets are never loaded back into the boxes. The boxes start empty, and the hints
        // below say whether a value is already stored.
        MerchantId = string.Empty;
        Password = string.Empty;
        Salt = string.Empty;
        ClearCredentials = false;
        MerchantHint = p.MerchantIdHint is { } w ? $"Saved ({w})" : "Merchant ID";
        PasswordHint = p.HasPassword ? "Saved (never shown)" : "Password";
        SaltHint = p.HasSecretKey ? "Saved (never shown)" : "Integrity salt";
        Errors = ErrorBag.Empty;
        TestResult = null;
        ProductionOn = p.ProductionOn;
        ProductionBy = p.ProductionOnBy;
        ProductionAtUtc = p.ProductionOnAtUtc;
        // These are plain computed properties, not generated ones, so a new Code would not refresh
        // them in the UI without these calls.
        OnPropertyChanged(nameof(IsProduction));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Help));
        OnPropertyChanged(nameof(ApiUrlPlaceholder));
        OnPropertyChanged(nameof(OffForRealMoney));
    }

    private string? _savedUrl;

    public GatewayCredentialsInput? Input()
    {
        var url = Blank(ApiUrl);
        var urlChanged = url is not null && !string.Equals(url, _savedUrl, StringComparison.Ordinal) ? url : null;
        // Null means this row has nothing to save: no clear request, no typed merchant ID,
        // password or salt, and no changed URL.
        if (!ClearCredentials && Blank(MerchantId) is null && Blank(Password) is null && Blank(Salt) is null && urlChanged is null)
        {
            return null;
        }
        // The arguments go in this order: merchant ID, salt, the clear flag, password, then URL.
        // Blank fields go as null.
        return new GatewayCredentialsInput(Code, Blank(MerchantId), Blank(Salt), ClearCredentials, Blank(Password), urlChanged);
    }

    /// <summary>Keeps this row's server errors, with their credentials prefix stripped.</summary>
    public void ShowErrors(ErrorBag bag)
    {
        var prefix = $"credentials.{Code}";
        // With Code "jazzcash_sandbox", the key "credentials.jazzcash_sandbox.salt" becomes
        // "salt". The bare key "credentials.jazzcash_sandbox" becomes "provider".
        Errors = new ErrorBag(bag.Entries
            .Where(e => e.Key.StartsWith(prefix, StringComparison.Ordinal))
            .ToDictionary(e => e.Key.Length == prefix.Length ? "provider" : e.Key[(prefix.Length + 1)..], e => e.Value));
    }

    /// <summary>
    /// Whitespace-only input counts as empty and becomes null. Any other input is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
