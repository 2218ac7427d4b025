using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One way of being paid in the tender setup: its switch, and the money account a payment of
/// that tender lands in.
///
/// The cash row has no switch: every shop takes cash, and the contract keeps the rule with
/// <c>Enabled: true</c>, so there is nothing for the cashier to switch off. Every other row
/// names a tender the setup has no till for, and says which of the shop's accounts that
/// tender's money lands in by default. The switch decides whether the tender is offered at
/// all; the account is where its money goes, and on which desk's report it appears.
/// </summary>
public sealed partial class TenderSettingRow : ObservableObject
{
    /// <summary>
    /// The gateway code the shop has saved for this tender, or null when none is. Only ever
    /// set where the row has something to choose between, so an account-less row, a khata
    /// and an advance never move it.
    /// </summary>
    public string? SavedGateway { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GatewayNote))]
    private bool _takeOnline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GatewayNote))]
    private GatewayOption? _gatewayChoice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsAccount))]
    private bool _enabled;

    [ObservableProperty]
    private MoneyAccountOption? _defaultAccount;

    [ObservableProperty]
    private bool _referenceRequired;

    /// <summary>
    /// The cashier's choices for taking this payment online: the providers that can take the
    /// tender, rather than every gateway the desk has heard of. Empty where there is nothing
    /// to choose between. Raises <see cref="System.ComponentModel.INotifyPropertyChanged"/> when it is filled in,
    /// so the list appears the moment the shop's registry has answered.
    /// </summary>
    public IReadOnlyList<GatewayOption> GatewayOptions { get; private set; } = System.Array.Empty<GatewayOption>();

    /// <summary>
    /// Whether the online switch and its choice are offered at all: the row has an account to
    /// land in, is switched on, and the shop's registry has offered at least one provider.
    /// </summary>
    public bool ShowsGateway => HasAccount && Enabled && GatewayOptions.Count > 0;

    /// <summary>
    /// What the row says the online choice means, which depends on the provider. Empty while
    /// the switch is off, since there is then nothing to weigh up.
    /// </summary>
    public string? GatewayNote
        => TakeOnline ? GatewayChoice?.Code switch
        {
            "simulator" =>
                "The test gateway moves no real money: for trying PriveLio out and training only."
                + " The cashier can still record a payment the manual way.",
            "jazzcash_sandbox" =>
                "JazzCash's sandbox moves no real money: for the sandbox run on a test store only."
                + " The cashier types the customer's JazzCash number and the last 6 digits of their CNIC;"
                + " the customer approves it on their phone.",
            "jazzcash" =>
                "Real money through JazzCash. The cashier types the customer's JazzCash number and the"
                + " last 6 digits of their CNIC; the customer approves it on their phone. The cashier"
                + " can still record a payment the manual way.",
            _ => null
        } : null;

    /// <summary>
    /// Offers the rows exactly the providers that can take this tender, in the order the
    /// registry lists them. A provider that is not connected names its status next to its
    /// name, so the cashier sees why it is not connected yet.
    /// </summary>
    public void OfferGateways(IReadOnlyList<GatewayProviderDto> providers)
    {
        GatewayOptions = HasAccount
            ? providers
                .Where(p => p.Tenders.Contains(Tender))
                .Select(p => new GatewayOption(
                    p.Code,
                    p.Connected ? p.Name : $"{p.Name} — {p.Status}",
                    p.Connected))
                .ToList()
            : new List<GatewayOption>();
        TakeOnline = SavedGateway is not null && SavedGateway != "off";
        GatewayChoice = GatewayOptions.FirstOrDefault(o => o.Code == SavedGateway)
            ?? GatewayOptions.FirstOrDefault(o => o.IsEnabled);
        OnPropertyChanged(nameof(GatewayOptions));
        OnPropertyChanged(nameof(ShowsGateway));
    }

    /// <summary>
    /// The gateway the row saves: nothing where the row has no account or no provider to
    /// offer; off where the online switch is off or its choice cannot be taken, so the till
    /// falls back to the manual confirmation; and the chosen code otherwise.
    /// </summary>
    public string? GatewayToSave()
        => HasAccount && GatewayOptions.Count > 0
            ? TakeOnline && GatewayChoice?.IsEnabled == true
                ? GatewayChoice.Code
                : "off"
            : null;

    public TenderSettingRow(TenderSettingDto rule, IReadOnlyList<MoneyAccountDto>? accounts = null)
    {
        Tender = rule.Tender;

        // Cash settles in the till and nowhere else: whatever the contract sent, it is on,
        // because a shop can stop reporting a till's cash but cannot stop taking it.
        _enabled = IsCash || rule.Enabled;
        // Only a tender with money behind it records a reference; on every other row the
        // switch would be free-standing, so it stays off whatever was saved.
        _referenceRequired = HasAccount && rule.ReferenceRequired;

        // The deposit choices are this row's tender's money accounts. On a row with no
        // account of its own there is nothing to choose.
        var choice = new MoneyAccountChoice(accounts, new PaymentSettingsDto(new[] { rule }, 0));
        choice.For(HasAccount ? Tender : null);

        Accounts = choice.Options;
        _defaultAccount = choice.Selected;

        AccountLabel = rule.AccountLabel;

        // A row with nowhere to land a payment has nothing to switch a gateway for, so it
        // has no gateway to remember either.
        SavedGateway = HasAccount ? rule.Gateway : null;
    }

    public TenderDto Tender { get; }

    public string Label => Tender switch
    {
        TenderDto.Cash => "Cash",
        TenderDto.Card => "Card",
        TenderDto.BankTransfer => "Bank transfer",
        TenderDto.EasyPaisa => "EasyPaisa",
        TenderDto.JazzCash => "JazzCash",
        TenderDto.OnAccount => "On account (khata)",
        _ => "From advance"
    };

    /// <summary>
    /// What the tender is and whether it can be switched off: the cash row has no switch at
    /// all, because the till cannot be switched off.
    /// </summary>
    public string Help => Tender switch
    {
        TenderDto.Cash => "Always taken.",
        TenderDto.OnAccount => "A bill, or part of it, on a customer's khata, within their credit limit.",
        TenderDto.Advance => "Paid from money the customer gave in advance.",
        _ => "Goes to the default account below unless the cashier picks another of the shop's"
             + " accounts at the till."
    };

    public bool IsCash => Tender == TenderDto.Cash;

    public bool CanSwitch => !IsCash;

    /// <summary>
    /// Whether the tender lands in one of the shop's money accounts.
    /// </summary>
    public bool HasAccount => PaymentSettingsDto.WithAccount.Contains(Tender);

    /// <summary>The label of the default account, as the shop has named it.</summary>
    public string AccountLabel { get; }

    /// <summary>The shop's accounts, in its own order: what this tender's default can be.</summary>
    public IReadOnlyList<MoneyAccountOption> Accounts { get; }

    /// <summary>
    /// Whether the default-account choice is offered at all: the row has an account to land
    /// in and is switched on. A switched-off row has no till to read the account off, and a
    /// tender with no account of its own has nothing to choose.
    /// </summary>
    public bool ShowsAccount => HasAccount && Enabled;

    /// <summary>
    /// Whether the choice would be offering at most one account: with one account on the
    /// shop, every tender lands there, so the row has nothing to decide.
    /// </summary>
    public bool SingleAccount => Accounts.Count <= 1;

    // A tender that lands in no account sends neither a reference requirement nor a default
    // account, and cash is always sent as on.
    public TenderSettingDto ToDto() => new(
        Tender,
        IsCash || Enabled,
        AccountLabel: null,
        HasAccount && ReferenceRequired,
        HasAccount ? DefaultAccount?.Id : null,
        GatewayToSave());

    partial void OnEnabledChanged(bool value) => OnPropertyChanged(nameof(ShowsGateway));
}

/// <summary>The shop's gateway providers, for the setup's gateway section.</summary>
public sealed record GatewayProviderRow(GatewayProviderDto Provider)
{
    public string Name => Provider.Name;

    public string Status => Provider.Status;

    /// <summary>The state's tone name: connected with real money versus connected without real money versus not connected.</summary>
    public string Tone => Provider.Connected
        ? Provider.RealMoney ? "success" : "warning"
        : "muted";

    public string TendersText => $"Takes {string.Join(", ", Provider.Tenders.Select(Fmt.Tender))}";

    public string Needs => Provider.Connected ? Provider.Needs : $"Needs: {Provider.Needs}";
}
