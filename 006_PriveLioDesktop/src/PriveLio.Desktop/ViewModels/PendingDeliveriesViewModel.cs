using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Customer orders: stock held for a customer and the part of the order still waiting for some.
///
/// "Open" lists the open orders; "All" also shows what was delivered or cancelled.
/// Handing items over is done here rather than against a single product, so one delivery can cover
/// several lines of the order.
/// </summary>
public sealed partial class PendingDeliveriesViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly ReceiptPrinter _printer;

    public PendingDeliveriesViewModel(ShellViewModel shell, StoreApi api, Session session, ReceiptPrinter printer) : base(shell)
    {
        _api = api;
        _session = session;
        _printer = printer;
        Orders = new ObservableCollection<OrderDto>();
    }

    public override string Title => "Pending deliveries";
    public override string Subtitle => "Customer orders: held stock, items awaited and pickups";
    public ObservableCollection<OrderDto> Orders { get; }
    public bool CanCancel => _session.Can("order.cancel");

    public decimal PendingTotal => Orders.Where(o => o.Status == "open").Sum(o => o.PendingValue);

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var keep = Selected?.Id;
        Orders.Clear();
        foreach (var d in await _api.OrdersAsync(ShowAll ? "all" : "open")) Orders.Add(d);
        OnPropertyChanged(nameof(PendingTotal));
        Selected = Orders.FirstOrDefault(o => o.Id == keep) ?? Orders.FirstOrDefault();
    });

    [ObservableProperty] private bool _showAll;

    partial void OnShowAllChanged(bool value) => _ = LoadAsync();

    [ObservableProperty] private OrderDto? _selected;
    [ObservableProperty] private OrderDto? _detail;

    partial void OnSelectedChanged(OrderDto? value)
    {
        Detail = null;
        if (value is not null) _ = RunAsync(async () => Detail = await _api.OrderAsync(value.Id));
    }

    [RelayCommand]
    private async Task DeliverAsync()
    {
        if (Detail is not { Status: "open" } order) return;
        if (Shell.Shift is null)
        {
            Shell.Notify("Open a shift on this counter first (Point of sale).", ToastKind.Warning);
            return;
        }

        // Only what is still open can be handed over.
        var pick = new DeliverOrderDialogViewModel(order, _session.Store.Fiscal.PosFee, _session.Receipt.Rounding);
        if (!await Shell.ShowDialogAsync(pick)) return;

        // The customer who placed it, when they exist on this store: a delivery can run on their khata.
        var customer = (await _api.CustomersAsync(order.CustomerName))
            .FirstOrDefault(c => c.Id == order.CustomerId);
        var pay = new PaymentDialogViewModel(pick.Total, customer, _session.Store.Payments,
            _session.Store.MoneyAccounts, null, null, _session.Store.Khata);
        if (!await Shell.ShowDialogAsync(pay)) return;

        // One command id for every attempt: a retried request with a new id would hand the same
        // items out twice while the first attempt still held the stock.
        var request = new DeliverOrderRequest(Guid.NewGuid(), _session.Counter.Id, pick.Selected(),
            pay.Payments(), pay.CashTendered, null, null, null, null);

        SaleDto? sale = null;
        for (var attempt = 0; attempt < 3 && sale is null; attempt++)
        {
            ApiException? ask = null;
            var sent = request;
            if (!await RunAsync(async () =>
            {
                try { sale = await _api.DeliverOrderAsync(order.Id, sent); }
                catch (ApiException ex) when (KhataAsk.IsWarning(ex) || KhataAsk.NeedsManager(ex)
                    || ExpiryAsk.IsWarning(ex) || ExpiryAsk.NeedsManager(ex)) { ask = ex; }
            }) || ask is null) break;

            // Expiry warnings and approvals are answered the same way the till handles them.
            if (ExpiryAsk.IsWarning(ask) || ExpiryAsk.NeedsManager(ask))
            {
                if (ExpiryAsk.IsWarning(ask) && await ExpiryAsk.ConfirmAsync(Shell, ask))
                    request = request with { AcceptExpiryWarning = true };
                else if (ExpiryAsk.NeedsManager(ask) && await ExpiryAsk.ManagerAsync(Shell, _api, ask, request.CommandId) is { } expiryApproval)
                    request = request with { ExpiryApprovalId = expiryApproval };
                else { Shell.Notify("The delivery was not saved.", ToastKind.Warning, ask.Code); break; }
                continue;
            }

            var onAccount = request.Payments.Where(p => p.Tender == TenderDto.OnAccount).Sum(p => p.Amount);
            if (KhataAsk.IsWarning(ask) && await KhataAsk.ConfirmAsync(Shell, ask))
            {
                request = request with { AcceptCreditWarning = true };
            }
            else if (KhataAsk.NeedsManager(ask)
                && await KhataAsk.ManagerAsync(Shell, _api, ask, request.CommandId, order.CustomerId, onAccount) is { } approval)
            {
                request = request with { CreditApprovalId = approval };
            }
            else
            {
                Shell.Notify("The delivery was not saved: nothing was put on khata.", ToastKind.Warning, ask.Code);
                break;
            }
        }

        if (sale is not null)
        {
            Shell.Notify($"{sale.Number}: {order.CustomerName} collected Rs {sale.Total:#,##0.00} of order {order.Number}.", ToastKind.Success);
            var outcome = await _printer.PrintSaleAsync(sale);
            if (!outcome.Printed) Shell.Notify(outcome.Message, ToastKind.Info);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task ReserveAsync()
    {
        if (Detail is not { Status: "open" } order) return;
        // An empty date falls back to the store's standard hold.
        OrderDto? updated = null;
        if (await RunAsync(async () => updated = await _api.ReserveOrderAsync(order.Id, new ReserveOrderRequest(null))) && updated is not null)
        {
            var held = updated.Lines.Sum(l => l.Reserved);
            var open = updated.Lines.Sum(l => l.Awaiting);
            Shell.Notify($"{updated.Number}: {held:0.###} held until {updated.ReserveUntil:dd-MM-yyyy}; {open:0.###} still awaited.", ToastKind.Success);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        if (Detail is not { Status: "open" } order) return;
        var dialog = new CancelOrderDialogViewModel(_api, order);
        if (await Shell.ShowDialogAsync(dialog))
        {
            Shell.Notify($"{order.Number}: what was left is cancelled and its held stock is free again.", ToastKind.Success);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task PrintSlipAsync()
    {
        if (Detail is not { } order) return;
        PrintOutcome? outcome = null;
        if (await RunAsync(async () => outcome = await _printer.PrintPendingSlipAsync(order)) && outcome is not null)
            Shell.Notify(outcome.Message == "Receipt sent to the printer." ? "Pending-items slip sent to the printer." : outcome.Message,
                outcome.Printed ? ToastKind.Success : ToastKind.Info);
    }
}

/// <summary>One line of a delivery: how much is still open on it and how much is being handed over now.</summary>
public sealed partial class DeliverRow : ObservableObject
{
    private readonly OrderLineDto _line;
    private readonly Action _changed;

    public DeliverRow(OrderLineDto line, Action changed)
    {
        _line = line;
        _changed = changed;
        // Starts at what is already held for this line, capped by what is still open.
        _qty = (Math.Min(line.Open, line.Reserved) / line.Factor).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    public OrderLineDto Line => _line;

    public string OpenText => $"{_line.Open / _line.Factor:0.###} {_line.UnitCode} open · {_line.Reserved / _line.Factor:0.###} held";
    public decimal Value => Parse.Decimal(Qty) ?? 0m;
    /// <summary>What this one handover is worth for this line, before the order-level fee and rounding.</summary>
    public decimal Amount
    {
        get
        {
            var net = Math.Round(Value * _line.UnitPrice, 2, MidpointRounding.AwayFromZero);
            var discount = _line.DiscountPercent is { } percent
                ? Math.Round(net * percent / 100m, 2, MidpointRounding.AwayFromZero)
                : 0m;
            var after = net - discount;
            return after + Math.Round(after * _line.TaxRate / 100m, 2, MidpointRounding.AwayFromZero);
        }
    }

    [ObservableProperty] private string _qty;

    partial void OnQtyChanged(string value)
    {
        OnPropertyChanged(nameof(Amount));
        _changed();
    }
}

/// <summary>
/// What a customer is taking away from an order now. Every line starts at what is held for it;
/// whatever is not taken stays on the order for a later delivery.
/// </summary>
public sealed partial class DeliverOrderDialogViewModel : DialogViewModel
{
    private readonly string _rounding;

    public DeliverOrderDialogViewModel(OrderDto order, decimal posFee = 0m, string rounding = "none")
    {
        Order = order;
        PosFee = posFee;
        _rounding = rounding;
        Rows = order.Lines.Where(l => l.Open > 0).Select(l => new DeliverRow(l, () => OnPropertyChanged(nameof(Total)))).ToList();
    }

    public OrderDto Order { get; }
    public override string Title => "Hand over from " + Order.Number;
    public override double Width => 720;

    public IReadOnlyList<DeliverRow> Rows { get; }
    public decimal PosFee { get; }
    public decimal ItemsTotal => Rows.Sum(r => r.Amount);

    /// <summary>Rounding and the fee apply to what is being handed over now, as they do at any other till.</summary>
    public decimal Total => ItemsTotal <= 0 ? 0 : ReceiptBuilder.Rounded(ItemsTotal, _rounding) + PosFee;

    public string AdvanceText => Order.CustomerAdvance > 0
        ? $"{Order.CustomerName} has Rs {Order.CustomerAdvance:#,##0.00} of advance to pay with." : string.Empty;

    public IReadOnlyList<OrderQtyInput> Selected() => Rows
        .Where(r => r.Value > 0)
        .Select(r => new OrderQtyInput(r.Line.Id, r.Value))
        .ToList();

    [RelayCommand]
    private void Confirm()
    {
        // Over-delivery is stopped here: nobody ships more than was asked for.
        if (Rows.Any(r => r.Value < 0 || r.Value * r.Line.Factor > r.Line.Open))
        { Error = "A quantity is more than is still open on that line."; return; }
        if (ItemsTotal <= 0) { Error = "Enter what the customer is taking now."; return; }
        Complete();
    }
}

/// <summary>Calls off what an order is still waiting for; what was already handed over stays finished.</summary>
public sealed partial class CancelOrderDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly OrderDto _order;

    public CancelOrderDialogViewModel(StoreApi api, OrderDto order)
    {
        _api = api;
        _order = order;
        _reason = string.Empty;
    }

    public override string Title => "Cancel what is left of " + _order.Number;
    public override double Width => 480;

    [ObservableProperty] private string _reason;

    public string Summary => $"{_order.Lines.Sum(l => l.Open):0.###} item(s) still open, worth Rs {_order.PendingValue:#,##0.00}. " +
        "Held stock becomes free for other customers. Delivered items and any advance are not affected.";

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (await TryAsync(() => _api.CancelOrderAsync(_order.Id, new CancelOrderRequest(null, Reason))))
            Complete();
    }
}
