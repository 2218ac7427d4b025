using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Return / Void against a past sale, qty-driven, no preselected lines: cashier's job is to
/// find the actual lines they're returning, not to confirm a list they already gave us.
/// </summary>
public sealed partial class ReturnDialogViewModel(
    StoreApi api,
    SaleDto sale,
    Guid sessionId,
    Func<PostReturnRequest, Task<Guid?>>? approver
) : DialogViewModel
{
    private readonly StoreApi _api = api;
    private readonly SaleDto _sale = sale;
    private readonly Guid _commandId = Guid.NewGuid();
    private readonly Guid _sessionId = sessionId;
    private readonly Func<PostReturnRequest, Task<Guid?>>? _approver = approver;

    public ReturnDialogViewModel(StoreApi api, SaleDto sale, IReadOnlyList<ReturnRow> rows, Guid counterId,
        Func<PostReturnRequest, Task<Guid?>>? approver, StoreInfoDto store) : this(api, sale, counterId, approver)
    {
        Rows = rows;
        Account = new MoneyAccountChoice(store);
        RefundTenders = sale.Payments.Select(p => p.Tender).Prepend(TenderDto.Cash).Distinct().ToList();
        RefundTender = RefundTenders[0];
        Account.For(RefundTender, sale.Payments.FirstOrDefault(p => p.Tender == RefundTender)?.MoneyAccountId);
    }

    public MoneyAccountChoice Account { get; }

    public IReadOnlyList<ReturnRow> Rows { get; }

    /// <summary>
    /// Tender-agnostic: a card sale's return is still refunded in cash or a cheque (PriveLio
    /// never sends a card refund — the customer's card isn't held). Cash and Cheque only, not
    /// digital ones — a wallet/bank-transfer/gateway refund comes back to a specific account
    /// this workflow doesn't yet pick (see `Sale.Void`'s matching doc comment). The sale's own
    /// tender is still listed (it's usually what the refund is for) so this doesn't silently
    /// drop it when it's Cheque.
    /// </summary>
    public IReadOnlyList<TenderDto> RefundTenders { get; }

    [ObservableProperty] private string? _refundReference;
    [ObservableProperty] private TenderDto _refundTender;
    [ObservableProperty] private string? _reason;

    /// <summary>
    /// Gateway-refund guard (`PLAN-gateway-payments.md`'s "Returning a gateway sale — don't
    /// trust the server to notice"): the original payment's provider, if the refund tender
    /// chosen here is the one the customer actually paid through. `null` unless a gateway
    /// payment's tender matches the selected refund tender — a plain cash/cheque refund of a
    /// gateway sale isn't routed back through the gateway's merchant portal.
    /// </summary>
    private SalePaymentDto? GatewayPaid => _sale.Payments.FirstOrDefault(p =>
        p.Tender == RefundTender && p.GatewayProvider is not null);

    public bool ShowsRefundReference => GatewayPaid is not null;

    public string? RefundReferenceNote => GatewayPaid is { } paid
        ? $"Paid through {GatewayProviders.Name(paid.GatewayProvider!)} (ref {paid.Reference}). "
          + "Refund it in the gateway's merchant portal — PriveLio does not send refunds — "
          + "and enter that refund's reference."
        : null;

    partial void OnRefundTenderChanged(TenderDto value)
    {
        // Re-key by both tender and original account; a gateway overlay must not make a
        // bank-transfer refund reuse a wallet account with the same tender type.
        Account.For(value, _sale.Payments.FirstOrDefault(p => p.Tender == value)?.MoneyAccountId);
        OnPropertyChanged(nameof(ShowsRefundReference));
        OnPropertyChanged(nameof(RefundReferenceNote));
    }

    public override string Title => $"Return against {_sale.Number}";
    public override double Width => 760;

    /// <summary>Set once the return posts successfully — the screen reads this to reprint the receipt.</summary>
    public ReturnDto? Posted { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var lines = new List<ReturnLineInput>();
        foreach (var row in Rows)
        {
            if (string.IsNullOrWhiteSpace(row.Qty)) continue;
            var qty = Parse.Decimal(row.Qty);
            if (qty == null || qty <= 0)
            {
                Error = $"Check the quantity for {row.Line.Description}.";
                return;
            }
            lines.Add(new ReturnLineInput(
                row.Line.Id,
                row.Unit.Id,
                qty.Value,
                row.Damaged ? StockStateDto.Damaged : StockStateDto.Sellable));
        }
        if (lines.Count == 0) { Error = "Enter a quantity for at least one item."; return; }

        if (ShowsRefundReference && string.IsNullOrWhiteSpace(RefundReference))
        {
            Error = "Enter the refund's reference from the gateway's merchant portal.";
            return;
        }

        var request = new PostReturnRequest(
            _commandId,
            _sale.Id,
            _sessionId,
            lines,
            RefundTender,
            Reason,
            ApprovalId: null,
            Account.Id,
            RefundReference: string.IsNullOrWhiteSpace(RefundReference) ? null : RefundReference.Trim());
        if (_approver is not null)
        {
            // Under a configured approval rule a manager's identity must travel with the request
            // — without it the line silently sits as an unapproved request for someone else to
            // act on instead of being waved through. See `ReturnsService.CreateAsync`.
            var approvalId = await _approver(request);
            if (approvalId is null) return;
            request = request with { ApprovalId = approvalId };
        }
        if (await TryAsync(async () => Posted = await _api.PostReturnAsync(request))) Complete();
    }
}
