using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Split payment: the bill is spread over the tender rows, the first of which is the cash part.
/// A cash payment is from whatever was handed over, change included; amounts another way must add up
/// to the bill exactly and carry the method's reference when the shop asks for one.
/// </summary>
public sealed partial class PaymentDialogViewModel : DialogViewModel
{
    /// <summary>The label and icon of each payment method.</summary>
    private static readonly IReadOnlyDictionary<TenderDto, (string Label, string Glyph)> Looks =
        new Dictionary<TenderDto, (string Label, string Glyph)>
        {
            [TenderDto.Cash] = ("Cash", "bi-cash-stack"),
            [TenderDto.Card] = ("Card", "bi-credit-card"),
            [TenderDto.BankTransfer] = ("Bank transfer", "bi-bank"),
            [TenderDto.EasyPaisa] = ("EasyPaisa", "bi-phone"),
            [TenderDto.JazzCash] = ("JazzCash", "bi-phone-vibrate"),
            [TenderDto.OnAccount] = ("On account (khata)", "bi-journal-plus"),
            [TenderDto.Advance] = ("From advance", "bi-piggy-bank"),
        };

    public const string TestBannerText = "TEST — no real money";

    [ObservableProperty]
    private string _cashReceived = string.Empty;

    /// <summary>The cash part follows its bill (a shortcut or a filled row), unless a teller has typed
    /// the handed-over figure: this bill only. Only a typed change breaks the link, so reopening the
    /// dialog starts the new sale with defaults again.</summary>
    private bool _cashFollowsPart = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm), nameof(BuyerNameError))]
    private string _buyerName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm), nameof(BuyerPhoneError))]
    private string _buyerPhone = string.Empty;

    private bool _syncingCash;

    private CancellationTokenSource? _polling;

    private CreatePaymentIntentRequest? _unanswered;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsGateway), nameof(IsGatewayWaiting), nameof(ShowsQr), nameof(ShowsPhone),
        nameof(CanRetryGateway), nameof(GatewayTone), nameof(GatewayIcon), nameof(GatewayBlocks), nameof(CanConfirm),
        nameof(ShowsNotConfirmed), nameof(ShowsGatewayPanel), nameof(ShowsCashPanel), nameof(ShowsPhoneOption),
        nameof(ShowsAskCustomer))]
    private GatewayStage _stage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTestGateway), nameof(GatewayProviderName), nameof(ShowsPhoneOption))]
    private TenderRow? _gatewayRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTestGateway), nameof(GatewayProviderName), nameof(ShowsQr), nameof(ShowsPhone),
        nameof(ShowsPhoneOption))]
    private PaymentIntentDto? _intent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsQr))]
    private BitmapSource? _qrImage;

    [ObservableProperty]
    private string? _gatewayTitle;

    [ObservableProperty]
    private string? _gatewayText;

    [ObservableProperty]
    private string? _countdown;

    [ObservableProperty]
    private string _customerPhone = string.Empty;

    [ObservableProperty]
    private string _customerCnic = string.Empty;

    [ObservableProperty]
    private string? _askCustomerError;

    public PaymentDialogViewModel(decimal total, CustomerDto? customer, PaymentSettingsDto? payments = null,
        IReadOnlyList<MoneyAccountDto>? moneyAccounts = null, ITillGateway? gateway = null,
        WalkInSettingsDto? walkIn = null, KhataSettingsDto? khata = null)
    {
        Total = total;
        Customer = customer;
        Gateway = gateway;
        WalkIn = walkIn ?? WalkInSettingsDto.Default;
        Khata = khata ?? KhataSettingsDto.Default;
        payments ??= PaymentSettingsDto.Default;
        // Cash first, then every method the shop takes; khata and advance need a customer.
        Tenders = PaymentSettingsDto.Order.Where(payments.Takes).Select(t =>
        {
            var setting = payments.For(t);
            var row = new TenderRow(t, Looks[t].Label, Looks[t].Glyph, Recalculate)
            {
                AccountLabel = setting.AccountLabel,
                ReferenceRequired = setting.ReferenceRequired,
                Gateway = setting.Gateway is null or TenderSettingDto.GatewayOff ? null : setting.Gateway,
                Account = new MoneyAccountChoice(moneyAccounts, payments),
                IsEnabled = t is not (TenderDto.OnAccount or TenderDto.Advance) || customer is not null,
            };
            row.Account.For(t, setting.DefaultMoneyAccountId);
            return row;
        }).ToList();
        Cash.Amount = Parse.Money(total);
    }

    public override string Title => "Take payment";

    public override double Width => 620;

    public decimal Total { get; }

    public CustomerDto? Customer { get; }

    public IReadOnlyList<TenderRow> Tenders { get; }

    private TenderRow Cash => Tenders[0];

    public decimal Paid => Tenders.Sum(t => t.Value);

    public decimal Remaining => Total - Paid;

    public decimal CashPart => Cash.Value;

    public decimal Change => Math.Max(0m, (Parse.Decimal(CashReceived) ?? 0m) - CashPart);

    private bool Offers(TenderDto tender) => Tenders.Any(t => t.Tender == tender);

    /// <summary>What the on-account arrangement looks like for THIS customer, or null when the payment
    /// does not touch the account at all.</summary>
    public string? OnAccountNote
    {
        get
        {
            var account = Offers(TenderDto.OnAccount);
            var advance = Offers(TenderDto.Advance);
            if (!account && !advance)
            {
                return null;
            }
            if (Customer is null)
            {
                return account && advance ? "Choose a customer (F4) to put a bill on account or pay it from their advance."
                    : account ? "Choose a customer (F4) to put a bill on account."
                    : "Choose a customer (F4) to pay a bill from their advance.";
            }
            var facility = account
                ? Customer.LimitInForce is decimal limit
                    ? $"{Customer.Name} owes Rs {Customer.Balance:#,##0.00} of a Rs {limit:#,##0.00} limit"
                        + (Customer.CreditLimitFrom == "group" && Customer.GroupName is { } group ? $" (from the group {group})." : ".")
                    : $"{Customer.Name} has no credit limit (cash only)."
                : string.Empty;
            if (advance && Customer.Advance > 0m)
            {
                facility = $"{facility}{(facility.Length > 0 ? " " : string.Empty)}Advance available: Rs {Customer.Advance:#,##0.00}.";
            }
            return facility.Length > 0 ? facility : null;
        }
    }

    public KhataSettingsDto Khata { get; }

    /// <summary>The khata notice for the part put on account (CR-0010).</summary>
    public string? CreditNotice => KhataAsk.Notice(Customer, Tenders.FirstOrDefault(t => t.Tender == TenderDto.OnAccount)?.Value ?? 0m, Khata);

    /// <summary>The part the advance would take, when the customer is registered and has a deposit.</summary>
    private decimal AdvancePart => Tenders.FirstOrDefault(t => t.Tender == TenderDto.Advance)?.Value ?? 0m;

    /// <summary>The row a moved-out method still needs its reference for, or null when all is in order.</summary>
    private TenderRow? WithoutReference => Tenders.FirstOrDefault(t => t.MissingReference);

    /// <summary>Take the bill: the parts add up, the cash part is handed over in full, and every method
    /// that needs one carries its reference.</summary>
    public bool CanConfirm => Remaining == 0m && (Parse.Decimal(CashReceived) ?? 0m) >= CashPart
        && Tenders.All(t => t.Value >= 0)
        && AdvancePart <= (Customer?.Advance ?? 0m)
        && WithoutReference is null
        && !GatewayBlocks
        && !BuyerMissing
        && BuyerProblem is null;

    /// <summary>The walk-in buyer settings the till was sold with (CR-0016).</summary>
    public WalkInSettingsDto WalkIn { get; }

    /// <summary>Whether this bill asks for a buyer: a known customer is already on the record, and a
    /// shop that never asks keeps the counter exactly as it is.</summary>
    public bool ShowsBuyer => Customer is null && WalkIn.AsksForBuyer;

    /// <summary>Whether the fields are required, and from what bill size the shop says so.</summary>
    public bool BuyerRequired => ShowsBuyer && WalkIn.BuyerRequiredFor(Total);

    public string BuyerTitle => BuyerRequired
        ? $"Buyer: name or mobile required (bills of Rs {WalkIn.BuyerRequiredFrom:#,##0.##} or more)"
        : "Buyer (optional)";

    public string? BuyerNameError => ShowsBuyer ? WalkInBuyer.NameProblem(BuyerName) : null;

    public string? BuyerPhoneError => ShowsBuyer && !string.IsNullOrWhiteSpace(BuyerPhone) && WalkInBuyer.NormalizePhone(BuyerPhone) is null
        ? "Enter a mobile like 0300-1234567." : null;

    /// <summary>The typing problem, whichever field it is in: the Complete-time error's twin, shown by
    /// disabling Complete before it is ever tried.</summary>
    private string? BuyerProblem => BuyerNameError ?? BuyerPhoneError;

    private bool BuyerMissing => BuyerRequired && BuyerNameValue is null && BuyerPhoneValue is null;

    public string? BuyerNameValue => ShowsBuyer ? WalkInBuyer.CleanName(BuyerName) : null;

    public string? BuyerPhoneValue => ShowsBuyer ? WalkInBuyer.NormalizePhone(BuyerPhone) : null;

    private void Recalculate()
    {
        if (_cashFollowsPart && !_syncingCash && Tenders is not null && (Parse.Decimal(CashReceived) ?? 0m) != CashPart)
        {
            _syncingCash = true;
            CashReceived = Parse.Money(CashPart);
            _syncingCash = false;
        }
        OnPropertyChanged(nameof(Paid));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(CashPart));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(CreditNotice));
    }

    /// <summary>A typed figure stops the handed-over cash from following the cash part.</summary>
    partial void OnCashReceivedChanged(string value)
    {
        if (!_syncingCash)
        {
            _cashFollowsPart = false;
        }
        Recalculate();
    }

    partial void OnStageChanged(GatewayStage value)
    {
        if (GatewayRow is { } row)
        {
            row.OnlineBusy = GatewayBlocks;
        }
    }

    partial void OnGatewayRowChanged(TenderRow? oldValue, TenderRow? newValue)
    {
        if (oldValue is not null && oldValue != newValue)
        {
            oldValue.OnlineBusy = false;
        }
        if (newValue is not null)
        {
            newValue.OnlineBusy = GatewayBlocks;
        }
    }

    [RelayCommand]
    private async Task FillAsync(TenderRow row)
    {
        if (!row.IsEnabled || row.IsPaidOnline || (GatewayBlocks && Stage is not (GatewayStage.NotConfirmed or GatewayStage.Unreachable)))
        {
            return;
        }
        if (Stage is GatewayStage.NotConfirmed or GatewayStage.Unreachable && row != GatewayRow)
        {
            // Taking another way from the dead gateway state gives the worker back the full method set.
            PayAnotherWay();
        }
        // A shortcut or a click: this amount makes up the bill, and what's been handed over is the
        // change.
        var value = Remaining + row.Value;
        if (value <= 0m && row.HasGateway && Gateway is not null && row != Cash && Cash.Value > 0m)
        {
            // Nothing is left to pay, but a gateway method takes the cash part over.
            value = Cash.Value;
            Cash.Amount = string.Empty;
        }
        if (row.Tender == TenderDto.Advance)
        {
            value = Math.Min(value, Customer?.Advance ?? 0m);
        }
        row.Amount = Parse.Money(Math.Max(0m, value));
        if (row.Tender == TenderDto.Cash && (Parse.Decimal(CashReceived) ?? 0m) < row.Value)
        {
            // Handing over the bill's cash part exactly is the common case and leaves no change: the
            // typed amount only stands where it is larger.
            CashReceived = row.Amount;
        }
        if (row.HasGateway && Gateway is not null && row.Value > 0m)
        {
            await StartOnlineAsync(row, null);
        }
    }

    [RelayCommand]
    private void QuickCash(string amount) =>
        CashReceived = Parse.Money(decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture) is 0m ? CashPart
            : decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture));

    [RelayCommand]
    private void Confirm()
    {
        if (CanConfirm)
        {
            Complete();
            return;
        }
        Error = GatewayBlocks
            ? Stage is GatewayStage.NotConfirmed or GatewayStage.Unreachable
                ? "The online payment did not go through: try again, record it manually or pay another way."
                : "Wait for the online payment, or cancel it, before completing the bill."
            : Remaining != 0m ? $"Rs {Remaining:#,##0.00} is still unpaid."
            : AdvancePart > (Customer?.Advance ?? 0m) ? $"Only Rs {Customer?.Advance ?? 0m:#,##0.00} of advance is available."
            : WithoutReference is TenderRow missing
                ? $"Enter the {missing.Label} reference (the transaction ID or slip number): the shop needs it for every {missing.Label} payment."
            : BuyerProblem ?? (BuyerMissing
                ? $"Enter the buyer's name or mobile: walk-in bills of Rs {WalkIn.BuyerRequiredFrom:#,##0.##} or more need one."
                : "The cash handed over is less than the cash part.");
    }

    public IReadOnlyList<PaymentInput> Payments() =>
        Tenders.Where(t => t.Value > 0).Select(t => t.IsPaidOnline
            ? new PaymentInput(t.Tender, t.Intent!.Amount, null, null, t.Intent.Id)
            : new PaymentInput(t.Tender, t.Value, string.IsNullOrWhiteSpace(t.Reference) ? null : t.Reference.Trim(), t.Account.Id, null)).ToList();

    public decimal CashTendered => Parse.Decimal(CashReceived) ?? 0m;

    public ITillGateway? Gateway { get; }

    /// <summary>One id for this bill's payment attempts for the life of the dialog (CR-0012): a second
    /// amount paid the same way merges into the first request instead of opening a second.</summary>
    public Guid BillCommandId { get; init; }

    public Guid CounterId { get; init; }

    /// <summary>The open online payment changed (taken, cancelled, expired), so sticky drafts follow it.</summary>
    public Action<PaymentIntentDto?>? IntentChanged { get; init; }

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(4);

    /// <summary>Awaits the poll interval; a test injection hook (a real Task.Delay otherwise).</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = (t, ct) => Task.Delay(t, ct);

    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;

    public bool ShowsGateway => Stage != GatewayStage.None;

    public bool ShowsAskCustomer => Stage == GatewayStage.AskCustomer;

    public bool IsGatewayWaiting => Stage is GatewayStage.Starting or GatewayStage.Waiting;

    public bool ShowsGatewayPanel => Stage is not (GatewayStage.None or GatewayStage.Paid);

    public bool ShowsCashPanel => !ShowsGatewayPanel;

    public bool ShowsNotConfirmed => Stage == GatewayStage.NotConfirmed;

    public bool ShowsQr => Stage == GatewayStage.Waiting && QrImage is not null;

    public bool ShowsPhone => Stage == GatewayStage.Waiting && Intent is { QrPayload: null };

    /// <summary>Whether the waiting panel offers sending the request to the customer's phone instead:
    /// only while a QR is shown for an EasyPaisa or JazzCash payment (CR-0019).</summary>
    public bool ShowsPhoneOption =>
        ShowsQr && GatewayRow?.Tender is TenderDto.EasyPaisa or TenderDto.JazzCash;

    public bool CanRetryGateway => Stage is GatewayStage.NotConfirmed or GatewayStage.Unreachable;

    /// <summary>While the gateway panel holds the bill, the bill cannot be completed (CR-0017): every way
    /// of leaving it (Record manually, another way, Cancel) is a button of its own.</summary>
    public bool GatewayBlocks => Stage is GatewayStage.AskCustomer or GatewayStage.Starting or GatewayStage.Waiting
        or GatewayStage.NotConfirmed or GatewayStage.Unreachable or GatewayStage.Failed;

    /// <summary>Test mode, the word on the line at the till (CR-0005): demo QR pictures and staged
    /// wallet customers are not for a receipt, and a gateway says so before anything else does.</summary>
    public bool IsTestGateway => GatewayProviders.IsTest(Intent?.Provider ?? GatewayRow?.Gateway);

    public string GatewayProviderName => GatewayProviders.Name(Intent?.Provider ?? GatewayRow?.Gateway);

    public string GatewayTone => Stage switch
    {
        GatewayStage.Paid => "success",
        GatewayStage.Failed or GatewayStage.Unreachable => "danger",
        GatewayStage.NotConfirmed => "warning",
        _ => "info",
    };

    public string GatewayIcon => Stage switch
    {
        GatewayStage.Paid => "bi-check-circle-fill",
        GatewayStage.Failed => "bi-x-circle",
        GatewayStage.Unreachable => "bi-wifi-off",
        GatewayStage.NotConfirmed => "bi-exclamation-triangle",
        GatewayStage.AskCustomer => "bi-phone",
        _ => "bi-hourglass-split",
    };

    /// <summary>The payment still worth asking about: never a finished one.</summary>
    public PaymentIntentDto? OpenIntent => Intent is { } intent && !PaymentIntents.IsFinal(intent.Status) ? intent : null;

    [RelayCommand]
    private Task TakeOnlineAsync(TenderRow row)
    {
        if (row.Value <= 0)
        {
            row.Amount = Parse.Money(Math.Max(0m, Remaining));
        }
        if (GatewayProviders.AsksForPhone(row.Gateway))
        {
            // The customer's number is needed first (CR-0019), not guessed at.
            AskCustomer(row);
            return Task.CompletedTask;
        }
        return StartOnlineAsync(row, null);
    }

    /// <summary>The waiting panel's ask for the customer's mobile and the last digits of their CNIC
    /// (CR-0019), which are sent once and never kept.</summary>
    private void AskCustomer(TenderRow row)
    {
        if (Gateway is null || !row.HasGateway || row.Value <= 0
            || Stage is GatewayStage.Starting or GatewayStage.Waiting or GatewayStage.NotConfirmed)
        {
            return;
        }
        StopPolling();
        Error = null;
        GatewayRow = row;
        row.Intent = null;
        Intent = null;
        QrImage = null;
        Countdown = null;
        CustomerCnic = string.Empty;
        AskCustomerError = null;
        GatewayTitle = $"Send Rs {row.Value:#,##0.00} to the customer's {row.Label}";
        GatewayText = $"The customer approves it in {row.Label} on their phone. The CNIC digits are sent once, never kept.";
        Stage = GatewayStage.AskCustomer;
    }

    [RelayCommand]
    private async Task SendRequestAsync()
    {
        if (GatewayRow is not { } row || Stage != GatewayStage.AskCustomer)
        {
            return;
        }
        var digits = new string(CustomerCnic.Where(char.IsAsciiDigit).ToArray());
        AskCustomerError = string.IsNullOrWhiteSpace(CustomerPhone) ? "Type the customer's mobile number, e.g. 0300 1234567."
            : digits.Length != 6 ? $"Type the last {6} digits of the customer's CNIC."
            : null;
        if (AskCustomerError is not null)
        {
            return;
        }
        CustomerCnic = string.Empty;  // the digits are cleared from the form as the request leaves (CR-0019)
        await StartOnlineAsync(row, CustomerPhone, digits);
    }

    public async Task StartOnlineAsync(TenderRow row, string? customerPhone, string? customerCnic = null)
    {
        if (Gateway is null || !row.HasGateway || row.Value <= 0
            || Stage is GatewayStage.Starting or GatewayStage.Waiting or GatewayStage.NotConfirmed)
        {
            return;
        }
        if (GatewayProviders.AsksForPhone(row.Gateway) && (string.IsNullOrWhiteSpace(customerPhone) || string.IsNullOrWhiteSpace(customerCnic)))
        {
            AskCustomer(row);  // never send a blank
            return;
        }
        StopPolling();
        Error = null;
        GatewayRow = row;
        row.Intent = null;
        Intent = null;
        QrImage = null;
        Stage = GatewayStage.Starting;
        GatewayTitle = $"Starting the {row.Label} payment…";
        GatewayText = GatewayProviders.Name(row.Gateway);
        Countdown = null;
        var phone = string.IsNullOrWhiteSpace(customerPhone) ? null : customerPhone.Trim();
        var cnic = string.IsNullOrWhiteSpace(customerCnic) ? null : customerCnic.Trim();
        // An unanswered request is kept for its safe answer (CR-0013): the same payment, re-asked, not a second one.
        var request = _unanswered is { } last && last.Tender == row.Tender && last.Amount == row.Value && last.CustomerPhone == phone && (cnic is null || last.CustomerCnic == cnic)
            ? last : new CreatePaymentIntentRequest(Guid.NewGuid(), BillCommandId, CounterId, row.Tender, row.Value, row.Account.Id, phone, cnic);
        _unanswered = null;
        try
        {
            var intent = await Gateway.CreatePaymentIntentAsync(request);
            IntentChanged?.Invoke(intent);
            Show(intent);
            if (!PaymentIntents.IsFinal(intent.Status))
            {
                StartPolling(intent.Id);
            }
        }
        catch (ApiException e) when (e.Code == "gateway.unreachable")
        {
            // Open offline mode (CR-0011): the other rows are back to the counter, where the worker can
            // take the QR amount (another provider, or Record manually once the customer has paid).
            Stage = GatewayStage.Unreachable;
            GatewayTitle = "The online gateway cannot be reached";
            GatewayText = e.Message;
        }
        catch (ApiException e)
        {
            Stage = GatewayStage.Failed;
            GatewayTitle = "The payment could not be started";
            GatewayText = e.Message;
        }
        catch (StoreUnreachableException)
        {
            // The store PC's answer was lost: CreatedNew cannot be trusted, so keep the request for its
            // same-id retry by the plain button (CR-0013), which asks any provider about it.
            _unanswered = request;
            Stage = GatewayStage.Unreachable;
            GatewayTitle = "The store PC is not answering";
            GatewayText = "It may have started the payment. Try again asks about that same payment (never a second one); or take the payment the manual way (its reference) or another way.";
        }
    }

    /// <summary>Show an open payment this teller did not start: switching tills lets them watch (and
    /// cancel) instead of trying to start a second payment for the same bill (CR-0011).</summary>
    public void Resume(PaymentIntentDto intent)
    {
        if (Tenders.FirstOrDefault(t => t.Tender == intent.Tender) is not { } row)
        {
            return;
        }
        foreach (var other in Tenders.Where(t => t != row))
        {
            other.Amount = string.Empty;
        }
        row.Amount = Parse.Money(intent.Amount);
        GatewayRow = row;
        Show(intent);
        if (!PaymentIntents.IsFinal(intent.Status))
        {
            StartPolling(intent.Id);
        }
    }

    [RelayCommand]
    private async Task CancelOnlineAsync()
    {
        if (Gateway is null || OpenIntent is not { } intent)
        {
            return;
        }
        StopPolling();
        try
        {
            var answer = await Gateway.CancelPaymentIntentAsync(intent.Id);
            Show(answer);
            if (answer.Status == PaymentIntentStatusDto.Cancelled)
            {
                GatewayTitle = "Cancelled";
                GatewayText = "No money moved. Try again, record the payment the manual way, or pay another way.";
                IntentChanged?.Invoke(null);
            }
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            Stage = GatewayStage.NotConfirmed;
            GatewayTitle = "Cancel not confirmed";
            GatewayText = "The store PC did not answer the cancel. If the customer pays anyway, the payment is listed under Online payments for a manager.";
        }
    }

    [RelayCommand]
    private void KeepWaiting()
    {
        // A request the gateway CONFIRMED cancelled (late cancel, late payment) is not waited on: the sale
        // would hang there. The worker re-enters the amount to ask again (CR-0012).
        if (OpenIntent is { } intent)
        {
            Stage = GatewayStage.Waiting;
            StartPolling(intent.Id);
        }
    }

    /// <summary>Ask the customer's wallet instead for the QR tile this bill already shows (CR-0019).
    /// The pending QR request is cancelled first; a request still open, or already paid, is shown as
    /// it stands instead.</summary>
    [RelayCommand]
    private async Task SendToPhoneAsync()
    {
        if (Gateway is null || GatewayRow is not { } row || string.IsNullOrWhiteSpace(CustomerPhone))
        {
            return;
        }
        if (OpenIntent is { } open)
        {
            StopPolling();
            try
            {
                var answer = await Gateway.CancelPaymentIntentAsync(open.Id);
                if (!PaymentIntents.IsFinal(answer.Status) || answer.Status == PaymentIntentStatusDto.Paid)
                {
                    // Still open, or paid before the cancel got there: show it as it stands.
                    Show(answer);
                    if (!PaymentIntents.IsFinal(answer.Status))
                    {
                        StartPolling(answer.Id);
                    }
                    return;
                }
            }
            catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
            {
                GatewayText = "The QR request could not be cancelled, so nothing was sent to the phone.";
                StartPolling(open.Id);
                return;
            }
        }
        Stage = GatewayStage.None;
        await StartOnlineAsync(row, CustomerPhone);
    }

    [RelayCommand]
    private Task RetryOnlineAsync()
    {
        if (GatewayRow is not { } row)
        {
            return Task.CompletedTask;
        }
        if (_unanswered is { } last && last.Tender == row.Tender)
        {
            return StartOnlineAsync(row, last.CustomerPhone, last.CustomerCnic);
        }
        if (GatewayProviders.AsksForPhone(row.Gateway))
        {
            Stage = GatewayStage.None;
            AskCustomer(row);
            return Task.CompletedTask;
        }
        if (OpenIntent is null)
        {
            Stage = GatewayStage.None;  // declined, expired or cancelled: nothing is still open to be paid
        }
        return StartOnlineAsync(row, null);
    }

    [RelayCommand]
    private void RecordManually()
    {
        StopPolling();
        if (OpenIntent is not null)
        {
            return;  // an open payment is cancelled or finishes first
        }
        if (GatewayRow is { } row)
        {
            row.Intent = null;
        }
        Stage = GatewayStage.None;
        Intent = null;
        Recalculate();
    }

    [RelayCommand]
    private void PayAnotherWay()
    {
        StopPolling();
        if (GatewayRow is { } row)
        {
            row.Intent = null;
            row.Amount = string.Empty;
        }
        if (OpenIntent is null)
        {
            IntentChanged?.Invoke(null);
        }
        Stage = GatewayStage.None;
        Intent = null;
        GatewayRow = null;
        Recalculate();
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        if (OpenIntent is not null)
        {
            await CancelOnlineAsync();
            if (Stage == GatewayStage.Paid)
            {
                return;  // it finished before the cancel got there
            }
        }
        StopPolling();
        Cancel();
    }

    /// <summary>The window is closing: stop polling without touching the open payment (it stays visible
    /// to the next teller at this till).</summary>
    public void Stop() => StopPolling();

    private void StartPolling(Guid id)
    {
        StopPolling();
        var cts = _polling = new CancellationTokenSource();
        _ = PollAsync(id, cts.Token);
    }

    private void StopPolling()
    {
        _polling?.Cancel();
        _polling = null;
    }

    private async Task PollAsync(Guid id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && Gateway is not null)
        {
            try
            {
                await Delay(PollInterval, ct);
                var intent = await Gateway.PaymentIntentAsync(id);
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                Show(intent);
                if (PaymentIntents.IsFinal(intent.Status))
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (StoreUnreachableException)
            {
                GatewayText = "The store PC is not answering; still asking. The payment is safe: it is checked again when the store PC is back.";
            }
            catch (ApiException e)
            {
                GatewayText = e.Message;
            }
        }
    }

    private void Show(PaymentIntentDto intent)
    {
        Intent = intent;
        var row = GatewayRow ?? Tenders.FirstOrDefault(t => t.Tender == intent.Tender);
        GatewayRow = row;
        var seconds = (int)Math.Max(0, Math.Ceiling((intent.ExpiresAtUtc - UtcNow()).TotalSeconds));
        Countdown = PaymentIntents.IsFinal(intent.Status)
            ? null
            : seconds > 0
                ? $"{seconds / 60}:{seconds % 60:00} left"
                : "Time is up: waiting for the gateway's last word";
        switch (intent.Status)
        {
            case PaymentIntentStatusDto.Created or PaymentIntentStatusDto.AwaitingCustomer:
                QrImage = intent.QrPayload is { } payload ? QrOf(payload) : null;
                if (intent.FailureCode == "unknown")
                {
                    Countdown = null;
                    GatewayTitle = $"{GatewayProviders.ShortName(intent.Provider)}: not known whether the customer paid";
                    GatewayText = intent.Message ?? "Check the payment in the gateway's merchant portal before taking the money another way.";
                    Stage = GatewayStage.NotConfirmed;
                }
                else if (intent.CancelRequested)
                {
                    Countdown = null;
                    GatewayTitle = "Cancel not confirmed by the gateway";
                    GatewayText = (intent.Message ?? "The customer may still pay.") + " If they pay anyway, a manager sees it under Online payments.";
                    Stage = GatewayStage.NotConfirmed;
                }
                else
                {
                    GatewayTitle = intent.QrPayload is not null
                        ? $"Ask the customer to scan and pay Rs {intent.Amount:#,##0.00}"
                        : $"Sent to the customer's phone: Rs {intent.Amount:#,##0.00}";
                    GatewayText = !intent.GatewayReachable
                        ? "The store PC is not getting an answer from the gateway; still asking."
                        : (intent.Deeplink ?? "Waiting for the payment. It completes the bill by itself.");
                    Stage = intent.Status == PaymentIntentStatusDto.Created ? GatewayStage.Starting : GatewayStage.Waiting;
                }
                break;
            case PaymentIntentStatusDto.Paid:
                QrImage = null;
                if (row is not null)
                {
                    row.Amount = Parse.Money(intent.Amount);
                    row.Reference = intent.ProviderReference ?? string.Empty;
                    row.Intent = intent;
                }
                GatewayTitle = $"Paid Rs {intent.Amount:#,##0.00}";
                GatewayText = "Reference " + intent.ProviderReference + (intent.IsTest ? " (test gateway, no real money)" : string.Empty);
                IntentChanged?.Invoke(intent);
                Stage = GatewayStage.Paid;
                // The bill is completed the moment the gateway confirms, when nothing else is missing.
                Recalculate();
                if (CanConfirm)
                {
                    Confirm();
                }
                break;
            default:
                QrImage = null;
                var title = intent.Status switch
                {
                    PaymentIntentStatusDto.Failed when intent.FailureCode is "gateway_unreachable" => "The online gateway cannot be reached",
                    PaymentIntentStatusDto.Failed => "Declined",
                    PaymentIntentStatusDto.Expired => "Not paid in time",
                    PaymentIntentStatusDto.Cancelled when intent.FailureCode == "customer_cancelled" => "The customer cancelled",
                    PaymentIntentStatusDto.Cancelled => "Cancelled",
                    _ => PaymentIntents.Label(intent.Status),
                };
                GatewayTitle = title;
                GatewayText = (intent.Message ?? "No money moved.") + " Try again, record it the manual way, or pay another way.";
                IntentChanged?.Invoke(null);
                Stage = intent.FailureCode is "gateway_unreachable" ? GatewayStage.Unreachable : GatewayStage.NotConfirmed;
                break;
        }
    }

    /// <summary>Renders a provider's payload string as a QR tile, or null when it does not fit a
    /// QR version.</summary>
    private static BitmapSource? QrOf(string payload)
    {
        try
        {
            return ReceiptImages.From(QrCode.Encode(payload).ToImage(6, 2));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
