using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One payment row. <see cref="Amount"/> and <see cref="Reference"/> are observable and
/// report each change to the owner.</summary>
public sealed partial class TenderRow(TenderDto tender, string label, string icon, Action changed) : ObservableObject
{
    private readonly Action changed = changed;

    public TenderDto Tender { get; } = tender;
    public string Label { get; } = label;
    public string Icon { get; } = icon;

    /// <summary>A label naming the account this tender pays into.</summary>
    public string? AccountLabel { get; init; }

    /// <summary>Which account this tender pays into, and whether the cashier picks it.</summary>
    public MoneyAccountChoice Account { get; init; } = new(null, null);

    /// <summary>True when a reference must be entered rather than being optional.</summary>
    public bool ReferenceRequired { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Chosen), nameof(MissingReference))]
    private string amount = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MissingReference))]
    private string reference = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsPaidOnline),
        nameof(CanEditAmount),
        nameof(AmountLocked),
        nameof(OfferOnline),
        nameof(PaidOnlineText),
        nameof(ShowsManualDetails))]
    private PaymentIntentDto? intent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanEditAmount), nameof(AmountLocked), nameof(OfferOnline), nameof(ShowsManualDetails))]
    private bool onlineBusy;

    [ObservableProperty]
    private bool isEnabled = true;

    /// <summary>Which gateway collects this tender on its own, null for a manual terminal tender.</summary>
    public string? Gateway { get; init; }

    public bool HasGateway => Gateway is not null;

    public string? GatewayBadge => Gateway switch
    {
        null => null,
        "jazzcash_sandbox" => "Sandbox",
        "jazzcash" => "Online",
        _ => GatewayProviders.ShortName(Gateway)
    };

    /// <summary>The typed amount as a decimal, zero when it does not parse.</summary>
    public decimal Value => Parse.Decimal(Amount) ?? 0m;

    /// <summary>True when this tender circulates through an account and so carries a reference.</summary>
    public bool TakesReference => PaymentSettingsDto.WithAccount.Contains(Tender);

    public bool Chosen => TakesReference && Value > 0m;

    /// <summary>Names what the reference may be when no account picker is shown.</summary>
    public string ReferencePlaceholder =>
        !ReferenceRequired ? "Reference (optional)"
        : !Account.Shown ? "Reference (required): transaction ID or slip number"
        : "Reference (required)";

    /// <summary>True when this tender is chosen but its reference is still blank.</summary>
    public bool MissingReference => ReferenceRequired && Value > 0m && string.IsNullOrWhiteSpace(Reference);

    /// <summary>True once this tender is settled online.</summary>
    public bool IsPaidOnline => Intent?.Status == PaymentIntentStatusDto.Paid;

    /// <summary>A gateway payment owns the settled amount until it is paid or withdrawn.</summary>
    public bool CanEditAmount => !IsPaidOnline && !OnlineBusy;

    public bool AmountLocked => !CanEditAmount;

    /// <summary>The account picker and reference are manual-tender details. Hide them while an online
    /// payment is in progress or settled.</summary>
    public bool ShowsManualDetails => Chosen && !IsPaidOnline && !OnlineBusy;

    /// <summary>Show the online option for a selected gateway tender that has nothing on the wire.</summary>
    public bool OfferOnline => HasGateway && Value > 0m && Intent is null && !OnlineBusy;

    /// <summary>A confirmation of the online payment, suffixed when it was a sandbox test.</summary>
    public string? PaidOnlineText => IsPaidOnline
        ? $"Paid online · ref {Intent!.ProviderReference}" + (Intent.IsTest ? " · TEST, no real money" : string.Empty)
        : null;

    partial void OnAmountChanged(string value) => changed();

    partial void OnAmountChanged(string? oldValue, string newValue)
    {
        OnPropertyChanged(nameof(OfferOnline));
        OnPropertyChanged(nameof(ShowsManualDetails));
    }

    partial void OnReferenceChanged(string value) => changed();
}
