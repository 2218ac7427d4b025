/*
 * Shows one posted bill and lets the cashier act on it: return items, void, reprint, save or print
 * the A4 invoice, resend to FBR, and open the customer. LoadAsync fetches the bill into Sale and
 * renders Receipt from it. Every read-only display property is worked out from Sale, and setting
 * Sale raises change notices for them. Each action command ends by calling LoadAsync again when it
 * succeeds, so the page redraws from the server's copy. The void command keeps its request id,
 * reason and gateway reference in fields across attempts.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Everything that happened on one posted bill.</summary>
/// <remarks>
/// The payments show how it was settled, the bill can be printed
/// again (marked DUPLICATE), and a bill from today with nothing
/// returned against it can be voided, which puts the stock back and
/// pays any cash back from the drawer.
/// </remarks>
public sealed partial class SaleDetailViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly ReceiptPrinter _printer;
    private readonly TerminalSettings _settings;
    /// <summary>
    /// The only key used to fetch the bill; Sale is replaced on each load but this id never
    /// changes.
    /// </summary>
    private readonly Guid _saleId;

    /// <summary>
    /// Setting this raises PropertyChanged for every property listed, so the view refreshes them
    /// all after a load. A new property worked out from Sale must be added to this list, or it will
    /// show stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Title),
        nameof(Subtitle),
        nameof(Lines),
        nameof(Payments),
        nameof(Returns),
        nameof(CustomerText),
        nameof(HasCustomer),
        nameof(BuyerText),
        nameof(BuyerPhoneText),
        nameof(PriceTierText),
        nameof(TotalText),
        nameof(TotalCaption),
        nameof(DiscountText),
        nameof(DiscountCaption),
        nameof(KhataText),
        nameof(KhataCaption),
        nameof(ReturnedText),
        nameof(ReturnedCaption),
        nameof(ChangeText),
        nameof(ReprintText),
        nameof(HasFbr),
        nameof(FbrText),
        nameof(FbrTone),
        nameof(FbrEnvironment),
        nameof(CanReturn),
        nameof(CanSendToFbr),
        nameof(IsVoided),
        nameof(VoidedTitle),
        nameof(VoidedText),
        nameof(CanVoid),
        nameof(ApprovalText),
        nameof(KhataNoteText),
        nameof(SettledLines),
        nameof(HasSettlements))]
    private SaleDto? _sale;

    /// <summary>Kept across retries of the same void so it is never applied twice.</summary>
    private Guid? _voidCommand;
    /// <summary>
    /// Paired with _voidCommand: a new attempt reuses that id only while both this and the gateway
    /// reference match what the cashier enters again.
    /// </summary>
    private string? _voidReason;
    private string? _voidGatewayReference;

    /// <summary>The bill as printed.</summary>
    [ObservableProperty]
    private IReadOnlyList<RenderedLine>? _receipt;

    /// <summary>
    /// Only stores its dependencies and sets the nav key; nothing loads until LoadAsync runs.
    /// </summary>
    public SaleDetailViewModel(
        ShellViewModel shell,
        StoreApi api,
        Session session,
        ReceiptPrinter printer,
        TerminalSettings settings,
        Guid saleId)
        : base(shell)
    {
        _api = api;
        _session = session;
        _printer = printer;
        _settings = settings;
        _saleId = saleId;
        // Keeps the "sales" navigation entry highlighted while a bill is open.
        NavKey = "sales";
    }

    public override string Title => Sale?.Number ?? "Bill";

    /// <summary>
    /// For example, "&lt;local time&gt; · &lt;counter code&gt; · &lt;staff name&gt;"; it is null
    /// until the bill has loaded.
    /// </summary>
    public override string? Subtitle =>
        Sale is { } s
            ? $"{Fmt.LocalTime(s.PostedAtUtc)} · {s.CounterCode} · {s.StaffName}"
            : null;

    /// <summary>
    /// Each line row is told whether the store wants Urdu on pages, so a change to that store
    /// setting shows up on the next load.
    /// </summary>
    public IReadOnlyList<BillLineRow> Lines =>
        Sale?.Lines.Select(l => new BillLineRow(l, _session.Store.Display?.UrduOnPages == true)).ToList()
        ?? [];

    /// <summary>
    /// The "simulator" provider gets its own wording so a test payment is never shown as real
    /// money; a null provider means the payment did not go through a gateway.
    /// </summary>
    public IReadOnlyList<PaidRow> Payments => Sale?.Payments.Select(p => new PaidRow(
            Fmt.Tender(p.Tender),
            p.Amount,
            p.Reference,
            p.MoneyAccount,
            p.GatewayProvider is null
                ? null
                : p.GatewayProvider == "simulator"
                    ? "Paid online through the test gateway (no real money)"
                    : $"Paid online through {GatewayProviders.Name(p.GatewayProvider)}"))
            .ToList() ?? [];

    /// <summary>Returns registered against this bill (newest first).</summary>
    public IReadOnlyList<ReturnSummaryDto> Returns => Sale?.Returns ?? Array.Empty<ReturnSummaryDto>();

    /// <summary>Whether the bill has been voided (taken back) and stamped VOIDED.</summary>
    public bool IsVoided => Sale?.Void != null;

    public string VoidedTitle =>
        Sale?.Void is { } v ? $"VOIDED {Fmt.LocalTime(v.VoidedAtUtc)} by {v.VoidedBy}" : string.Empty;

    /// <summary>
    /// The FBR part is added only when the void has its own FBR record. An accepted credit note
    /// without an invoice number falls through to the "waiting" wording.
    /// </summary>
    public string VoidedText =>
        Sale?.Void is { } v
            ? $"Reason: {v.Reason}. Stock went back and the money was paid back{(v.CashRefunded > 0 ? $" (Rs {Fmt.Money(v.CashRefunded)} in cash from a drawer)" : string.Empty)}." +
              (v.Fbr is null
                  ? string.Empty
                  : v.Fbr.Status switch
                  {
                      "accepted" when !string.IsNullOrEmpty(v.Fbr.InvoiceNumber) => $" FBR credit note {v.Fbr.InvoiceNumber}.",
                      "rejected" or "correction_required" or "unknown_outcome" =>
                          " FBR's credit note needs attention on the Sync & FBR page.",
                      _ => " FBR's credit note is waiting to be sent.",
                  })
            : string.Empty;

    /// <summary>Whether the bill qualifies to be voided today (permission, no returns, same business day).</summary>
    public bool CanVoid =>
        _session.Can("sale.void")
        && Sale is { } s
        && s.Void is null
        && s.ReturnedTotal == 0
        && s.BusinessDate == _session.Store.BusinessDate
        && (s.Returns?.Count ?? 0) == 0;

    /// <summary>The bill's customer, when the cashier chose one to put it against.</summary>
    public bool HasCustomer => Sale?.CustomerId is not null;
    /// <summary>
    /// BidiText.Safe is applied to customer and buyer names wherever they are shown.
    /// </summary>
    public string CustomerText => Sale is { } s ? BidiText.Safe(s.CustomerName) : string.Empty;

    /// <summary>The buyer recorded on the bill, when the cashier entered a name.</summary>
    public string? BuyerText
    {
        get
        {
            string? name = Sale?.BuyerName;
            // An empty name is treated like a missing one, so the buyer row is hidden in both
            // cases.
            return string.IsNullOrEmpty(name) ? null : BidiText.Safe(name);
        }
    }

    /// <summary>The buyer's phone, when entered.</summary>
    public string? BuyerPhoneText => Sale?.BuyerPhone;

    public string? PriceTierText =>
        Sale?.PriceTier == PriceTierDto.Wholesale ? "Wholesale" : null;

    public string TotalText => Rs(Sale?.Total ?? 0);

    /// <summary>
    /// For example, 3 lines, tax 120 and rounding -0.50 give "3 lines · tax Rs 120.00 · rounding
    /// -0.50". Zero tax, zero rounding and a zero FBR fee are left out.
    /// </summary>
    public string TotalCaption => Sale is { } s
        ? $"{s.Lines.Count} {(s.Lines.Count == 1 ? "line" : "lines")}" +
          (s.TaxTotal > 0 ? $" · tax {Rs(s.TaxTotal)}" : string.Empty) +
          (s.Rounding != 0 ? $" · rounding {Fmt.Money(s.Rounding)}" : string.Empty) +
          (s.PosFee > 0 ? $" · FBR fee {Rs(s.PosFee)}" : string.Empty)
        : string.Empty;

    public string DiscountText => Rs(Sale?.DiscountTotal ?? 0);

    /// <summary>
    /// Compares the discount with the gross total at list prices; a zero discount shows "No
    /// discount".
    /// </summary>
    public string DiscountCaption => Sale is { DiscountTotal: > 0 } s
        ? $"Off {Rs(s.GrossTotal)} at list prices"
        : "No discount";

    /// <summary>The part of the total that went onto the customer's khata.</summary>
    public string KhataText => Rs(Sale?.OnAccountAmount ?? 0);

    /// <summary>
    /// A null KhataDue means the server gave no remaining balance, so only the account name is
    /// shown. A due of 1500 gives "Rs 1,500.00 still due · &lt;customer&gt;", and 0 gives
    /// "Settled".
    /// </summary>
    public string KhataCaption => Sale is { OnAccountAmount: > 0 } s
        ? s.KhataDue is { } due
            ? due == 0 ? $"Settled · {CustomerText}" : $"Rs {due:#,##0.00} still due · {CustomerText}"
            : $"On {CustomerText}'s account"
        : "Paid in full";

    /// <summary>The waiver, PIN and limit behind a bill put onto the khata.</summary>
    public string? KhataNoteText => Sale?.Khata is { } h
        ? (h.How == "approved"
              ? $"Put on khata with {h.By}'s approval (their PIN)"
              : $"Put on khata after the warning, confirmed by {h.By}") +
          (h.OverLimitBy is { } over ? $": Rs {over:#,##0.00} over the limit of Rs {h.Limit:#,##0.00}" : string.Empty) +
          (h.OverdueDays is { } days ? $"{(h.OverLimitBy is { } ? ";" : ":")} the oldest unpaid bill was {days} days old" : string.Empty) + "."
        : null;

    /// <summary>Statements and older dues paid through this bill, when the panel was used.</summary>
    public IReadOnlyList<string> SettledLines =>
        (Sale?.Settlements ?? Array.Empty<SettlementDto>()).Select(s =>
            $"{(s.SourceType == "paid_with_bill" ? "Paid with the bill" : s.DocumentNumber)} · {s.Date:dd-MM-yyyy} · Rs {s.Amount:#,##0.00}" +
            (s.Chosen ? " (chosen for this bill)" : string.Empty)).ToList();

    /// <summary>
    /// Builds the whole SettledLines list just to count it; an empty or null settlements list gives
    /// false.
    /// </summary>
    public bool HasSettlements => SettledLines.Count > 0;

    public string ReturnedText => Rs(Sale?.ReturnedTotal ?? 0);

    /// <summary>
    /// Counts the Returns list, not ReturnedTotal, so the caption and the amount come from
    /// different fields.
    /// </summary>
    public string ReturnedCaption => Returns.Count switch
    {
        0 => "Nothing returned",
        1 => "1 return",
        var n => $"{n} returns",
    };

    public string ChangeText => Sale is { ChangeGiven: > 0 } s
        ? $"Cash handed over {Rs(s.CashTendered)}, change {Rs(s.ChangeGiven)}"
        : string.Empty;

    /// <summary>
    /// A null count (no bill yet) and zero read the same; 2 or more use the "each marked DUPLICATE"
    /// wording.
    /// </summary>
    public string ReprintText => Sale?.ReprintCount switch
    {
        0 => "Not printed again",
        1 => "Printed again once (marked DUPLICATE)",
        null => "Not printed again",
        var n => $"Printed again {n} times (each marked DUPLICATE)",
    };

    public bool HasFbr => Sale?.Fbr is not null;

    /// <summary>
    /// "rejected" and "correction_required" get the same advice. Any status not named here,
    /// including a pending one, reads as waiting to be sent.
    /// </summary>
    public string FbrText => Sale?.Fbr is not { } fbr
        ? string.Empty
        : fbr.Status switch
        {
            "accepted" when !string.IsNullOrEmpty(fbr.InvoiceNumber) =>
                $"FBR invoice number {fbr.InvoiceNumber}",
            "accepted" => "With FBR",
            "rejected" => "FBR refused this invoice. Check the item's tax details, then send it again.",
            "correction_required" => "FBR refused this invoice. Check the item's tax details, then send it again.",
            "unknown_outcome" => "FBR's answer was lost. Check FBR's records on the Sync & FBR page before sending again.",
            "submitting" => "Being sent to FBR now.",
            "cancelled" => "Never sent to FBR: the bill was voided before FBR had it.",
            _ => "FBR does not have this invoice yet. PriveLio keeps sending it; you can send it now.",
        };

    /// <summary>
    /// Keeps the colour in step with FbrText: accepted is success, the three problem states are
    /// danger, cancelled is muted, and anything else is warning.
    /// </summary>
    public string FbrTone => Sale?.Fbr?.Status switch
    {
        "accepted" => "success",
        "rejected" or "correction_required" or "unknown_outcome" => "danger",
        "cancelled" => "muted",
        _ => "warning",
    };

    /// <summary>"FBR POS" or, on a sandbox terminal, saying so plainly.</summary>
    public string FbrEnvironment => Sale?.Fbr?.Environment == "sandbox"
        ? "FBR sandbox (testing)"
        : "FBR POS";

    /// <summary>
    /// Either the return or the post permission is enough. A voided bill can never be returned, and
    /// at least one line must still have returnable base quantity.
    /// </summary>
    public bool CanReturn =>
        (_session.Can("sale.return") || _session.Can("sale.post"))
        && Sale is { Void: null } s
        && s.Lines.Any(l => l.ReturnableBaseQty > 0);

    /// <summary>
    /// Reprint is always offered; the approval step inside ReprintAsync decides whether it goes
    /// ahead.
    /// </summary>
    public bool CanReprint => true;

    /// <summary>The bill's manager approval, when one was given.</summary>
    public string? ApprovalText => Sale?.Approval is { } a
        ? $"Approved by {a.ApprovedByName} with their PIN for {a.RequestedByName}: {string.Join(", ", a.Permissions.Select(ManagerApproval.Words))}."
        : null;

    /// <summary>Whether the bill's FBR invoice can be sent again by hand.</summary>
    public bool CanSendToFbr =>
        _session.Can("store.configure")
        && Sale?.Fbr is
        {
            // A manual send is allowed only from states where FBR has neither taken the invoice
            // nor might have it. An unknown outcome must be checked first, so it is excluded. A
            // bill with no FBR record gives false.
            Status: not "accepted"
                and not "unknown_outcome"
                and not "submitting"
                and not "cancelled",
        };

    public override async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            Sale = await _api.SaleAsync(_saleId);
            // The receipt is rendered after Sale is set, from the same freshly fetched bill. It is
            // shaped to the session's receipt column count and includes the store logo.
            Receipt = TextReceiptRenderer.Render(
                _session.WithLogo(ReceiptBuilder.ForSale(Sale, _session.PrintStore, 0)),
                _session.ReceiptColumns);
        });
    }

    /// <summary>
    /// Coming back to this page always fetches the bill again, so changes made on other pages show
    /// up.
    /// </summary>
    public override Task ShownAgainAsync() => LoadAsync();

    [RelayCommand]
    private async Task ReturnItemsAsync()
    {
        if (Sale is null)
        {
            return;
        }

        // Reloads only when the return flow returns a result; a cancelled flow leaves the page as
        // it is.
        if (await ReturnFlow.RunAsync(Shell, _api, _session, _printer, _settings, Sale) is not null)
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task VoidAsync()
    {
        // Copied to a local so every dialog and the request below work on the same bill, even if
        // Sale changes while a dialog is open.
        var sale = Sale;
        // CanVoid is checked again here because the command can run even if the button's state is
        // stale.
        if (sale is null || !CanVoid)
        {
            return;
        }

        var reason = new ReasonDialogViewModel(
            title: "Void " + sale.Number,
            message: "Only today's bills with nothing returned can be voided. The bill stays on record, marked VOIDED; later corrections are returns.",
            confirmText: "Continue",
            placeholder: "e.g. wrong items, customer changed their mind");
        if (!await Shell.ShowDialogAsync(reason))
        {
            return;
        }

        // Online money must be refunded in the gateway's own portal
        // (PriveLio never sends a refund).
        var gatewayPayments = sale.Payments.Where(p => p.GatewayProvider is not null).ToList();
        string? gatewayReference = null;
        // Any payment made through a gateway means a refund reference dialog; cancelling it stops
        // the whole void.
        if (gatewayPayments.Count > 0)
        {
            // The total covers every gateway payment, but the provider name is taken from the
            // first one only.
            var refundNote = new ReasonDialogViewModel(
                "Refund made outside PriveLio",
                $"Rs {Fmt.Money(gatewayPayments.Sum(p => p.Amount))} of this bill was paid through " +
                $"{PriveLio.Contracts.V1.GatewayProviders.Name(gatewayPayments[0].GatewayProvider!)}. Refund it in the gateway's " +
                "merchant portal (PriveLio does not send refunds), then enter that refund's reference.",
                "Continue",
                placeholder: "Refund reference");
            if (!await Shell.ShowDialogAsync(refundNote))
            {
                return;
            }

            gatewayReference = refundNote.Reason.Trim();
        }

        // Adds up every cash payment. For example, cash of 500 and cash of 200 give 700, and the
        // confirmation says Rs 700.00 comes back from the drawer.
        var cash = sale.Payments.Where(p => p.Tender == TenderDto.Cash).Sum(p => p.Amount);
        // Each effect that applies to this bill's payments is added to the list, and all of them
        // are joined into one confirmation message below.
        var effects = new List<string> { "Everything on the bill goes back to stock." };
        if (cash > 0)
        {
            effects.Add($"Rs {Fmt.Money(cash)} in cash is paid back from the drawer.");
        }

        if (sale.OnAccountAmount > 0)
        {
            effects.Add($"Rs {Fmt.Money(sale.OnAccountAmount)} comes off {CustomerText}'s khata.");
        }

        if (sale.Payments.Any(p => p.Tender == TenderDto.Advance))
        {
            effects.Add("What the advance paid goes back onto it.");
        }

        // Only non-gateway card, bank and wallet payments are named here, since gateway money was
        // handled by the refund reference step above.
        if (sale.Payments.Any(p => p.Tender
                is TenderDto.Card or TenderDto.BankTransfer or TenderDto.EasyPaisa or TenderDto.JazzCash
                && p.GatewayProvider is null))
        {
            effects.Add("Card, bank and wallet payments are reversed in the books; pay those back the same way.");
        }

        if (gatewayReference is not null)
        {
            effects.Add($"The online payment is recorded as refunded outside PriveLio (reference {gatewayReference}).");
        }

        if (sale.Fbr is { } fbr)
        {
            // These three statuses mean FBR has, or may have, the invoice, so a credit note
            // follows. Any other status means the invoice is dropped.
            effects.Add(fbr.Status is "accepted" or "submitting" or "unknown_outcome"
                ? "FBR gets a credit note that cancels the invoice."
                : "FBR does not have this invoice, so it is never sent.");
        }

        var confirm = new ConfirmDialogViewModel(
            $"Void {sale.Number} for Rs {Fmt.Money(sale.Total)}?",
            string.Join(" ", effects),
            "Void the bill");
        if (!await Shell.ShowDialogAsync(confirm))
        {
            return;
        }

        // A new request id is made only when the reason or gateway reference differs from the last
        // attempt. Retrying after a failure with the same inputs sends the same id, so the server
        // can tell it is the same void.
        if (_voidReason != reason.Reason.Trim() || _voidGatewayReference != gatewayReference)
        {
            _voidCommand = Guid.NewGuid();
            _voidReason = reason.Reason.Trim();
            _voidGatewayReference = gatewayReference;
        }

        SaleDto? voided = null;
        // If the call fails, the id, reason and reference are kept so a retry reuses them; they
        // are cleared only after success.
        var ok = await RunAsync(async () =>
        {
            voided = await _api.VoidSaleAsync(sale.Id, new VoidSaleRequest(
                _voidCommand!.Value, _voidReason!, _session.Counter?.Id, _voidGatewayReference));
        });

        if (ok)
        {
            _voidCommand = null;
            _voidReason = null;
            _voidGatewayReference = null;
            // The cash figure comes from the voided bill the server returned, not from the local
            // total worked out above.
            Shell.Notify(
                voided!.Number + " voided." +
                (voided.Void is { CashRefunded: > 0 } v ? " Pay back Rs " + Fmt.Money(v.CashRefunded) + " in cash." : string.Empty),
                ToastKind.Success);
            // The shell status is refreshed before reloading, since the void changes stock, the
            // drawer and FBR state.
            await Shell.RefreshStatusAsync();
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task ReprintAsync()
    {
        if (Sale is null)
        {
            return;
        }

        // A reprint goes through the approval step first.
        if (await RunAsync(async () =>
        {
            // The print callback gets the approval id from the approval step and passes it on to
            // the printer.
            var result = await Reprint.WithApprovalAsync(Shell, _api, "sale", Sale.Id, Sale.Number,
                approval => _printer.PrintSaleAsync(Sale, approvalId: approval));
            // A null result means nothing is reported; otherwise Printed picks a success or info
            // toast.
            if (result is not null)
            {
                Shell.Notify(result.Message, result.Printed ? ToastKind.Success : ToastKind.Info);
            }
        }))
        {
            // Reloads only when RunAsync reports success, so the reprint count shown is up to
            // date.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Saves the bill's A4 invoice, as the server renders it, to a PDF
    /// file the cashier chooses, then opens it.
    /// </summary>
    [RelayCommand]
    private async Task SavePdfAsync()
    {
        if (Sale is null)
        {
            return;
        }

        // The suggested file name is built from the bill number through ReportFiles.FileName.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = ReportFiles.FileName(Sale.Number) + ".pdf",
            Filter = "PDF document|*.pdf",
        };
        // ShowDialog returns a nullable bool, so anything other than true, such as a cancelled
        // dialog, stops here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The server renders the invoice; this terminal only saves and opens it.
            var bytes = await _api.SaleInvoicePdfAsync(Sale.Id);
            // Overwrites the chosen file; SaveFileDialog has already asked about overwriting an
            // existing one.
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            // UseShellExecute hands the file to whatever program the system uses for PDFs.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        });
    }

    /// <summary>Whether this terminal is set up to print A4 in one click.</summary>
    public bool HasA4Printer => !string.IsNullOrEmpty(_session.Printing?.A4PrinterName);

    /// <summary>Prints this bill's A4 invoice on the terminal's page printer.</summary>
    [RelayCommand]
    private async Task PrintA4Async()
    {
        // Copied to a local so the async print works on the bill as it was when the command
        // started.
        var sale = Sale;
        if (sale is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Failures come back as a message with printed set to false and are shown as an error
            // toast.
            var (printed, message) = await ReportFiles.PrintInvoiceAsync(sale, _session.PrintStore, _session.Logo?.Png, _session.Printing);
            Shell.Notify(message, printed ? ToastKind.Success : ToastKind.Error);
        });
    }

    [RelayCommand]
    private async Task SendToFbrAsync()
    {
        if (Sale?.Fbr is not { } fbr)
        {
            return;
        }

        FiscalDocumentDto? sent = null;
        // Sends by the fiscal document's id, not the sale id, and RunAsync's result decides
        // whether the rest runs.
        var ok = await RunAsync(async () => sent = await _api.SendFiscalNowAsync(fbr.DocumentId));
        if (ok)
        {
            // An accepted answer shows FBR's provider reference; any other status shows the last
            // message from the send.
            Shell.Notify(sent!.Status == "accepted"
                    ? Sale!.Number + " is with FBR: " + sent.ProviderReference + "."
                    : Sale!.Number + ": " + sent.LastMessage,
                sent.Status == "accepted" ? ToastKind.Success : ToastKind.Error);
            await Shell.RefreshStatusAsync();
            await LoadAsync();
        }
    }

    /// <summary>Opens the bill's customer on the khata page.</summary>
    [RelayCommand]
    private async Task OpenCustomerAsync()
    {
        if (Sale?.CustomerId is not { } customerId)
        {
            return;
        }

        // Navigates first and then looks for the customer in the khata page's list. If that page
        // isn't current, or the customer isn't in its list, nothing is selected.
        await Shell.NavigateAsync("khata");
        if (Shell.Page is CustomersViewModel customers)
        {
            var customer = customers.Customers.FirstOrDefault(c => c.Id == customerId);
            if (customer is not null)
            {
                customers.Selected = customer;
            }
        }
    }

    /// <summary>Opens a return of this bill.</summary>
    [RelayCommand]
    private Task OpenReturnAsync(ReturnSummaryDto ret)
    {
        // Opens the return as its own page, handing over the same services this page uses.
        return Shell.OpenAsync(new ReturnDetailViewModel(Shell, _api, _session, _printer, _settings, ret.Id));
    }

    /// <summary>
    /// Adds the "Rs " prefix used by the amount texts; the captions build some amounts with their
    /// own format strings.
    /// </summary>
    private static string Rs(decimal amount) => "Rs " + Fmt.Money(amount);
}
