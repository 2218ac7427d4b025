using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One account in a choice list – a bank account, an e-wallet, POS terminal, eSewa, Khalti… –
/// as a picker row reads (name, then the number).</summary>
public sealed record MoneyAccountOption(MoneyAccountDto Account)
{
    /// <summary>The account it stands for.</summary>
    public Guid Id => Account.Id;

    /// <summary>One line for a dropdown – name, then number.</summary>
    public string Text => Account.NumberShown is { } number ? $"{Account.Name} · {number}" : Account.Name;

    /// <summary>One line somewhere that cannot read pictures.</summary>
    public override string ToString() => Text;
}

/// <summary>A shop's accounts, by kind, each kind's smallest set – one the shop has is offered, the
/// rest are not (opening a narrower set next to it shows it; nothing is switched off and left blank).
/// <para>One rule the bill, the account drop, the settle's menus and the supplier's defaults all fall
/// back to: the tender's standard or the shop's main account, else the first of a kind that could be
/// taken.</para></summary>
public sealed partial class MoneyAccountChoice : ObservableObject
{
    private readonly IReadOnlyList<MoneyAccountDto> _accounts;
    private readonly PaymentSettingsDto? _payments;

    public MoneyAccountChoice(StoreInfoDto store) : this(store?.MoneyAccounts, store?.Payments) { }

    public MoneyAccountChoice(IReadOnlyList<MoneyAccountDto>? accounts, PaymentSettingsDto? payments)
    {
        _accounts = accounts?.Where(a => a.IsActive).ToList() ?? [];
        _payments = payments;
    }

    /// <summary>Whether the bill's account rule applies at all – a shop with one account needs no choice and
    /// says nothing.</summary>
    public bool Shown => Options.Count > 1;

    /// <summary>The picked one, spoken.</summary>
    public string? Text => Selected?.Text;

    /// <summary>The picked one, as told (<c>null</c> ⇒ none).</summary>
    public Guid? Id => Options.Any() ? Selected?.Id : null;

    /// <summary>The accounts this tender is taken into, the standard or the main one chosen (none when no
    /// kind serves it, or the shop has none of them).</summary>
    public void For(TenderDto? tender, Guid? preferred = null)
    {
        var kind = tender switch
        {
            TenderDto.BankTransfer => MoneyAccountKindDto.Bank,
            TenderDto.Card => MoneyAccountKindDto.CardSettlement,
            TenderDto.EasyPaisa => MoneyAccountKindDto.EasyPaisa,
            TenderDto.JazzCash => MoneyAccountKindDto.JazzCash,
            _ => (MoneyAccountKindDto?)null,
        };
        Options = kind is not { } k ? [] : _accounts.Where(a => a.Kind == k).Select(a => new MoneyAccountOption(a)).ToList();
        var standard = tender is { } t ? _payments?.For(t).DefaultMoneyAccountId : null;
        Selected = Options.FirstOrDefault(o => o.Id == preferred)
                   ?? Options.FirstOrDefault(o => o.Id == standard)
                   ?? Options.FirstOrDefault(o => o.Account.IsMain)
                   ?? Options.FirstOrDefault();
    }

    /// <summary>The accounts of the kinds given, the cash drawer's first, its main one chosen (none when
    /// none of them is there – a cashless shop's offering side says so).</summary>
    public void Of(params MoneyAccountKindDto[] kinds)
    {
        Options = _accounts.Where(a => kinds.Contains(a.Kind)).Select(a => new MoneyAccountOption(a)).ToList();
        Selected = Options.FirstOrDefault(o => o.Account is { IsMain: true })
                   ?? Options.FirstOrDefault();
    }

    public bool Any => Options.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    private MoneyAccountOption? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shown))]
    private IReadOnlyList<MoneyAccountOption> _options = Array.Empty<MoneyAccountOption>();
}
