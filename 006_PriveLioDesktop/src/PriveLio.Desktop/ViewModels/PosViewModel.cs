using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class PosViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly CartStore _carts;
    private readonly ReceiptPrinter _printer;
    private readonly TerminalSettings _settings;
    private readonly global::System.Windows.Threading.DispatcherTimer _searchDelay;
    private readonly global::System.Windows.Threading.DispatcherTimer _quoteDelay;
    private int _quoteVersion;
    private global::System.Guid? _intentId;

    // The numbered key the bill was handed over under: carried into the sale, so a resent
    // request is recognised as the same sale rather than as a second bill.
    private global::System.Guid? _billCommandId;

    private global::System.Guid _cartId = global::System.Guid.NewGuid();

    public global::System.Collections.ObjectModel.ObservableCollection<CartLineViewModel> Lines { get; } = new();
    public global::System.Collections.ObjectModel.ObservableCollection<ProductSummaryDto> Results { get; } = new();

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private ProductSummaryDto? _selectedResult;

    [ObservableProperty]
    private bool _showResults;

    [ObservableProperty]
    private CartLineViewModel? _selectedLine;

    [ObservableProperty]
    private global::PriveLio.Contracts.V1.CustomerDto? _customer;

    [ObservableProperty]
    private decimal _grossTotal;

    [ObservableProperty]
    private decimal _discountTotal;

    [ObservableProperty]
    private decimal _taxTotal;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TaxLabel), nameof(TaxHint))]
    private bool _pricesIncludeTax;

    [ObservableProperty]
    private decimal _rounding;

    [ObservableProperty]
    private decimal _posFee;

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private global::PriveLio.Contracts.V1.SaleDto? _lastSale;

    [ObservableProperty]
    private global::System.Collections.Generic.IReadOnlyList<RenderedLine>? _lastReceipt;

    /// <summary>
    /// A bill the server has not answered for. Nulled on save, never on a guess: a request whose
    /// answer was lost is retried with the same id (the server answers with what it saved).
    /// </summary>
    [ObservableProperty]
    private global::PriveLio.Contracts.V1.PostSaleRequest? _pending;

    [ObservableProperty]
    private int _heldCount;

    [ObservableProperty]
    private global::PriveLio.Contracts.V1.PriceTierDto? _chosenTier;

    /// <summary>The tier the server priced the last quote at.</summary>
    [ObservableProperty]
    private global::PriveLio.Contracts.V1.PriceTierDto? _billTier;

    private global::PriveLio.Contracts.V1.ApprovalDto? _approval;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsManager))]
    private string? _managerNeeded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasApproval))]
    private string? _approvedText;

    // The held bill this bill was resumed from, if any. Set by Resume; cleared by anything
    // that turns this bill into a different one (paying, clearing, resuming another).
    private global::System.Guid? _heldBillId;

    // The text the seller typed when holding, shown until payment; kept with the bill.
    private string? _heldNote;

    // The price every selling line had when the bill was put on hold.
    private global::System.Collections.Generic.IReadOnlyList<decimal?>? _heldPrices;

    // The customer the held bill was taken for.
    private string? _buyerName;
    private string? _buyerPhone;

    // How many bills are held at this counter, across the tills: the store's count, heard
    // on the pull, plus this till's own bills, which the store does not count until handed
    // over.
    private int _storeCounterHeld;
    private int _counterHeld;
    private global::System.Windows.Threading.DispatcherTimer? _claimTimer;

    [ObservableProperty]
    private string? _heldNoteText;

    private readonly List<string> _neededPermissions = [];

    public PosViewModel(
        ShellViewModel shell,
        StoreApi api,
        Session session,
        CartStore carts,
        ReceiptPrinter printer,
        TerminalSettings settings,
        TillScale scale)
        : base(shell)
    {
        _api = api;
        _session = session;
        _carts = carts;
        _printer = printer;
        _settings = settings;
        _scale = scale;
        _searchDelay = new global::System.Windows.Threading.DispatcherTimer { Interval = global::System.TimeSpan.FromMilliseconds(180) };
        _searchDelay.Tick += async (_, _) => { _searchDelay.Stop(); await SearchAsync(); };
        // Typed quantities and measured weights re-quote too: they change the bill.
        _quoteDelay = new global::System.Windows.Threading.DispatcherTimer { Interval = global::System.TimeSpan.FromMilliseconds(120) };
        _quoteDelay.Tick += async (_, _) => { _quoteDelay.Stop(); await QuoteAsync(); };
        Lines.CollectionChanged += (_, _) => CartChanged();
    }

    public override string Title => "Point of sale";

    public override string Subtitle => _session.Counter.Name + " · " + Shell.ShiftText;

    /// <summary>
    /// The Urdu names of the items on the bill: the one place a cashier reads across the bill,
    /// so the shop's Urdu catalog shows there. A shop with no Urdu names sets this off.
    /// </summary>
    public bool ShowUrduNames => _session.Store.Display?.UrduOnTill ?? true;

    /// <summary>
    /// Where the tax is shown. When the prices hold the tax (PricesIncludeTax) it is the
    /// tax inside the price, and the line is not added on top.
    /// </summary>
    public string TaxLabel => PricesIncludeTax ? "Tax included" : "Tax";

    /// <summary>Long form, for where there is room for it (the totals tooltip).</summary>
    public string TaxHint => PricesIncludeTax
        ? "The tax inside the prices (Settings › Products › Prices and tax), worked out item by item. It is owed to FBR; the total does not change."
        : "Each item's own tax rate, added on top of its price after its discount. It is owed to FBR.";

    public bool HasShift => Shell.Shift is not null;

    /// <summary>True while a bill is waiting for retry: nothing on it may change.</summary>
    public bool IsLocked => Pending is not null;

    public int ItemCount => Lines.Count;

    /// <summary>
    /// How much was sold, said once per unit: what every till, receipt and report reads as
    /// the quantity. A measured sale says what was weighed, not the unit count.
    /// </summary>
    public string QtyText => QtySummary(Lines);

    /// <summary>
    /// The one rule for counting sold quantity, shared with the returns screen: the whole
    /// units are counted first, then each measured unit in total: "2 units · 0.30 kg · 150 g".
    /// A bill of loose items only shows no unit count.
    /// </summary>
    public static string QtySummary(global::System.Collections.Generic.IEnumerable<CartLineViewModel> lines)
    {
        var all = lines.ToList();
        decimal units = all.Where(l => !l.IsLooseBase).Sum(l => l.Qty);
        var parts = new global::System.Collections.Generic.List<string>();
        if (units != 0 || all.All(l => !l.IsLooseBase))
        {
            parts.Add(Fmt.Qty(units) + " " + (units == 1 ? "unit" : "units"));
        }

        parts.AddRange(all.Where(l => l.IsLooseBase)
            .GroupBy(l =>
            {
                string code = l.Unit.Code.ToUpperInvariant();
                return code is "KG" or "G" ? l.Unit.Code.ToLowerInvariant() : l.Unit.Code;
            })
            .Select(g => Fmt.Qty(g.Sum(l => l.Qty)) + " " + g.Key));
        return string.Join(" · ", parts);
    }

    private WalkInSettingsDto WalkIn => _session.Store.WalkIn ?? WalkInSettingsDto.Default;

    /// <summary>The customer's name, or the walk-in name when no customer is chosen.</summary>
    public string CustomerText => Customer is not null ? Customer.Name : WalkIn.Name;

    /// <summary>
    /// The customer's wallet detail for the badge: balance, then the credit limit in force,
    /// or cash only.
    /// </summary>
    public string CustomerDetail => Customer is null
        ? WalkIn.CustomerRequired
            ? "F4 to choose a customer: every bill needs one"
            : WholesaleNeedsCustomer
                ? "F4 to choose a customer: a wholesale bill needs one"
                : "F4 to choose a customer"
        : $"Balance Rs {Customer.Balance:#,##0.00}"
          + (Customer.LimitInForce is { } limit
              ? $" · limit {limit:#,##0}"
              : " · cash only");

    /// <summary>
    /// The price list this shop's choice comes from. Without one the bill is at retail, or
    /// at wholesale for a wholesale customer.
    /// </summary>
    private PriceModeSettingsDto? PriceMode => _session.Store.PriceMode;

    /// <summary>
    /// The list the bill starts at, before anything is switched: the desk or the store
    /// decides it, so a saved wholesale customer's prices apply without anyone switching
    /// on this till.
    /// </summary>
    public PriceTierDto StartingTier => PriceMode?.StartingTier(Customer?.PriceTier, _session.Counter.Id)
                                        ?? (Customer?.PriceTier == PriceTierDto.Wholesale ? PriceTierDto.Wholesale : PriceTierDto.Retail);

    /// <summary>The list the bill is at now.</summary>
    public PriceTierDto CurrentTier => ChosenTier ?? StartingTier;

    /// <summary>The tier to send with the next quote, sale and hold. Null asks for what the customer is due: nothing forced.</summary>
    public PriceTierDto? RequestedTier
    {
        get
        {
            if (ChosenTier is not { } chosen || chosen == StartingTier)
            {
                return null;
            }

            return chosen;
        }
    }

    /// <summary>True when the summary asks the cashier which list the bill is at.</summary>
    public bool ShowsTierSwitch => PriceMode?.ShowsSwitch(_session.Counter.Id) ?? false;

    /// <summary>True when the bill is at wholesale but no switch is shown: the badge replaces it.</summary>
    public bool ShowsWholesaleBadge => !ShowsTierSwitch && PriceMode is not null && CurrentTier == PriceTierDto.Wholesale;

    public bool IsRetailBill
    {
        get => CurrentTier == PriceTierDto.Retail;
        set { if (value) SetTier(PriceTierDto.Retail); }
    }

    public bool IsWholesaleBill
    {
        get => CurrentTier == PriceTierDto.Wholesale;
        set { if (value) SetTier(PriceTierDto.Wholesale); }
    }

    /// <summary>True when the desk's settings say this bill must not go wholesale without a customer named.</summary>
    public bool WholesaleNeedsCustomer => (PriceMode?.WholesaleNeedsCustomer ?? false)
                                          && CurrentTier == PriceTierDto.Wholesale;

    public string? TierNote
    {
        get
        {
            if (!ShowsTierSwitch)
            {
                return null;
            }

            if (RequestedTier is { } asked)
            {
                return (asked == PriceTierDto.Wholesale ? "Switched to wholesale" : "Switched to retail")
                       + (MaySwitchTier ? string.Empty : ": needs a manager's approval");
            }

            if (StartingTier != PriceTierDto.Retail && Customer?.PriceTier != PriceTierDto.Wholesale)
            {
                return PriceMode?.CounterTier(_session.Counter.Id) == PriceTierDto.Wholesale
                    ? "This counter's wholesale prices"
                    : "The shop's wholesale prices";
            }

            return StartingTier != PriceTierDto.Retail
                ? $"{Customer!.Name}'s wholesale prices"
                : "Retail prices" + (MaySwitchTier ? string.Empty : "; wholesale needs a manager");
        }
    }

    /// <summary>True when this cashier may bill the wholesale list himself, without a manager.</summary>
    private bool MaySwitchTier => _session.Can("sale.wholesale");

    /// <summary>
    /// Put the bill on a list. Switching to what the bill already is is no switch at all (no
    /// approval, no retype of the lines); any other switch is the manager's power.
    /// </summary>
    private void SetTier(PriceTierDto tier)
    {
        if (IsLocked || HasOnlinePayment)
        {
            TierChanged(); // the shell reads these from the binding: repaint them where nothing set them
            if (HasOnlinePayment)
            {
                Shell.Notify("This bill has an online payment for its amount: its prices cannot be switched now.",
                    ToastKind.Warning);
            }

            return;
        }

        PriceTierDto? wanted = tier == StartingTier ? null : tier;
        if (wanted == ChosenTier)
        {
            return;
        }

        ChosenTier = wanted;
        _neededPermissions.Remove("sale.wholesale");
        ManagerNeeded = _neededPermissions.Count == 0 ? null : ManagerNeeded;
        CartChanged();
    }

    private void TierChanged()
    {
        foreach (var name in new[]
        {
            nameof(StartingTier), nameof(CurrentTier), nameof(RequestedTier), nameof(IsRetailBill), nameof(IsWholesaleBill),
            nameof(ShowsTierSwitch), nameof(ShowsWholesaleBadge), nameof(TierNote), nameof(WholesaleNeedsCustomer), nameof(CustomerDetail),
        })
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnQueryChanged(string value)
    {
        _searchDelay.Stop();
        if (value.Trim().Length >= 2 && !LooksLikeCode(value))
        {
            _searchDelay.Start();
            return;
        }

        if (value.Length == 0)
        {
            ShowResults = false;
        }
    }

    partial void OnSelectedLineChanged(CartLineViewModel? value)
    {
        OnPropertyChanged(nameof(LooseTarget));
    }

    partial void OnCustomerChanged(global::PriveLio.Contracts.V1.CustomerDto? value)
    {
        OnPropertyChanged(nameof(CustomerText));
        OnPropertyChanged(nameof(CustomerDetail));
        TierChanged();
        CartChanged();
    }

    partial void OnPendingChanged(global::PriveLio.Contracts.V1.PostSaleRequest? value)
    {
        OnPropertyChanged(nameof(IsLocked));
    }

    partial void OnChosenTierChanged(global::PriveLio.Contracts.V1.PriceTierDto? value)
    {
        TierChanged();
    }

    partial void OnBillTierChanged(global::PriveLio.Contracts.V1.PriceTierDto? value)
    {
        OnPropertyChanged(nameof(ShowsWholesaleBadge));
    }

    public override async Task LoadAsync()
    {
        StartScale();
        HeldCount = _carts.Held(_session.Counter.Id).Count;

        var saved = _carts.LoadCurrent(_session.Counter.Id);
        if (saved is { Lines.Count: > 0 } || saved?.PaymentIntentId is not null)
        {
            await RestoreAsync(saved!);
            if (saved!.PaymentIntentId is not null && saved.PendingRequest is null)
            {
                if (saved.Lines.Count == 0)
                {
                    Shell.Notify("An online payment is attached to this bill. Ring up the items, then press Pay (F9): the payment completes it.",
                        ToastKind.Info);
                }
                else
                {
                    Shell.Notify(
                        "This bill was taking an online payment when the till stopped. Its payment is checked with the store PC now.",
                        ToastKind.Warning);
                    _ = ResumeOnlinePaymentAsync();
                }
            }
            else
            {
                Shell.Notify(saved.PendingRequest is null
                    ? "The unfinished bill from before was restored."
                    : "A bill was waiting for the store server's answer. Press Retry to finish it.",
                    saved.PendingRequest is null ? ToastKind.Info : ToastKind.Warning);
            }

            // A resumed held bill still lives on the store PC: hold the claim so the
            // other tills see it as taken. A failed claim does not stop the sale here;
            // the store re-checks when the bill is finished.
            if (_heldBillId is not null && Pending is null)
            {
                StartClaim();
                await RenewClaimAsync();
            }
        }

        await RefreshHeldAsync();
    }

    private async global::System.Threading.Tasks.Task ResumeOnlinePaymentAsync()
    {
        await global::System.Threading.Tasks.Task.Yield(); // let the till window finish loading first
        await PayAsync();
    }

    private async Task RestoreAsync(CartStore.Cart saved)
    {
        _cartId = saved.Id;
        ChosenTier = saved.PriceTier ?? saved.PendingRequest?.PriceTier;
        // Rebuild the lines from the server's current catalogue: prices and stock are
        // always re-checked at the counter, never trusted from a file.
        Lines.Clear();
        await RunAsync(async () =>
        {
            foreach (var l in saved.Lines)
            {
                var p = await _api.ProductAsync(l.ProductId);
                var unit = p.Units.FirstOrDefault(u => u.Id == l.UnitId) ?? p.Units.Single(u => u.IsBase);
                Lines.Add(new CartLineViewModel(p.Id, p.Sku, p.Title, p.Variant, p.Units, unit, l.Qty,
                    CartChanged, p.AllowFractionalBase, l.Measure)
                { DiscountPercent = l.DiscountPercent, QtyTyped = OnQtyTyped, UrduName = p.UrduName });
            }

            if (saved.CustomerId is { } cid)
            {
                var customers = await _api.CustomersAsync();
                Customer = customers.FirstOrDefault(c => c.Id == cid);
            }
        });

        Pending = saved.PendingRequest;
        _intentId = saved.PaymentIntentId;
        _billCommandId = saved.BillCommandId ?? saved.PendingRequest?.CommandId;
        OnPropertyChanged(nameof(HasOnlinePayment));
        _heldNote = saved.Note;
        _buyerName = saved.BuyerName;
        _buyerPhone = saved.BuyerPhone;
        _heldBillId = saved.HeldBillId ?? saved.PendingRequest?.HeldBillId;
        HeldNoteText = _heldBillId is null ? null : _heldNote;
        // A restored payment marker is a cart worth keeping: losing it while the bill
        // stays here would orphan the payment on the store PC.
        if (Lines.Count > 0 || Pending is not null || _intentId is not null)
        {
            SaveCart();
        }
    }

    // ---- keys ----

    /// <summary>
    /// What Enter does, given the query text, whether a product is highlighted, and whether
    /// the text looks like a code. With a highlighted product the Enter that picks it is a
    /// name search, so an exact code still wins: typing an exact SKU then pressing Enter
    /// sells that item even though a different product is highlighted.
    /// </summary>
    public static EnterAction OnEnter(string text, bool resultsShown, bool highlighted)
    {
        if (text.Trim().Length == 0)
        {
            return EnterAction.Nothing;
        }

        return resultsShown && highlighted && !LooksLikeCode(text)
            ? EnterAction.AddHighlighted
            : EnterAction.LookUp;
    }

    /// <summary>
    /// A whole barcode or SKU rather than a name: at least 8 characters, all digits but at
    /// most one. Shorter fragments narrow the name search instead.
    /// </summary>
    public static bool LooksLikeCode(string text)
    {
        string code = text.Trim();
        if (code.Length < 8)
        {
            return false;
        }

        return code.Count(char.IsDigit) >= code.Length - 1;
    }

    private async Task SearchAsync()
    {
        string q = Query.Trim();
        if (q.Length < 2)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 12);
            if (Query.Trim() != q)
            {
                return; // stale
            }

            Results.Clear();
            foreach (var p in page.Items)
            {
                Results.Add(p);
            }

            SelectedResult = Results.FirstOrDefault();
            ShowResults = true;
        });
    }

    /// <summary>
    /// What a missed sale starts from: the highlighted search result, else the typed text,
    /// else the selected bill line.
    /// </summary>
    public static (MissedItem? Item, string? Text) MissedStart(ProductSummaryDto? highlighted, bool resultsShown, string query,
        CartLineViewModel? selectedLine)
    {
        if (resultsShown && highlighted is not null)
        {
            return (MissedItem.Of(highlighted), null);
        }

        if (query.Trim().Length > 0)
        {
            return (null, query.Trim());
        }

        return selectedLine is null ? (null, null) : (MissedItem.Of(selectedLine), null);
    }

    [RelayCommand]
    private async Task MissedSaleAsync()
    {
        bool fromSearch = Query.Trim().Length > 0;
        var (item, text) = MissedStart(SelectedResult, ShowResults, Query, SelectedLine);
        var dialog = new MissedSaleDialogViewModel(_api, _session.Counter.Id, item, text);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Saved is { } saved)
        {
            if (fromSearch)
            {
                ResetQuery();
            }

            Shell.Notify(
                "Noted: " + saved.Text + (saved.Qty is { } qty ? " × " + Fmt.Qty(qty) : string.Empty) + ".",
                ToastKind.Success,
                "The owner sees it in Reports › Missed sales.");
        }
    }

    [RelayCommand]
    private async Task SubmitQueryAsync()
    {
        if (IsLocked)
        {
            Shell.Notify("Finish the waiting bill first (Retry).", ToastKind.Warning);
            return;
        }

        string text = Query.Trim();
        switch (OnEnter(text, ShowResults, SelectedResult is not null))
        {
            case EnterAction.Nothing:
                return;
            case EnterAction.AddHighlighted:
                Add(SelectedResult!, SelectedResult!.Units.Single(u => u.IsBase));
                ResetQuery();
                break;
            default:
                // A fully typed code works even while a previous lookup's result list is
                // still on screen: the exact scan, SKU, label, or built-in code always beats
                // leftover results (highlighted or not).
                await RunAsync(async () =>
                {
                    var scan = await _api.ScanAsync(text);
                    if (scan.Label is not null)
                    {
                        ResetQuery();
                        var read = ReadLabel(scan);
                        var problem = read.Problem;
                        if (problem is not null)
                        {
                            Shell.Notify(problem, ToastKind.Warning, $"Scale label {scan.Code}");
                            return;
                        }

                        var line = LabelLine(await _api.ProductAsync(read.Match!.ProductId), read, CartChanged);
                        line.QtyTyped = OnQtyTyped;
                        Lines.Add(line);
                        SelectedLine = line;
                        return;
                    }

                    if (scan.Matches.Count == 1)
                    {
                        await AddScanAsync(scan.Matches[0]);
                        ResetQuery();
                    }
                    else if (scan.Matches.Count > 1)
                    {
                        // The store holds the flagged units from several suppliers under the
                        // same code: ask which one is in hand instead of guessing.
                        var choice = new ScanChoiceDialogViewModel(scan);
                        ResetQuery();
                        if (await Shell.ShowDialogAsync(choice) && choice.Selected is { } chosen)
                        {
                            await AddScanAsync(chosen);
                        }
                    }
                    else
                    {
                        _searchDelay.Stop();
                        await SearchAsync();
                        if (Results.Count == 0)
                        {
                            // A code nothing matches may be made into a new item on the spot;
                            // a name never is.
                            bool added = QuickAddOfferNow is not QuickAddOffer.None && LooksLikeCode(text);
                            if (added)
                            {
                                ResetQuery(); // the code is the item's now, and the dialog is up
                            }

                            // No offer, or the offer was turned down: say that nothing matches.
                            if (!added || !await OfferQuickAddAsync(text))
                            {
                                Shell.Notify($"Nothing matches “{text}”.", ToastKind.Warning,
                                    "Check the code, or add the item in Catalog.");
                            }
                        }
                        else if (Results.Count == 1 && Query.Trim() == text)
                        {
                            Add(Results[0], Results[0].Units.Single(u => u.IsBase));
                            ResetQuery();
                        }
                    }
                });
                break;
        }
    }

    private async Task AddScanAsync(ScanMatchDto match)
    {
        var product = await _api.ProductAsync(match.ProductId);
        var unit = product.Units.Single(u => u.Id == match.UnitId);
        var existing = Lines.FirstOrDefault(l =>
            l.ProductId == product.Id && l.Unit.Id == unit.Id && CanAddOneTo(l));
        if (existing is not null)
        {
            existing.ApplyTyped(existing.Qty + 1);
            SelectedLine = existing;
            return;
        }

        var line = new CartLineViewModel(product.Id, product.Sku, product.Title, product.Variant, product.Units,
            unit, 1, CartChanged, product.AllowFractionalBase)
        { QtyTyped = OnQtyTyped, UrduName = product.UrduName };
        Lines.Add(line);
        SelectedLine = line;
        RefreshWeighHints(); // a product line just arrived; if loose ones are waiting, say so
    }

    [RelayCommand]
    private void AddResult(ProductSummaryDto? product)
    {
        if (product is null || IsLocked)
        {
            return;
        }

        Add(product, product.Units.Single(u => u.IsBase));
        ResetQuery();
    }

    private void Add(ProductSummaryDto p, UnitDto unit)
    {
        var existing = Lines.FirstOrDefault(l => l.ProductId == p.Id && l.Unit.Id == unit.Id && CanAddOneTo(l));
        if (existing is not null)
        {
            existing.ApplyTyped(existing.Qty + 1);
            SelectedLine = existing;
            return;
        }

        var line = new CartLineViewModel(p.Id, p.Sku, p.Title, p.Variant, p.Units,
            unit, 1, CartChanged, p.SoldLoose) { QtyTyped = OnQtyTyped, UrduName = p.UrduName };
        Lines.Add(line);
        SelectedLine = line;
        RefreshWeighHints(); // a product line just arrived; if loose ones are waiting, say so
    }

    private void ResetQuery()
    {
        Query = string.Empty;
        ShowResults = false;
        Results.Clear();
    }

    [RelayCommand]
    private void MoveResult(string direction)
    {
        if (Results.Count == 0)
        {
            return;
        }

        if (!ShowResults)
        {
            ShowResults = Query.Trim().Length > 0;
            return;
        }

        int i = SelectedResult is null ? -1 : Results.IndexOf(SelectedResult);
        i = global::System.Math.Clamp(i + (direction == "down" ? 1 : -1), 0, Results.Count - 1);
        SelectedResult = Results[i];
    }

    [RelayCommand]
    private void Escape()
    {
        if (ShowResults || Query.Length > 0)
        {
            ResetQuery();
        }
    }

    // ---- cart actions ----

    [RelayCommand]
    private void ChangeQty(string delta)
    {
        if (SelectedLine is null || IsLocked)
        {
            return;
        }

        if (SelectedLine.IsMeasured)
        {
            Shell.Notify(
                "This quantity was measured (scale, label or amount). Type a new one in QTY, or remove the line.",
                ToastKind.Warning);
            return;
        }

        decimal next = SelectedLine.Qty + decimal.Parse(delta, CultureInfo.InvariantCulture);
        if (next > 0)
        {
            OnQtyTyped(SelectedLine, next); // re-quotes too: the typed bill is the whole bill
        }
    }

    [RelayCommand]
    private void RemoveLine(CartLineViewModel? line)
    {
        line ??= SelectedLine;
        if (line is null || IsLocked)
        {
            return;
        }

        int i = Lines.IndexOf(line);
        Lines.Remove(line);
        SelectedLine = Lines.Count == 0 ? null : Lines[global::System.Math.Min(i, Lines.Count - 1)];
    }

    private void OnIntentChanged(PaymentIntentDto? intent)
    {
        _intentId = intent?.Id;
        OnPropertyChanged(nameof(HasOnlinePayment));
        SaveCart(); // so a crash keeps the customer's number: the same sale, the same bill
    }

    [RelayCommand]
    private async Task ChooseCustomerAsync()
    {
        if (IsLocked)
        {
            return;
        }

        var dialog = new CustomerPickerDialogViewModel(_api)
        {
            WalkInText = WalkIn.Name,
            AllowsWalkIn = !WalkIn.CustomerRequired,
        };
        await dialog.SearchAsync();
        if (await Shell.ShowDialogAsync(dialog))
        {
            Customer = dialog.Selected;
        }
    }

    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        var dialog = new OpenShiftDialogViewModel(_api, _session.Counter, _session.Store.Cash?.OpeningFloatDefault,
            _session.Store.OpeningHours);
        if (await Shell.ShowDialogAsync(dialog))
        {
            await Shell.RefreshStatusAsync();
            OnPropertyChanged(nameof(HasShift));
            OnPropertyChanged(nameof(Subtitle));
            Shell.Notify($"Shift opened with a float of Rs {dialog.Opened.OpeningFloat:#,##0}.", ToastKind.Success);
        }
    }

    // ---- totals ----

    private CartStore.Cart Snapshot() => new(
        _cartId,
        Customer?.Id,
        Customer?.Name,
        Lines.Select(l => l.ToSaved()).ToList(),
        DateTime.UtcNow,
        Pending,
        _intentId,
        _billCommandId,
        ChosenTier,
        _heldNote,
        _buyerName,
        _buyerPhone,
        _heldBillId,
        Lines.Count > 0 ? Total : null);

    private void SaveCart()
    {
        _carts.SaveCurrent(_session.Counter.Id, Snapshot());
        _api.SetCart(Lines.Count);
    }

    private void CartChanged()
    {
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(QtyText));
        OnPropertyChanged(nameof(ShowLooseBar));
        OnPropertyChanged(nameof(LooseTarget));
        if (Lines.Count == 0 && Pending is null && _intentId is null)
        {
            LetHeldBillGo(); // an empty bill holds nothing: discarding it releases the claim
            _api.SetCart(0);
            _carts.ClearCurrent(_session.Counter.Id);
            Total = PosFee = Rounding = TaxTotal = DiscountTotal = GrossTotal = 0;
            BillTier = null;
            ResetApproval();
            return;
        }

        // Persist first: a crash while the server quotes must not lose the cart.
        SaveCart();

        // Debounce: typing a quantity or barcodes in quick succession must not queue a
        // message to the store PC for every keystroke.
        _quoteDelay.Stop();
        _quoteDelay.Start();
    }

    private async Task QuoteAsync()
    {
        if (Lines.Count == 0)
        {
            return;
        }

        int version = ++_quoteVersion;
        // The lines as sent: the quote's answers are matched to these, whatever happens to
        // the bill while the quote is out.
        var lines = Lines.ToList();
        try
        {
            var quote = await _api.QuoteAsync(new QuoteRequest(
                Customer?.Id,
                RequestedTier,
                lines.Select(l => l.ToInput()).ToList(),
                ApprovalId,
                _session.Counter.Id));
            if (version != _quoteVersion)
            {
                return; // an older quote; the latest one decides
            }

            // The server decides: what each line costs, what the bill owes, what tax is shown
            // (exclusive or inclusive), and on which list everything was priced.
            for (int i = 0; i < lines.Count && i < quote.Lines.Count; i++)
            {
                lines[i].ApplyQuote(quote.Lines[i]);
            }

            SayPriceChanges(lines);

            OnPropertyChanged(nameof(QtyText));
            GrossTotal = quote.GrossTotal;
            DiscountTotal = quote.DiscountTotal;
            TaxTotal = quote.TaxTotal;
            PricesIncludeTax = quote.PricesIncludeTax;
            Rounding = quote.Rounding;
            PosFee = quote.PosFee;
            Total = quote.Total;
            BillTier = quote.PriceTier;
            AfterQuote(quote);
        }
        catch (ApiException ex) when (NoteManagerNeeded(ex))
        {
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
        }
        catch (StoreUnreachableException)
        {
            Shell.StoreReachable = false;
        }
    }

    private async Task LeaveOpenPaymentAsync(PaymentDialogViewModel dialog)
    {
        if (dialog.OpenIntent is not { } intent)
        {
            return;
        }

        try
        {
            var cancelled = await _api.CancelPaymentIntentAsync(intent.Id);
            if (cancelled.Status == PaymentIntentStatusDto.Paid)
            {
                OnIntentChanged(cancelled);
                Shell.Notify(
                    "The customer had already paid online. Press Pay (F9) to complete the bill with it.",
                    ToastKind.Warning);
            }
            else if (PaymentIntents.IsFinal(cancelled.Status))
            {
                OnIntentChanged(null);
            }
            else
            {
                Shell.Notify(
                    "The online payment was not cancelled by the gateway yet. If the customer pays anyway, a manager sees it under Online payments.",
                    ToastKind.Warning);
            }
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            Shell.Notify(
                "The online payment could not be cancelled now; the store PC cancels it when its time is up.",
                ToastKind.Warning);
        }
    }

    // ---- paying ----

    /// <summary>True while an online payment is attached to this bill: its amount and prices stay as they are.</summary>
    public bool HasOnlinePayment => _intentId is not null;

    /// <summary>
    /// Pay (F9): the payment dialog, then the bill goes to the store PC. A bill the store has not
    /// answered for is sent again as it was, with the same id.
    /// </summary>
    [RelayCommand]
    private async Task PayAsync()
    {
        var request = Pending;
        if (request is null)
        {
            if (Lines.Count == 0 || !await ReasonForUnweighedAsync() || (NeedsManager && !await AskManagerAsync()))
            {
                return;
            }

            _billCommandId ??= Guid.NewGuid();
            SaveCart();
            var dialog = new PaymentDialogViewModel(Total, Customer, _session.Store.Payments, _session.Store.MoneyAccounts,
                _api, WalkIn, _session.Store.Khata)
            {
                BillCommandId = _billCommandId.Value,
                CounterId = _session.Counter.Id,
                IntentChanged = OnIntentChanged,
            };
            if (_intentId is { } open && !await RunAsync(async () => dialog.Resume(await _api.PaymentIntentAsync(open))))
            {
                return;
            }

            bool paid = await Shell.ShowDialogAsync(dialog);
            dialog.Stop();
            if (!paid)
            {
                await LeaveOpenPaymentAsync(dialog);
                return;
            }

            request = new PostSaleRequest(_billCommandId.Value, _session.Counter.Id, Customer?.Id, RequestedTier,
                Lines.Select(l => l.ToInput()).ToList(), dialog.Payments(), dialog.CashTendered, _heldNote, ApprovalId,
                dialog.BuyerNameValue ?? _buyerName, dialog.BuyerPhoneValue ?? _buyerPhone, _heldBillId);
            Pending = request;
            SaveCart();
        }

        while (true)
        {
            try
            {
                Saved(await _api.PostSaleAsync(request), request);
                break;
            }
            catch (ApiException ex)
            {
                // A warning the seller accepts, or an approval, sends the same bill again.
                var next = await AnswerAsync(request, ex);
                if (next is null)
                {
                    Pending = null;
                    SaveCart();
                    if (!NoteManagerNeeded(ex))
                    {
                        Shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
                    }
                    return;
                }

                Pending = request = next;
                SaveCart();
            }
            catch (StoreUnreachableException)
            {
                Shell.StoreReachable = false;
                Shell.Notify("The store server is not answering. The bill is kept: press Pay (F9) again to send it.",
                    ToastKind.Error, "Check the store PC and the network cable.");
                return;
            }
        }

        if (_session.Receipt.AutoPrint && LastSale is { } sale)
        {
            var outcome = await _printer.PrintSaleAsync(sale);
            if (!outcome.Printed)
            {
                Shell.Notify(outcome.Message, ToastKind.Info);
            }
        }
    }

    /// <summary>The store's answer taken in: the bill is on screen as printed, and the till starts a new one.</summary>
    private void Saved(SaleDto sale, PostSaleRequest request)
    {
        Pending = null;
        _intentId = null;
        OnPropertyChanged(nameof(HasOnlinePayment));
        ResetCart();
        ResetApproval();
        LastSale = sale;
        LastReceipt = TextReceiptRenderer.Render(
            _session.WithLogo(ReceiptBuilder.ForSale(sale, _session.PrintStore, 0)), _session.ReceiptColumns);
        var cash = request.Payments.Where(p => p.Tender == TenderDto.Cash).Sum(p => p.Amount);
        Shell.Notify($"{sale.Number} saved: Rs {sale.Total:#,##0.00}.", ToastKind.Success,
            request.CashTendered > cash ? $"Change Rs {request.CashTendered - cash:#,##0.00}." : null);
    }

    /// <summary>The bill again with the seller's answer to a warning or a manager's approval; null when there is none.</summary>
    private async Task<PostSaleRequest?> AnswerAsync(PostSaleRequest request, ApiException ex)
    {
        if (KhataAsk.IsWarning(ex))
        {
            return await KhataAsk.ConfirmAsync(Shell, ex) ? request with { AcceptCreditWarning = true } : null;
        }

        if (KhataAsk.NeedsManager(ex) && request.CustomerId is { } customer)
        {
            var onAccount = request.Payments.Where(p => p.Tender == TenderDto.OnAccount).Sum(p => p.Amount);
            return await KhataAsk.ManagerAsync(Shell, _api, ex, request.CommandId, customer, onAccount) is { } credit
                ? request with { CreditApprovalId = credit }
                : null;
        }

        if (ExpiryAsk.IsWarning(ex))
        {
            return await ExpiryAsk.ConfirmAsync(Shell, ex) ? request with { AcceptExpiryWarning = true } : null;
        }

        if (ExpiryAsk.NeedsManager(ex))
        {
            return await ExpiryAsk.ManagerAsync(Shell, _api, ex, request.CommandId) is { } expiry
                ? request with { ExpiryApprovalId = expiry }
                : null;
        }

        return BelowCostProduct(ex) is { } product ? await AskBelowCostReasonAsync(request, product, ex.Message) : null;
    }

    // ---- below-cost reason ----

    private Guid? BelowCostProduct(ApiException ex) =>
        ex.Code == "discount.reason_required" && MayGiveBelowCostReason &&
        Guid.TryParse(ex.Field("productId"), out var id)
            ? id
            : null;

    /// <summary>
    /// The seller types the reason for selling a line below cost; it is kept with the bill.
    /// Null when the seller cancels.
    /// </summary>
    private async Task<PostSaleRequest?> AskBelowCostReasonAsync(PostSaleRequest request, Guid productId, string refusal)
    {
        var dialog = new ReasonDialogViewModel("Sell below cost",
            refusal + " The reason is kept with the bill.",
            "Save the bill",
            "e.g. clearance, old stock");
        if (!await Shell.ShowDialogAsync(dialog))
        {
            return null;
        }

        string reason = dialog.Reason.Trim();
        foreach (var line in Lines.Where(l => l.ProductId == productId))
        {
            line.BelowCostReason = reason;
        }

        return request with
        {
            Lines = request.Lines
                .Select(l => l.ProductId == productId ? l with { DiscountReason = reason } : l)
                .ToList(),
        };
    }

    // ---- reprint ----

    [RelayCommand]
    private async Task ReprintAsync()
    {
        if (LastSale is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var outcome = await _printer.PrintSaleAsync(LastSale);
            if (outcome.CopyNumber > 0)
            {
                LastReceipt = TextReceiptRenderer.Render(
                    _session.WithLogo(
                        ReceiptBuilder.ForSale(LastSale, _session.PrintStore, outcome.CopyNumber)),
                    _session.ReceiptColumns);
            }

            Shell.Notify(outcome.Message, outcome.Printed ? ToastKind.Success : ToastKind.Info);
        });
    }

    // ---- managers ----

    public bool NeedsManager => ManagerNeeded is not null;
    public bool HasApproval => ApprovedText is not null;

    /// <summary>This cashier's own discount limit: any discount above it needs a manager's approval.</summary>
    public decimal? DiscountLimit => DiscountWords.For(Shell.Store, _session.Staff.Role);

    /// <summary>The same rule in words: the label above the discount column.</summary>
    public string DiscountLimitText => DiscountLimit is { } limit
        ? $"Your limit: {limit:0.##} % off a line. More needs a manager's approval."
        : "You may give any discount.";

    /// <summary>Short form for the cart grid's header, where <see cref="DiscountLimitText"/> is too long.</summary>
    public string DiscountLimitShort => DiscountLimit is { } limit
        ? $"limit {limit:0.##} %"
        : string.Empty;

    /// <summary>The largest discount on any line right now; the manager approval needs to cover this.</summary>
    private decimal? LargestDiscount
    {
        get
        {
            var largest = Lines.Select(l => l.DiscountPercent ?? 0).DefaultIfEmpty(0).Max();
            return largest > 0 ? largest : null;
        }
    }

    private void DiscountLimitMayHaveChanged()
    {
        OnPropertyChanged(nameof(DiscountLimit));
        OnPropertyChanged(nameof(DiscountLimitText));
        OnPropertyChanged(nameof(DiscountLimitShort));
    }
    private Guid? ApprovalId => _approval?.Id;
    private bool MayGiveBelowCostReason => _session.Can("sale.below_cost") || _approval?.Permissions.Contains("sale.below_cost") == true;

    private bool NoteManagerNeeded(ApiException ex)
    {
        // An approval the store no longer accepts: forget it and quote again.
        if (ManagerApproval.IsStale(ex))
        {
            ForgetApproval();
            Shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
            _quoteDelay.Start();
            return true;
        }

        var missing = ManagerApproval.Lendable(ex, "sale");
        if (missing is null)
        {
            return false;
        }

        Need(missing);
        return true;
    }

    private void Need(string permission)
    {
        if (!_neededPermissions.Contains(permission))
        {
            _neededPermissions.Add(permission);
        }
        ManagerNeeded = "This bill needs a manager's approval for "
                        + string.Join(" and ", _neededPermissions.Select(ManagerApproval.Words))
                        + ".";
    }

    private void AfterQuote(QuoteResponse quote)
    {
        DiscountLimitMayHaveChanged();
        _neededPermissions.Remove("sale.price_override");
        _neededPermissions.Remove("sale.wholesale");
        bool belowCost = quote.Lines.Any(l => l.Warnings.Contains("below_cost"));
        if (belowCost && !MayGiveBelowCostReason)
        {
            Need("sale.below_cost");
            return;
        }

        _neededPermissions.Remove("sale.below_cost");
        ManagerNeeded = _neededPermissions.Count == 0 ? null : ManagerNeeded;
    }

    private void ForgetApproval()
    {
        _approval = null;
        ApprovedText = null;
    }

    private void ResetApproval()
    {
        ForgetApproval();
        _neededPermissions.Clear();
        ManagerNeeded = null;
    }

    [RelayCommand]
    private Task ManagerApprovalAsync() => AskManagerAsync();

    private async Task<bool> AskManagerAsync()
    {
        if (Lines.Count == 0 || IsLocked)
        {
            return false;
        }

        var missing = (_approval?.Permissions ?? []).Union(_neededPermissions).Distinct().ToList();
        if (missing.Count == 0)
        {
            missing.Add("sale.price_override");
        }

        var discounts = Lines.Where(l => l.DiscountPercent > 0)
            .Select(l => $"{l.DisplayTitle}: {l.DiscountPercent:0.##}% off").ToList();
        string reason = $"This bill of {(Lines.Count == 1 ? "1 line" : $"{Lines.Count} lines")} for {Customer?.Name ?? "a walk-in customer"}" +
                        (RequestedTier is { } t ? $" at {(t == PriceTierDto.Wholesale ? "wholesale" : "retail")} prices" : string.Empty) +
                        (discounts.Count > 0 ? $" ({string.Join("; ", discounts)})" : string.Empty);
        var approval = await ManagerApproval.AskAsync(Shell, _api,
            new CreateApprovalRequest("sale", missing, Guid.Empty, string.Empty,
                new QuoteRequest(Customer?.Id, RequestedTier, Lines.Select(l => l.ToInput()).ToList(), null, _session.Counter.Id)),
            reason, missing.Contains("sale.price_override") ? LargestDiscount : null);
        if (approval is null)
        {
            return false;
        }

        _approval = approval;
        _neededPermissions.Clear();
        ManagerNeeded = null;
        ApprovedText = $"Approved by {approval.ApprovedByName} for {string.Join(" and ", approval.Permissions.Select(ManagerApproval.Words))}. A change to the bill needs a new approval.";
        await QuoteAsync();
        return true;
    }

    // ---- held bills ----

    /// <summary>The shop's held-bill rules; null when this terminal has no store (no hand-over).</summary>
    private HeldBillSettingsDto? HeldRules => _session.Store.HeldBills;

    /// <summary>True on an online terminal: holding goes to the store PC, not to this till.</summary>
    public bool HoldsOnStorePc => HeldRules is not null;

    /// <summary>The store's id for the held bill this bill was resumed from, if any.</summary>
    public Guid? ResumedHeldBillId => _heldBillId;

    [RelayCommand]
    private Task HoldAsync() => HoldBillAsync(askNote: false);

    [RelayCommand]
    private Task HoldWithNoteAsync() => HoldBillAsync(askNote: true);

    private async Task HoldBillAsync(bool askNote)
    {
        if (Lines.Count == 0 || IsLocked)
        {
            return;
        }

        if (HasOnlinePayment)
        {
            Shell.Notify("A bill with an online payment cannot be put on hold. Finish it first.",
                ToastKind.Warning);
            return;
        }

        var rules = HeldRules;
        if (rules is null)
        {
            // No store PC: the bill is held on this till.
            _carts.Hold(_session.Counter.Id, Snapshot());
            ResetCart();
            HeldCount = _carts.Held(_session.Counter.Id).Count;
            Shell.Notify("Bill put on hold. It reserves no stock.", ToastKind.Info);
            return;
        }

        if (rules.MaxPerCounter is { } max && _heldBillId is null && _counterHeld >= max)
        {
            Shell.Notify(
                $"{_session.Counter.Name} already has {max} held {(max == 1 ? "bill" : "bills")}, the most this shop allows. Finish or discard one first.",
                ToastKind.Warning, "held_bill.limit_reached");
            return;
        }

        string? note = _heldNote;
        if (askNote || (rules.NoteIsRequired && note is null))
        {
            var dialog = new HoldNoteDialogViewModel(rules.NoteIsRequired, note);
            if (!await Shell.ShowDialogAsync(dialog))
            {
                return;
            }

            note = dialog.NoteValue;
        }

        _heldNote = note;
        var snapshot = Snapshot();
        try
        {
            await _api.HoldBillAsync(HeldBillHandOver.Request(snapshot, _session.Counter.Id, false));
            Shell.StoreReachable = true;
            ResetCart();
            Shell.Notify("Bill held on the store PC" + (note is null ? string.Empty : ": " + note) + ". It reserves no stock.",
                ToastKind.Info);
        }
        catch (StoreUnreachableException)
        {
            // Hold it on this till and hand it over when the store answers.
            Shell.StoreReachable = false;
            _carts.Hold(_session.Counter.Id, snapshot);
            ResetCart();
            Shell.Notify(
                "The store PC is not answering: the bill is held on this till and handed to the store PC when it answers.",
                ToastKind.Warning);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
            return;
        }

        await RefreshHeldAsync();
    }

    [RelayCommand]
    private async Task ResumeAsync()
    {
        if (IsLocked || HasOnlinePayment)
        {
            return;
        }

        if (HeldRules is null)
        {
            await ResumeFromThisTillAsync();
            return;
        }

        await HandOverAsync(); // a bill held while the store did not answer goes first
        HeldBillListDto? list = null;
        try
        {
            list = await _api.HeldBillsAsync(_session.Counter.Id);
            Shell.StoreReachable = true;
            _storeCounterHeld = list.CounterCount;
            _counterHeld = list.CounterCount + _carts.Held(_session.Counter.Id).Count;
        }
        catch (StoreUnreachableException)
        {
            Shell.StoreReachable = false;
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
            return;
        }

        var local = _carts.Held(_session.Counter.Id);
        HeldCount = (list?.Items.Count ?? 0) + local.Count;
        if (HeldCount == 0)
        {
            Shell.Notify(list is null
                ? "No bill is held on this till, and the store PC is not answering."
                : "No bills are held.", ToastKind.Info);
            return;
        }

        var dialog = new HeldBillsDialogViewModel(Shell, _api, _session, list, local,
            HeldBillsDialogViewModel.Purpose.Resume, _session.Counter.Id, _heldBillId);
        if (await Shell.ShowDialogAsync(dialog))
        {
            if (dialog.ChosenBill is { } bill)
            {
                await ResumeClaimedAsync(bill);
                return;
            }

            if (dialog.ChosenLocal is { } cart)
            {
                if (!await PutCurrentAsideAsync())
                {
                    return;
                }

                _carts.Release(_session.Counter.Id, cart.Id);
                await RestoreAsync(cart);
                Shell.Notify("Resumed the bill held on this till. Prices and stock are checked again now.", ToastKind.Info);
            }
        }

        await RefreshHeldAsync();
    }

    /// <summary>Restore a bill the store PC claimed for this resume.</summary>
    public async Task ResumeClaimedAsync(HeldBillDto held)
    {
        if (!await PutCurrentAsideAsync(except: held.Id))
        {
            // Nothing changed hands: hand the claim back.
            try
            {
                await _api.ReleaseHeldBillAsync(held.Id, _session.Counter.Id);
            }
            catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
            {
            }

            return;
        }

        // Stop renewing the claim on the bill put aside before taking up the new one.
        StopClaim();
        _heldBillId = null;
        var cart = new CartStore.Cart(
            held.Id,
            held.CustomerId,
            held.CustomerId is null ? null : held.CustomerName,
            held.Lines.Select(l => new CartStore.CartLine(
                l.ProductId, l.UnitId, l.Sku, l.Title, l.UnitCode, l.Qty, l.DiscountPercent, l.Measure, l.UnitPrice)).ToList(),
            DateTime.UtcNow,
            null,
            null,
            null,
            held.PriceTier,
            held.Note,
            held.BuyerName,
            held.BuyerPhone,
            held.Id,
            held.Value);
        await RestoreAsync(cart);
        _heldPrices = held.Lines.Select(l => l.UnitPrice).ToList();
        SaveCart();
        StartClaim();
        Shell.Notify(
            "Resumed" + (held.Note is { } n ? ": " + n : string.Empty) + ". Prices and stock are checked again now.",
            ToastKind.Info);
        await RefreshHeldAsync();
    }

    /// <summary>
    /// Put the current bill aside so another can take the till: held on this till when the
    /// store PC is not answering, otherwise on the store PC. Nothing lost either way.
    /// </summary>
    private async Task<bool> PutCurrentAsideAsync(Guid? except = null)
    {
        if (Lines.Count == 0 || _cartId == except)
        {
            return true;
        }

        await HoldBillAsync(askNote: false);
        return Lines.Count == 0;
    }

    /// <summary>No store PC: the only holding is the held-carts list on this till.</summary>
    private async Task ResumeFromThisTillAsync()
    {
        var held = _carts.Held(_session.Counter.Id);
        if (held.Count == 0)
        {
            return;
        }

        var dialog = new HeldCartsDialogViewModel(held);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Selected is { } cart)
        {
            if (Lines.Count > 0)
            {
                _carts.Hold(_session.Counter.Id, Snapshot());
            }

            _carts.Release(_session.Counter.Id, cart.Id);
            await RestoreAsync(cart);
            HeldCount = _carts.Held(_session.Counter.Id).Count;
        }
    }

    /// <summary>
    /// Hand bills held on this till to the store PC (insertion order). A bill the store
    /// refuses is dropped with a notice.
    /// </summary>
    private async Task HandOverAsync()
    {
        var outcome = await HeldBillHandOver.RunAsync(_api, _carts, _session);
        if (outcome.Handed > 0)
        {
            Shell.Notify(
                $"{outcome.Handed} {(outcome.Handed == 1 ? "bill held on this till was" : "bills held on this till were")} handed to the store PC.",
                ToastKind.Info);
        }

        foreach (string message in outcome.Dropped)
        {
            Shell.Notify(message, ToastKind.Warning, "Taken off this till");
        }
    }

    public async Task RefreshHeldAsync()
    {
        var rules = HeldRules;
        if (rules is null)
        {
            HeldCount = _carts.Held(_session.Counter.Id).Count;
            return;
        }

        await HandOverAsync();
        int local = _carts.Held(_session.Counter.Id).Count;
        try
        {
            var list = await _api.HeldBillsAsync(_session.Counter.Id);
            _storeCounterHeld = list.CounterCount;
            _counterHeld = list.CounterCount + local;
            HeldCount = list.Items.Count(i => i.Id != _heldBillId) + local;
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            _counterHeld = _storeCounterHeld + local;
            HeldCount = local;
        }
    }

    [RelayCommand]
    private async Task ClearCartAsync()
    {
        if (IsLocked)
        {
            return;
        }

        if (HasOnlinePayment)
        {
            Shell.Notify(
                "This bill has an online payment. Finish the bill with it; a payment that is not needed is given back by a manager (Online payments).",
                ToastKind.Warning);
            return;
        }

        // Resumed from a hold: clearing is a discard. It is recorded with who/when/why so it
        // shows on the manager's hold report; nothing is discarded until the reason is typed
        // and the store confirms.
        if (_heldBillId is { } heldId && Lines.Count > 0)
        {
            var reason = await HeldBillActions.AskReasonAsync(Shell, "Discard the held bill",
                "This bill was resumed from the held bills. Discarding it is recorded for the manager: who, when, why, the items and the value.");
            if (reason is null || !await HeldBillActions.DiscardAsync(Shell, _api, heldId, _session.Counter.Id, reason, true,
                    $"Discard the held bill of {Lines.Count} {(Lines.Count == 1 ? "line" : "lines")} (Rs {Total:#,##0.00})"))
            {
                return;
            }

            Shell.Notify("Held bill discarded. It is kept as a record for the manager.", ToastKind.Info);
        }

        ResetCart();
    }

    private void ResetCart()
    {
        StopClaim();
        _heldBillId = null;
        _heldNote = null;
        _heldPrices = null;
        _buyerName = null;
        _buyerPhone = null;
        HeldNoteText = null;
        Lines.Clear();
        Customer = null;
        ChosenTier = null;
        BillTier = null;
        _cartId = Guid.NewGuid();
        _billCommandId = null;
        _carts.ClearCurrent(_session.Counter.Id);
    }

    /// <summary>
    /// Every line of a resumed held bill was removed: hand the claim back to the store PC,
    /// so the bill is in the held bills list again.
    /// </summary>
    private void LetHeldBillGo()
    {
        if (_heldBillId is not { } held)
        {
            return;
        }

        StopClaim();
        _heldBillId = null;
        _heldNote = null;
        _heldPrices = null;
        HeldNoteText = null;
        _cartId = Guid.NewGuid();
        _ = ReleaseQuietlyAsync(held);
        Shell.Notify("Every line was removed: the held bill stays held and is back in the held bills list.",
            ToastKind.Info);
    }

    private async Task ReleaseQuietlyAsync(global::System.Guid id)
    {
        try
        {
            await _api.ReleaseHeldBillAsync(id, _session.Counter.Id);
            await RefreshHeldAsync();
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
        }
    }

    /// <summary>Keep the held bill taken by this till until it is finished.</summary>
    private void StartClaim()
    {
        if (_heldBillId is null)
        {
            return;
        }

        HeldNoteText = _heldNote;
        if (_claimTimer is null)
        {
            _claimTimer = new global::System.Windows.Threading.DispatcherTimer { Interval = global::System.TimeSpan.FromMinutes(1) };
            _claimTimer.Tick += async (_, _) => await Background.RunAsync(RenewClaimAsync, "background: held bill claim");
        }

        _claimTimer.Start();
    }

    private void StopClaim() => _claimTimer?.Stop();

    public async global::System.Threading.Tasks.Task RenewClaimAsync()
    {
        if (_heldBillId is not { } held || Lines.Count == 0)
        {
            StopClaim();
            return;
        }

        try
        {
            await _api.ClaimHeldBillAsync(held, _session.Counter.Id);
        }
        catch (ApiException ex) when (ex.Code is "held_bill.in_use" or "held_bill.closed"
            or "held_bill.other_counter" or "not_found")
        {
            StopClaim();
            _heldBillId = null;
            HeldNoteText = null;
            _cartId = Guid.NewGuid();
            SaveCart();
            Shell.Notify(ex.Message + " The bill on this till is no longer that held bill: check with the other till before taking payment.",
                ToastKind.Warning, ex.Code);
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
        }
    }

    // ---- price changes since holding ----

    /// <summary>
    /// Say what changed since the bill was put on hold. The bill goes to the register
    /// with today's prices.
    /// </summary>
    private void SayPriceChanges(global::System.Collections.Generic.IReadOnlyList<CartLineViewModel> lines)
    {
        var quoted = _heldPrices;
        if (quoted is null)
        {
            return;
        }

        _heldPrices = null; // once: line amounts change afterwards (discounts, quantity edits)
        string? text = PriceChangeText(lines.Select(
            (l, i) => (l.DisplayTitle, i < quoted.Count ? quoted[i] : (decimal?)null, l.UnitPrice)).ToList());

        if (text is not null)
        {
            Shell.Notify(text, ToastKind.Warning, "The bill shows today's prices.");
        }
    }

    public static string? PriceChangeText(
        global::System.Collections.Generic.IReadOnlyList<(string Line, decimal? WasUnitPrice, decimal NowUnitPrice)> lines)
    {
        var changed = lines.Where(l => l.WasUnitPrice is { } was && was != l.NowUnitPrice).ToList();
        if (changed.Count == 0)
        {
            return null;
        }

        string detail = string.Join(", ", changed.Take(3).Select(l =>
            $"{l.Line} {Rupees(l.WasUnitPrice!.Value)} → {Rupees(l.NowUnitPrice)}"));
        int more = changed.Count - 3;
        return $"Prices changed since this bill was held: {detail}" + (more > 0 ? $" and {more} more" : string.Empty) + ".";
    }

    internal static string Rupees(decimal value) =>
        "Rs " + value.ToString("#,##0.##", CultureInfo.InvariantCulture);

    // ---- weighing ----

    /// <summary>Whether the till has a scale connection at all; without one the weigh panel stays hidden.</summary>
    public bool ShowScaleBar => _scale.IsConfigured;

    /// <summary>The loose-weight bar shows with a scale, or while the bill holds a loose item.</summary>
    public bool ShowLooseBar => ShowScaleBar || Lines.Any(l => l.Loose);

    /// <summary>Which loose item the weight buttons work on: the selected line, if it is loose.</summary>
    public string LooseTarget
    {
        get
        {
            var line = SelectedLine;
            return line is { Loose: true } ? "for " + line.DisplayTitle : "Select a loose item on the bill";
        }
    }

    private readonly TillScale _scale;
    private global::System.Windows.Threading.DispatcherTimer? _scaleTimer;

    [ObservableProperty]
    private ScaleStatus? _scaleStatus;

    [ObservableProperty]
    private string _simulatedKg = "0.625";

    [ObservableProperty]
    private string _askedAmount = string.Empty;

    private void StartScale()
    {
        OnPropertyChanged(nameof(ShowScaleBar));
        OnPropertyChanged(nameof(ShowLooseBar));
        if (!_scale.IsConfigured)
        {
            return;
        }

        _scale.Changed -= RefreshScale;
        _scale.Changed += RefreshScale;
        _ = Background.RunAsync(_scale.StartAsync, "background: scale start");
        _scaleTimer = new global::System.Windows.Threading.DispatcherTimer
            {
                Interval = global::System.TimeSpan.FromMilliseconds(400),
            };
        _scaleTimer.Tick += (_, _) => RefreshScale();
        _scaleTimer.Start();
        RefreshScale();
    }

    private void RefreshScale()
    {
        if (Shell.Page != this || Shell.Main.Screen != Shell)
        {
            // Another screen is showing: stop listening to the scale and stop the timer.
            _scale.Changed -= RefreshScale;
            _scaleTimer?.Stop();
            _scaleTimer = null;
            return;
        }

        ScaleStatus = _scale.Status();
        RefreshWeighHints();
    }

    /// <summary>
    /// A line waiting for its weight invites the weigh (F3) while the scale reads weights;
    /// other lines show no hint.
    /// </summary>
    private void RefreshWeighHints()
    {
        string? invite = _scale.ReadsWeights ? "Put it on the scale · F3" : null;
        foreach (var line in Lines)
        {
            line.WeighHint = line.AwaitingWeight ? invite : null;
        }
    }

    [RelayCommand]
    private void CaptureWeight()
    {
        if (IsLocked || !_scale.IsConfigured)
        {
            return;
        }

        if (!_scale.ReadsWeights)
        {
            Shell.Notify("PriveLio does not read weights from this scale yet. Type the weight in QTY.",
                ToastKind.Info);
            return;
        }

        // The weight goes to the selected line, which must be one that takes a weight.
        var selected = SelectedLine;
        if (selected is null || !selected.CanTakeWeight)
        {
            Shell.Notify("Choose the loose item first: scan it or pick it, then capture its weight.",
                ToastKind.Warning, "Only an item sold loose by the kg or gram takes its weight from the scale.");
            return;
        }

        var take = _scale.Capture();
        if (!take.Check.Ok || take.Reading is null)
        {
            Shell.Notify(take.Check.Message ?? "The scale gave no weight.", ToastKind.Warning);
            RefreshScale();
            return;
        }

        var target = WeighInto(selected, take.Check.NetKg,
            new LineMeasureInput("scale", take.Reading.DeviceId, take.Reading.Raw, null, null), CartChanged);
        if (target.New)
        {
            Lines.Add(target.Line);
        }

        SelectedLine = target.Line;
        RefreshScale();
    }

    [RelayCommand]
    private void WeighAgain()
    {
        if (!_scale.ReadsWeights)
        {
            return;
        }

        _scale.Rearm();
        RefreshScale();
    }

    [RelayCommand]
    private void Simulate(string mode)
    {
        if (!_scale.IsSimulator)
        {
            return;
        }

        if (mode == "empty")
        {
            _scale.Simulate(0, stable: true, overload: false);
            return;
        }

        decimal? kg = Parse.Decimal(SimulatedKg);
        if (kg is null or < 0)
        {
            Shell.Notify("Type a weight in kg, such as 0.625.", ToastKind.Warning);
            return;
        }

        _scale.Simulate(kg, stable: mode != "moving", overload: false);
    }

    // ---- sell by amount ----

    /// <summary>The customer asks for Rs X of the selected loose item (or of <paramref name="chosen"/>); the cashier types X.</summary>
    [RelayCommand]
    private async Task ByAmountAsync(CartLineViewModel? chosen)
    {
        if (IsLocked || AmountLine(chosen ?? SelectedLine) is not { } line)
        {
            return;
        }

        var unit = line.Units.First(u => u.IsBase);
        // The line's own price when it is priced at its base unit; the base unit's retail
        // price otherwise.
        decimal? suggested = !line.Unit.IsBase || line.UnitPrice <= 0
            ? unit.RetailPrice
            : line.UnitPrice;

        var dialog = new AmountDialogViewModel(
            line.DisplayTitle,
            unit.Code,
            suggested,
            line.Measure?.Amount);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Amount is { } amount && Lines.Contains(line))
        {
            SellByAmount(line, amount);
        }
    }

    /// <summary>The keypad's "Asked for" button: sell <see cref="AskedAmount"/> at the selected loose item.</summary>
    [RelayCommand]
    private void AskedFor()
    {
        if (IsLocked || AmountLine(SelectedLine) is not { } line)
        {
            return;
        }

        if (AmountDialogViewModel.ParseAmount(AskedAmount) is { } amount)
        {
            SellByAmount(line, amount);
            AskedAmount = string.Empty;
        }
        else
        {
            Shell.Notify(
                "Type the rupees the customer asks for, above 0 and with at most 2 decimals, such as 50 or 120.50.",
                ToastKind.Warning);
        }
    }

    private void SellByAmount(CartLineViewModel line, decimal amount)
    {
        line.SetAmount(amount);
        SelectedLine = line;
        RefreshWeighHints();
    }

    /// <summary>
    /// The line an amount sale works on, or null with the reason told to the cashier:
    /// the selected one must be a loose item sold by its base unit, not from a label.
    /// </summary>
    private CartLineViewModel? AmountLine(CartLineViewModel? line)
    {
        if (line is null)
        {
            Shell.Notify("Choose the loose item first, then sell it by amount (F6, or Customer asks for Rs).",
                ToastKind.Warning);
            return null;
        }

        if (!line.Loose)
        {
            Shell.Notify($"{line.DisplayTitle} is not sold loose: sell it by the piece or pack.", ToastKind.Warning);
            return null;
        }

        if (line.IsLabel)
        {
            Shell.Notify("This line's weight comes from its scale label.", ToastKind.Warning);
            return null;
        }

        if (!line.Units.Any(u => u.IsBase))
        {
            Shell.Notify($"{line.DisplayTitle} is not sold by its base unit, so it cannot be sold by amount.", ToastKind.Warning);
            return null;
        }

        return line;
    }

    /// <summary>The quick weight buttons: the selected loose line takes the tapped weight.</summary>
    [RelayCommand]
    private void QuickWeight(string kg)
    {
        if (IsLocked || Parse.Decimal(kg) is not { } weight || weight <= 0)
        {
            return;
        }

        var line = SelectedLine;
        if (line is not { Loose: true })
        {
            Shell.Notify("Choose the loose item first: scan it or pick it, then tap its weight.", ToastKind.Warning);
            return;
        }

        if (line.IsLabel)
        {
            Shell.Notify("This line's weight comes from its scale label.", ToastKind.Warning);
            return;
        }

        // A loose line in a unit that is not sold by weight takes no weight.
        if (!line.CanTakeWeight)
        {
            Shell.Notify($"{line.DisplayTitle} is not sold by weight in this unit. Type its quantity in QTY.", ToastKind.Warning);
            return;
        }

        OnQtyTyped(line, line.WeightToQty(weight));
    }

    /// <summary>
    /// A quantity typed by hand. When the scale on this till weighs the line, the seller
    /// says why the weight was typed; the reason is kept with the bill.
    /// </summary>
    private void OnQtyTyped(CartLineViewModel line, decimal qty)
    {
        if (IsLocked)
        {
            return;
        }

        // No real change: a CommitEdit or lost-focus pass can push the same quantity: no quote round trip.
        if (qty <= 0 || qty == line.Qty || line.IsLabel)
        {
            return;
        }

        if (NeedsWeightReason(line, _scale.WeighsHere))
        {
            _ = TypedWithReasonAsync(line, qty);
        }
        else
        {
            line.ApplyTyped(qty);
            RefreshWeighHints();
        }
    }

    /// <summary>True when the line's quantity is weighed here: the scale weighs on this till and the line takes a weight.</summary>
    public static bool NeedsWeightReason(CartLineViewModel line, bool weighsHere) => weighsHere && line.CanTakeWeight;

    private async Task TypedWithReasonAsync(CartLineViewModel line, decimal qty)
    {
        string? reason = await AskWeightReasonAsync(
            $"The scale on this till is connected. Typing {qty.ToString("0.###", CultureInfo.InvariantCulture)} "
            + $"{line.Unit.Code} for {line.DisplayTitle} passes it over.");
        if (reason is not null && Lines.Contains(line))
        {
            line.ApplyTyped(qty, reason);
            RefreshWeighHints();
        }
    }

    /// <summary>
    /// Lines still waiting for their weight: the seller weighs them (F3) or says why the
    /// quantity shown is billed. False when the seller goes back to weighing.
    /// </summary>
    private async Task<bool> ReasonForUnweighedAsync()
    {
        var unweighed = Lines.Where(l => l.AwaitingWeight).ToList();
        if (unweighed.Count == 0 || !_scale.WeighsHere)
        {
            return true;
        }

        string names = string.Join(", ", unweighed.Select(l => l.DisplayTitle).Distinct());
        string? reason = await AskWeightReasonAsync(
            $"{names} {(unweighed.Count == 1 ? "was" : "were")} not weighed on the scale. "
            + $"Weigh {(unweighed.Count == 1 ? "it" : "them")} (F3), or bill the quantity shown.");
        if (reason is null)
        {
            return false; // goes back to weighing
        }

        foreach (var line in unweighed)
        {
            line.ApplyTyped(line.Qty, reason);
        }

        return true;
    }

    /// <summary>One place for the weight-reason prompt wording and label.</summary>
    private async Task<string?> AskWeightReasonAsync(string message)
    {
        var dialog = new ReasonDialogViewModel("Typed weight",
            message + " Say why; it is kept with the bill.",
            "Use the typed weight",
            "e.g. pack too big for the scale, scale being cleaned");
        return await Shell.ShowDialogAsync(dialog) ? dialog.Reason.Trim() : null;
    }

    /// <summary>
    /// Whether one more of the same may be added to this line: only when nothing measured
    /// it, or it was typed by hand without a reason, and the scale does not weigh it here.
    /// </summary>
    private bool CanAddOneTo(CartLineViewModel line)
    {
        return line.Measure is null or { Source: "manual", Reason: null }
               && (!line.CanTakeWeight || !_scale.ReadsWeights);
    }

    /// <summary>
    /// Reads a scanned scale label: the item its code names and the weight it carries, or
    /// the Problem to show the cashier.
    /// </summary>
    public static LabelRead ReadLabel(ScanResultDto scan)
    {
        if (scan.Label is not { } label)
        {
            return new LabelRead(null, 0, null, $"{scan.Code} is not a scale label.");
        }

        if (label.Problem is { Length: > 0 } problem)
        {
            return new LabelRead(null, 0, null, problem);
        }

        if (scan.Matches.Count != 1)
        {
            return new LabelRead(null, 0, null, $"No item has scale item code {label.ItemCode}. Set it on the item (Catalog › the item › Scale item code).");
        }

        if (label.BaseQty is not { } grams || grams <= 0)
        {
            return new LabelRead(null, 0, null, "This label carries no weight, so it cannot be billed as one. Weigh the pack, or type its weight.");
        }

        return new LabelRead(scan.Matches[0], grams, new LineMeasureInput("label", null, scan.Code, null, null), null);
    }

    /// <summary>A label line: the product at the unit the code named, quantity = base amount, with the line-scope measure attached.</summary>
    public static CartLineViewModel LabelLine(ProductDetailDto product, LabelRead read, Action changed)
    {
        var unit = product.Units.FirstOrDefault(u => u.Id == read.Match!.UnitId)
                   ?? product.Units.Single(u => u.IsBase);
        return new CartLineViewModel(
            product.Id, product.Sku, product.Title, product.Variant, product.Units,
            unit, read.Qty, changed, product.AllowFractionalBase, read.Measure)
        { UrduName = product.UrduName };
    }

    /// <summary>
    /// Weigh the net kg into the selected line: a line waiting for its weight takes it;
    /// otherwise a new line of the same item carries the weight, so weights of the same item
    /// can be mixed in one bill.
    /// </summary>
    public static (CartLineViewModel Line, bool New) WeighInto(CartLineViewModel selected, decimal netKg,
        LineMeasureInput measure, Action changed)
    {
        decimal qty = selected.WeightToQty(netKg);
        if (selected.AwaitingWeight)
        {
            selected.ApplyMeasured(qty, measure);
            return (selected, false);
        }

        return (selected.Another(qty, measure, changed), true);
    }

    /// <summary>
    /// What the quick-add offers this cashier: nothing when the shop has it off; a direct add
    /// for those holding the permission, owners, managers, and cashiers where the shop lets
    /// cashiers add; otherwise an add that needs approval.
    /// </summary>
    public static QuickAddOffer QuickAddFor(QuickAddSettingsDto? settings, string role, bool holdsPermission)
    {
        if (settings is null || !settings.IsOn)
        {
            return QuickAddOffer.None;
        }

        bool may = holdsPermission || role is "owner" or "manager";
        return may || (settings.Mode == "cashiers" && role == "cashier")
            ? QuickAddOffer.Add
            : QuickAddOffer.AskManager;
    }

    public QuickAddOffer QuickAddOfferNow => QuickAddFor(
        _session.Store.QuickAdd, _session.Staff.Role, _session.Can("catalog.quick_add"));

    /// <summary>
    /// Offers to make up an item for <paramref name="code"/>: only when the shop's quick-add
    /// setting offers it to this cashier, and only for a fully typed code (LooksLikeCode);
    /// a name gets the normal "nothing matches" warning instead. Returns whether the item
    /// was made and added to the bill.
    /// </summary>
    public async Task<bool> OfferQuickAddAsync(string code)
    {
        var offer = QuickAddOfferNow;
        if (offer is QuickAddOffer.None || !LooksLikeCode(code))
        {
            return false;
        }

        var defaults = _session.Store.ItemDefaults;
        var dialog = new QuickAddDialogViewModel(_api, Shell, code, offer, defaults?.TaxRate ?? 0m,
            _session.NewItemsSoldLoose,
            _session.Can("stock.adjust"))
        {
            PricesIncludeTax = _session.Store.TaxPrices?.PricesIncludeTax == true,
        };
        await dialog.LoadAsync();
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } item)
        {
            return false;
        }

        AddNewItem(item, dialog.SavedUnitId);
        if (dialog.IsExistingItem)
        {
            Shell.Notify(
                $"Added the code {code} to {item.Title} ({item.Sku}) and put it on the bill.",
                ToastKind.Success,
                "Marked for review: the back office checks it in Catalog.");
        }
        else
        {
            Shell.Notify(
                $"Added {item.Title} ({item.Sku}) and put it on the bill.",
                ToastKind.Success,
                (item.OnHandBase > 0
                    ? item.OnHandBase.ToString("#,##0.###", CultureInfo.InvariantCulture) + " " +
                      item.Units.Single(u => u.IsBase).Code + " in stock as its opening stock. "
                    : string.Empty) + "Marked for review: the back office checks it in Catalog.");
        }

        return true;
    }

    /// <summary>Puts a freshly made item on the bill, or one more of it on a line that already has it.</summary>
    private void AddNewItem(ProductDetailDto item, Guid? unitId = null)
    {
        UnitDto unit = item.Units.FirstOrDefault(u => u.Id == unitId) ?? item.Units.Single(u => u.IsBase);
        var existing = Lines.FirstOrDefault(l =>
            l.ProductId == item.Id && l.Unit.Id == unit.Id && CanAddOneTo(l));
        if (existing is not null)
        {
            existing.ApplyTyped(existing.Qty + 1);
            SelectedLine = existing;
            return;
        }

        var line = new CartLineViewModel(item.Id, item.Sku, item.Title, item.Variant, item.Units,
            unit, 1, CartChanged, item.AllowFractionalBase)
        { QtyTyped = OnQtyTyped, UrduName = item.UrduName };
        Lines.Add(line);
        SelectedLine = line;
        RefreshWeighHints(); // a new product line just arrived; if loose ones are waiting, say so
    }

    public enum EnterAction
    {
        Nothing,
        AddHighlighted,
        LookUp,
    }
}
