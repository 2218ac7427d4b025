/*
 * Supplies the display side of closed returns: row records for the returns list and for a return's
 * lines, shared wording for how goods went back into stock, and a detail page. The detail page
 * fetches one return by its id, renders its receipt as text, and exposes captions that all read
 * the loaded Return, so each change to Return re-announces them. Reprinting goes through the
 * approval flow and then reloads, so counts and fiscal status shown stay current.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One closed return as it reads in the list.</summary>
public sealed record ReturnListRow(ReturnSummaryDto Return, bool ManyDays)
{
    public Guid Id => Return.Id;
    public string Number => Return.Number;
    public string When => ManyDays ? Fmt.LocalTime(Return.PostedAtUtc)
        : Fmt.LocalTime(Return.PostedAtUtc)[^5..];

    /// <summary>
    /// A return with no SaleId shows "Without a bill" rather than a sale number.
    /// </summary>
    public string SaleNumber => Return.SaleId is null ? "Without a bill" : Return.SaleNumber;
    public string Customer => BidiText.Safe(Return.CustomerName);

    public string Refund => Fmt.Tender(Return.RefundTender);
    /// <summary>
    /// True only for the two tenders that refund into the customer's balances instead of paying
    /// money out.
    /// </summary>
    public bool ToAccount => Return.RefundTender is TenderDto.OnAccount or TenderDto.Advance;

    public string Restocked => ReturnWords.Restocked(Return.Restocked);
    /// <summary>
    /// Any restocked value other than "sellable" counts as damaged, so a partly damaged return is
    /// flagged too.
    /// </summary>
    public bool Damaged => Return.Restocked != "sellable";

    public decimal Total => Return.Total;
    public string By => Return.StaffName;
    public string Reason => Return.Reason;
}

/// <summary>Words both return screens use for a line's walk-in.</summary>
public static class ReturnWords
{
    /// <summary>
    /// Only "sellable" and "damaged" are matched exactly; any other value, including an unexpected
    /// one, reads as a mix.
    /// </summary>
    public static string Restocked(string restocked) => restocked switch
    {
        "sellable" => "Back on sale",
        "damaged" => "Kept as damaged",
        _ => "Some damaged",
    };

    /// <summary>
    /// Every state that is neither Sellable nor Damaged falls to "Kept aside".
    /// </summary>
    public static string State(StockStateDto state) => state switch
    {
        StockStateDto.Sellable => "Back on sale",
        StockStateDto.Damaged => "Damaged",
        _ => "Kept aside",
    };
}

/// <summary>One line of a return as it reads once it's been taken and is back in the system.</summary>
public sealed record ReturnedLineRow(ReturnLineDto Line, string? Place)
{
    public string Description => BidiText.Safe(Line.Description);
    public string Qty => Fmt.Qty(Line.Qty) + " " + Line.UnitCode;

    /// <remarks>Where the goods went, and how they're now marked.</remarks>
    public string Restocked => (Place is { Length: > 0 } ? Place + " · " : string.Empty) + ReturnWords.State(Line.RestockState);
    /// <summary>
    /// Kept-aside lines are flagged as damaged as well, since only Sellable clears this.
    /// </summary>
    public bool Damaged => Line.RestockState != StockStateDto.Sellable;

    public decimal Net => Line.Net;
    public decimal Tax => Line.Tax;
    /// <summary>
    /// Refund per line is net plus tax, for example 100.00 net and 18.00 tax give 118.00.
    /// </summary>
    public decimal Refund => Line.Net + Line.Tax;
}

public sealed partial class ReturnDetailViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly ReceiptPrinter _printer;
    private readonly TerminalSettings _settings;
    /// <summary>
    /// Fixed for the page's life; every load fetches this return afresh.
    /// </summary>
    private readonly Guid _returnId;

    [ObservableProperty]
    private ReturnDto? _return;

    [ObservableProperty]
    private IReadOnlyList<RenderedLine>? _receipt;

    public ReturnDetailViewModel(ShellViewModel shell, StoreApi api, Session session, ReceiptPrinter printer,
        TerminalSettings settings, Guid returnId) : base(shell)
    {
        _api = api;
        _session = session;
        _printer = printer;
        _settings = settings;
        _returnId = returnId;
        NavKey = "returns";
    }

    public override string Title => Return?.Number ?? "Return";
    public override string? Subtitle
    {
        get => Return is null ? null
            : Fmt.LocalTime(Return.PostedAtUtc) + " · " + (Return.SaleId is null ? "without a bill" : "against " + Return.SaleNumber);
    }

    public string? ApprovalText => Return?.Approval is { } a
        ? $"Approved by {a.ApprovedByName} with their PIN for {a.RequestedByName}." : null;

    /// <summary>
    /// A new list is built on each read, and every line carries the return's single LocationName as
    /// its place.
    /// </summary>
    public IReadOnlyList<ReturnedLineRow> Lines => Return?.Lines.Select(l => new ReturnedLineRow(l, Return.LocationName)).ToList() ?? [];

    public string TotalText => Rs(Return?.Total ?? 0m);
    /// <summary>
    /// A missing return or one with zero or negative tax gets the no-tax caption instead of a
    /// breakdown.
    /// </summary>
    public string TotalCaption => Return is null || Return.TaxTotal <= 0m
        ? "Nothing charged as tax" : $"{Rs(Return.NetTotal)} and tax {Rs(Return.TaxTotal)}";

    public string RefundText => Return is null ? string.Empty : Fmt.Tender(Return.RefundTender);
    /// <summary>
    /// Tenders not matched above name the money account when the return has one, otherwise they say
    /// the refund went back by the same route.
    /// </summary>
    public string RefundCaption => Return?.RefundTender switch
    {
        null => string.Empty,
        TenderDto.Cash => "Paid from the drawer",
        TenderDto.OnAccount => "Taken off the customer's khata",
        TenderDto.Advance => "Put back on the customer's advance",
        _ => Return?.RefundMoneyAccount is { } account ? $"Paid back out of {account}" : "Paid back by the same route",
    };

    public string CustomerText => Return?.CustomerName is { Length: > 0 } name ? BidiText.Safe(name) : "Walk-in customer";

    public string PlaceText => Return?.LocationName ?? "Shop floor";

    /// <summary>
    /// With no return, or no line outside Sellable, this reads "Back on sale"; all lines outside
    /// Sellable read fully damaged, anything between reads as partly damaged.
    /// </summary>
    public string PlaceCaption => Return is not { } r || !r.Lines.Any(l => l.RestockState != StockStateDto.Sellable)
        ? "Back on sale"
        : r.Lines.All(l => l.RestockState != StockStateDto.Sellable)
            ? "Kept as damaged, not for sale"
            : "Some kept as damaged";

    public string ReprintText => Return switch
    {
        null or { ReprintCount: 0 } => "The receipt has not been printed again",
        { ReprintCount: 1 } => "The receipt was printed again once (marked DUPLICATE)",
        { ReprintCount: var n } => $"The receipt was printed again {n} times",
    };

    // Latest fiscal decision for the credit note, when one exists, so the rejected/unknown cases can
    // point at Sync & FBR without an operator having to guess which return they were looking at.
    public bool HasFbr => Return?.Fbr is not null;
    /// <summary>
    /// Arms are tried in order, so an accepted note with an invoice number shows it, and any status
    /// not listed, such as one still waiting, falls to the last message.
    /// </summary>
    public string FbrText => Return?.Fbr switch
    {
        null => string.Empty,
        { Status: "accepted" } f and { InvoiceNumber.Length: > 0 } => "Credit note with FBR: " + f.InvoiceNumber,
        { Status: "accepted" } => "Credit note with FBR",
        { Status: "rejected" } or { Status: "correction_required" } => "FBR refused the credit note. See Sync & FBR.",
        { Status: "unknown_outcome" } => "FBR's answer was lost. Check FBR's records on the Sync & FBR page.",
        _ => "FBR does not have the credit note yet. PriveLio keeps sending it.",
    };
    /// <summary>
    /// Statuses not listed, and a missing decision, give the warning tone.
    /// </summary>
    public string FbrTone => Return?.Fbr?.Status switch
    {
        "accepted" => "success",
        "rejected" or "correction_required" or "unknown_outcome" => "danger",
        _ => "warning"
    };

    public bool CanReprint => true;

    /// <summary>
    /// The page's captions are computed from Return, so without these notifications the view would
    /// keep old text; the names are strings and must be kept in step with the properties.
    /// </summary>
    partial void OnReturnChanged(ReturnDto? value)
    {
        foreach (var name in new[] { "Title", "Subtitle", "Lines", "TotalText", "TotalCaption", "RefundText", "RefundCaption",
                     "CustomerText", "PlaceText", "PlaceCaption", "ReprintText", "HasFbr", "FbrText", "FbrTone", "HasBill", "ApprovalText" })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Return is assigned before the receipt is rendered because rendering reads it, and the text
    /// is laid out at the session's receipt column width.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        Return = await _api.ReturnAsync(_returnId);
        Receipt = TextReceiptRenderer.Render(_session.WithLogo(ReceiptBuilder.ForReturn(Return, _session.PrintStore, 0)), _session.ReceiptColumns);
    });

    private static string Rs(decimal amount) => "Rs " + Fmt.Money(amount);

    /// <summary>
    /// Reloading when the page comes back picks up reprints or fiscal updates made elsewhere.
    /// </summary>
    public override Task ShownAgainAsync() => LoadAsync();

    [RelayCommand]
    private async Task ReprintAsync()
    {
        if (Return is null) return;
        // With no printer configured the on-screen receipt stands in and nothing is sent.
        if (!_settings.HasPrinter)
        {
            Shell.Notify("No receipt printer is set up on this PC; the receipt is shown on screen.", ToastKind.Info,
                "Set one up under Settings › Printers on this PC.");
            return;
        }
        // A reload follows only when RunAsync reports success, which refreshes ReprintCount; a
        // null result from the approval flow shows no toast.
        if (await RunAsync(async () =>
        {
            var result = await Reprint.WithApprovalAsync(
                Shell, _api, "sale_return", Return.Id, Return.Number,
                approval => _printer.PrintReturnAsync(Return, approval));
            if (result is not null) Shell.Notify(result.Message, result.Printed ? ToastKind.Success : ToastKind.Warning);
        }))
            await LoadAsync();
    }

    /// <remarks>A return without a bill has no sale to open, so this does nothing for it.</remarks>
    [RelayCommand]
    private Task OpenBillAsync() => Return?.SaleId is { } sale
        ? Shell.OpenAsync(new SaleDetailViewModel(Shell, _api, _session, _printer, _settings, sale))
        : Task.CompletedTask;
}
