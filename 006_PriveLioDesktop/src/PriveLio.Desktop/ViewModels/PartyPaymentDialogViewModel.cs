using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One of the bills a customer owes, offered at the till so the cashier can
/// name the ones a payment discharges. <see cref="Chosen" /> ticks the box;
/// <see cref="Amount" /> is what of that bill this payment clears, defaulting to
/// all of it.
/// </summary>
public sealed partial class BillChoiceRow : ObservableObject
{
    private readonly Action bpl;

    public BillChoiceRow(OpenItemDto bill, Action changed)
    {
        bpl = changed;
        Bill = bill;
        _amount = Parse.Money(bill.Due);
    }

    public OpenItemDto Bill { get; }

    public string Text =>
        $"{Bill.DocumentNumber} · {Bill.Date:dd-MM-yyyy} · due Rs {Bill.Due:#,##0.00}";

    /// Days it has been outstanding, as the ledger screen words it.
    public string AgeText => Bill.AgeDays == 1 ? "1 day" : $"{Bill.AgeDays} days";

    /// Whether the cashier ticked this bill.
    [ObservableProperty]
    private bool _chosen;

    /// What of this bill the payment clears. Sits in the text box under its bill.
    [ObservableProperty]
    private string _amount;

    /// What this bill contributes towards the payment, whatever else is ticked.
    /// Nothing unless ticked: ticking is what makes the server settle a bill by
    /// name, rather than walk on from the oldest.
    public decimal Value => Chosen ? (Parse.Decimal(Amount) ?? 0m) : 0m;

    /// The reason none of this can be posted, while there is one. Ticking a bill
    /// for more than its own value would settle something the customer does not
    /// owe.
    public string? Problem
    {
        get
        {
            if (!Chosen)
            {
                return null;
            }

            var amount = Parse.Decimal(Amount);
            if (amount is null or <= 0m)
            {
                return "Enter the amount for this bill.";
            }
            if (amount > Bill.Due)
            {
                return $"Only Rs {Bill.Due:#,##0.00} is due on it.";
            }
            return null;
        }
    }

    partial void OnChosenChanged(bool value)
    {
        OnPropertyChanged(nameof(Problem));
        bpl();
    }

    partial void OnAmountChanged(string value)
    {
        OnPropertyChanged(nameof(Problem));
        bpl();
    }
}

/// <summary>
/// The one way money moves against a <b>party</b> — a customer's dues, a
/// supplier's balance, an advance either way.
///
/// A settlement (<see cref="PaymentPurposeDto.Settlement" />) pays down the
/// balance the ledger shows. An advance is money paid ahead of any bill; refunding
/// it moves it back the other way.
///
/// It never creates a party.
/// </summary>
public sealed partial class PartyPaymentDialogViewModel : DialogViewModel
{
    private static readonly IReadOnlyList<TenderOption> AllTenders =
    [
        new(TenderDto.Cash, "Cash (through this counter's drawer)"),
        new(TenderDto.BankTransfer, "Bank transfer / cheque"),
        new(TenderDto.Card, "Card"),
        new(TenderDto.EasyPaisa, "EasyPaisa"),
        new(TenderDto.JazzCash, "JazzCash"),
    ];

    private readonly StoreApi bpm;
    private readonly PartyTypeDto bpn;
    private readonly Guid bpo;
    private readonly string bpp;
    private readonly decimal bpq;
    private readonly Guid bpr;
    private readonly PaymentPurposeDto bps;
    private readonly decimal bpt;
    private readonly StoreInfoDto? bpu;
    private readonly Guid _commandId = Guid.NewGuid();

    /// Whether the amount box is ahead of the bills chosen, in which case ticking
    /// one no longer <i>is</i> the amount.
    private bool _amountTyped;

    /// A write of the amount box this object made itself, so it is not mistaken
    /// for the cashier typing one.
    private bool _syncingAmount;

    public PartyPaymentDialogViewModel(
        StoreApi api,
        PartyTypeDto type,
        Guid partyId,
        string partyName,
        decimal owed,
        Guid counterId,
        PaymentPurposeDto purpose = PaymentPurposeDto.Settlement,
        decimal advance = 0m,
        StoreInfoDto? store = null)
    {
        bpm = api;
        bpn = type;
        bpo = partyId;
        bpp = partyName;
        bpq = owed;
        bpr = counterId;
        bps = purpose;
        bpt = advance;
        bpu = store;

        Account = Following(new MoneyAccountChoice(bpu), FirstTender(bpn, bps, bpu));

        Bills = new ObservableCollection<BillChoiceRow>();

        // What the prefill means depends on the purpose: what is owed for a
        // settlement, what is held for a refund, nothing for an advance (the whole
        // reason to open it is to enter one).
        _amount = purpose switch
        {
            PaymentPurposeDto.Advance => string.Empty,
            PaymentPurposeDto.AdvanceRefund => advance > 0 ? Parse.Money(advance) : string.Empty,
            _ => owed > 0 ? Parse.Money(owed) : string.Empty,
        };

        _tender = FirstTender(bpn, bps, bpu);
        _reference = string.Empty;
        _notes = string.Empty;
    }

    /// Where the money lands. Follows the tender: choosing EasyPaisa selects the
    /// account the store draws that wallet's money through.
    public MoneyAccountChoice Account { get; }

    /// The tender the dialog opens on: a supplier payment other than a refund
    /// starts on the store's buying default, anything else on cash.
    private static TenderOption FirstTender(
        PartyTypeDto type,
        PaymentPurposeDto purpose,
        StoreInfoDto? store)
    {
        var preferred = type == PartyTypeDto.Supplier
            && purpose != PaymentPurposeDto.AdvanceRefund
            ? store?.Buying?.DefaultTender
            : null;
        return preferred is { } tender
            ? AllTenders.FirstOrDefault(t => t.Tender == tender) ?? AllTenders[0]
            : AllTenders[0];
    }

    /// Points the account at the one this tender draws from.
    private static MoneyAccountChoice Following(MoneyAccountChoice account, TenderOption tender)
    {
        account.For(tender.Tender);
        return account;
    }

    // Bill by bill choice belongs to a settlement, while the store allows it: an
    // advance is not a payment of anything. Off, the column is absent and the
    // payment stays on the age order.
    public bool MayChooseBills =>
        bps == PaymentPurposeDto.Settlement && (bpu?.Khata?.MayChooseBills ?? false);

    /// The customer's bills, loaded when the dialog opens while the settings allow it.
    public ObservableCollection<BillChoiceRow> Bills { get; }

    /// Whether the column is shown, which also keeps it off until there is a list.
    public bool ShowsBills => MayChooseBills && Bills.Count > 0;

    /// The column heading.
    public string BillsTitle => bpn == PartyTypeDto.Customer
        ? "Which bills does this payment settle?"
        : "Which of their bills does this payment settle?";

    /// What the ticked bills add up to.
    public decimal ChosenTotal => Bills.Sum(b => b.Value);

    /// The sentence under the amount: where the money will go, given the bills
    /// ticked, or that it settles the oldest bills first when none are.
    public string AllocationNote
    {
        get
        {
            var chosen = Bills.Count(b => b.Chosen);
            if (chosen == 0)
            {
                return "No bill ticked: the payment settles the oldest bills first.";
            }

            var amount = Parse.Decimal(Amount) ?? 0m;
            var total = ChosenTotal;
            return total > amount
                ? $"The ticked bills add up to Rs {total:#,##0.00}, more than the payment of Rs {amount:#,##0.00}: untick one or lower an amount."
                : total < amount
                    ? $"Rs {total:#,##0.00} on {(chosen == 1 ? "the ticked bill" : $"the {chosen} ticked bills")}; the other Rs {amount - total:#,##0.00} settles the oldest bills first."
                    : $"The whole payment goes on {(chosen == 1 ? "the ticked bill" : $"the {chosen} ticked bills")}.";
        }
    }

    /// Fetches the customer's open bills. It runs when the dialog opens, off the
    /// confirm path: a server that cannot offer them just leaves the column empty.
    public async Task LoadAsync()
    {
        if (!MayChooseBills)
        {
            return;
        }

        try
        {
            var statement = await bpm.StatementAsync(bpn, bpo);
            Bills.Clear();
            foreach (var bill in statement.OpenItems ?? [])
            {
                Bills.Add(new BillChoiceRow(bill, BillsChanged));
            }
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
        }

        OnPropertyChanged(nameof(ShowsBills));
        OnPropertyChanged(nameof(AllocationNote));
    }

    /// Ticking a bill puts its amount in the amount box too, so a customer paying
    /// one named bill need not add it by hand. A typed amount is left alone, and
    /// unticking puts the whole amount back (the prefill) or, once something else
    /// is ticked, leaves that other sum.
    private void BillsChanged()
    {
        if (!_amountTyped)
        {
            // Written around the flag, so it is not read back as a hand-typed amount.
            _syncingAmount = true;
            Amount = Parse.Money(Bills.Any(b => b.Chosen) ? ChosenTotal : bpq);
            _syncingAmount = false;
        }

        OnPropertyChanged(nameof(ChosenTotal));
        OnPropertyChanged(nameof(AllocationNote));
    }

    /// After a payment: were the named bills what it discharged, in what order.
    public string SettledWords
    {
        get
        {
            var chosen = Posted?.Settled?.Any(s => s.Chosen) == true;
            return chosen ? "against the bills chosen" : "oldest bills first";
        }
    }

    /// Naming the account a payment moved money through. Which side that is turns
    /// on the direction and who it is with, not on a caption picked by hand.
    public string AccountCaption => (bps == PaymentPurposeDto.AdvanceRefund)
        == (bpn == PartyTypeDto.Supplier) ? "Received into" : "Paid out of";

    public override string Title => bps switch
    {
        PaymentPurposeDto.Advance when bpn == PartyTypeDto.Supplier => $"Pay an advance to {bpp}",
        PaymentPurposeDto.Advance => $"Take an advance from {bpp}",
        PaymentPurposeDto.AdvanceRefund when bpn == PartyTypeDto.Supplier => $"Advance returned by {bpp}",
        PaymentPurposeDto.AdvanceRefund => $"Refund advance to {bpp}",
        _ => bpn == PartyTypeDto.Customer ? $"Receive payment from {bpp}" : $"Pay {bpp}",
    };

    public override double Width => MayChooseBills ? 560 : 500;

    public string OwedText => bps switch
    {
        PaymentPurposeDto.Advance when bpn == PartyTypeDto.Supplier =>
            "Paid ahead of goods. It is used when their bill is entered (Paid with: From advance), not counted as a payment of what is owed."
            + (bpt > 0 ? $" Advance already with them: Rs {bpt:#,##0.00}." : string.Empty),
        PaymentPurposeDto.Advance =>
            $"Held for {bpp} as an advance until used on a bill or refunded. It is not a sale."
            + (bpt > 0 ? $" Advance already held: Rs {bpt:#,##0.00}." : string.Empty),
        PaymentPurposeDto.AdvanceRefund when bpn == PartyTypeDto.Supplier =>
            $"{bpp} holds Rs {bpt:#,##0.00} of advance from the shop.",
        PaymentPurposeDto.AdvanceRefund =>
            $"{bpp} has Rs {bpt:#,##0.00} of advance left.",
        _ => bpn == PartyTypeDto.Customer
            ? $"{bpp} owes Rs {bpq:#,##0.00}"
            : $"The store owes {bpp} Rs {bpq:#,##0.00}",
    };

    /// Refund takes the advance back out; Advance puts money in; Settlement pays the
    /// balance down.
    public string AmountLabel => bps == PaymentPurposeDto.AdvanceRefund ? "Refund (Rs)" : "Amount (Rs)";

    /// Money coming in is paid by a tender; money going out is paid out as one.
    /// Which of the two turns on the direction and who it is with.
    public string TenderLabel => (bps == PaymentPurposeDto.AdvanceRefund) == (bpn == PartyTypeDto.Supplier)
        ? "Paid by"
        : "Paid out as";

    public string ConfirmText => bps switch
    {
        PaymentPurposeDto.Advance => "Record advance",
        PaymentPurposeDto.AdvanceRefund when bpn == PartyTypeDto.Supplier => "Record money back",
        PaymentPurposeDto.AdvanceRefund => "Refund",
        _ => "Post payment",
    };

    public IReadOnlyList<TenderOption> Tenders => AllTenders;

    /// What the cashier counts out (receipt) or is repaid (refund).
    [ObservableProperty]
    private string _amount;

    [ObservableProperty]
    private TenderOption _tender;

    [ObservableProperty]
    private string _reference;

    [ObservableProperty]
    private string _notes;

    /// The recorded payment once confirmed; null before that.
    public PartyPaymentDto? Posted { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var tender = Tender ?? Tenders[0];
        if (Parse.Decimal(Amount) is not { } value || value <= 0m)
        {
            Error = "Enter the amount.";
            return;
        }

        // The named bills, when this screen offers any: none ticked leaves the
        // payment to the oldest-first rule, and each ticked bill carries the
        // amount typed under it.
        List<PaymentAllocationInput>? allocations = null;
        if (MayChooseBills && Bills.Any(b => b.Chosen))
        {
            var problem = Bills.FirstOrDefault(b => b.Problem is not null);
            if (problem is not null)
            {
                Error = $"{problem.Bill.DocumentNumber}: {problem.Problem}";
                return;
            }
            if (ChosenTotal > value)
            {
                Error = AllocationNote;
                return;
            }

            allocations = Bills.Where(b => b.Chosen)
                .Select(b => new PaymentAllocationInput(b.Bill.SourceType, b.Bill.SourceId, b.Value))
                .ToList();
        }

        if (await TryAsync(async () =>
        {
            // Only cash passes through this counter's drawer, so only cash names
            // the counter.
            Posted = await bpm.PostPaymentAsync(
                new PostPartyPaymentRequest(
                    _commandId,
                    bpn,
                    bpo,
                    value,
                    tender.Tender,
                    string.IsNullOrWhiteSpace(Reference) ? null : Reference,
                    tender.Tender == TenderDto.Cash ? bpr : null,
                    Notes,
                    bps,
                    Account.Id,
                    allocations));
        }))
        {
            Complete();
        }
    }

    partial void OnAmountChanged(string value)
    {
        if (!_syncingAmount)
        {
            _amountTyped = true;
        }

        OnPropertyChanged(nameof(AllocationNote));
    }

    partial void OnTenderChanged(TenderOption value)
    {
        // The account follows the tender, so picking EasyPaisa is all it takes to
        // land the money on the account the store draws that wallet's money through.
        Account.For(value?.Tender);
    }
}
