/*
 * Drives a suppliers screen with two modes: a paged, filterable list of supplier accounts, and a
 * detail view of one supplier with statement, bills, purchases, returns and orders tabs. Editing
 * the search text or the balance filter reloads the list from page 1. Setting Supplier switches to
 * the detail view. OpenAsync clears the previous supplier's data and then loads whichever tab the
 * user may see first. After each payment, advance, refund or opening-balance dialog posts, the
 * supplier and its current tab are fetched again, and server calls run inside the base class's
 * RunAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SuppliersViewModel : ExportPageViewModel
{
    /// <summary>Any / What we owe / Advance with them.</summary>
    private static readonly IReadOnlyList<FilterOption> BalanceOptions =
    [
        new(null, "Any balance"),
        new("payable", "We owe them"),
        new("advance", "Advance with them")
    ];

    private readonly StoreApi api;
    private readonly ReceiptPrinter printer;

    public SuppliersViewModel(ShellViewModel shell, StoreApi api, Session session, ReceiptPrinter printer) : base(shell, session)
    {
        this.api = api;
        this.printer = printer;
        // Pager starts fresh with the view model; LoadListAsync keeps it in step with each server
        // response.
        Pager = new Pager();
    }

    [ObservableProperty] private string query = string.Empty;
    /// <summary>
    /// Starts on the "Any balance" option, whose Value is null, so the first load is unfiltered.
    /// </summary>
    [ObservableProperty] private FilterOption balance = BalanceOptions[0];
    [ObservableProperty] private SupplierListDto? totals;

    /// <summary>
    /// Supplier is the mode switch: null shows the list and non-null shows the detail view. Every
    /// property derived from it is re-announced here so the bindings refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(IsDetail), nameof(IsList), nameof(CanRefundAdvance), nameof(Details), nameof(BalanceTone))]
    private SupplierDto? supplier;

    /// <summary>
    /// Statement feeds both the statement and bills tabs; null means nothing has been loaded for
    /// the open supplier yet.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenBillsText), nameof(OpenBillsCount), nameof(HasOpeningLine), nameof(ClosingText), nameof(UnpaidBills))]
    private SupplierStatementDto? statement;

    /// <summary>statement / bills / purchases / returns / orders.</summary>
    [ObservableProperty] private string tab = "statement";

    public override string Title => Supplier?.Name ?? "Suppliers";
    /// <summary>
    /// Joins only the non-blank contact person and phone with " · ". For example, a contact person
    /// with no phone gives just the contact person, and both blank gives "Supplier".
    /// </summary>
    public override string Subtitle => Supplier is { } s
        ? (string.Join(" · ", new[] { s.ContactPerson, s.Phone }.Where(v => !string.IsNullOrWhiteSpace(v))) is { Length: > 0 } line ? line : "Supplier")
        : "What you owe suppliers";

    public IReadOnlyList<FilterOption> Balances => BalanceOptions;
    public ObservableCollection<SupplierDto> Suppliers { get; } = [];

    public Pager Pager { get; }

    public bool CanAdd => Session.Can("parties.edit");

    public override Task LoadAsync() => LoadListAsync(1);

    /// <summary>
    /// Sends the trimmed query, the filter value (falling back to the first option if Balance is
    /// null), the page and the pager's size. It then replaces the rows, keeps the whole response as
    /// Totals and moves the pager to the page and total the server reports.
    /// </summary>
    private Task LoadListAsync(int page) => RunAsync(async () =>
    {
        var list = await api.SupplierAccountsAsync(Query.Trim(), (Balance ?? Balances[0]).Value, page, Pager.PageSize);
        Suppliers.Clear();
        foreach (var supplier in list.Items) Suppliers.Add(supplier);
        Totals = list;
        Pager.Update(list.Page, list.Total);
    });

    /// <summary>
    /// The task is discarded, and any change of filter goes back to page 1 because the old page
    /// number no longer applies.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = LoadListAsync(1);
    partial void OnBalanceChanged(FilterOption value) => _ = LoadListAsync(1);
    /// <summary>
    /// Called on every supplier change, because what this page exports depends on whether a
    /// supplier is open.
    /// </summary>
    partial void OnSupplierChanged(SupplierDto? value) => ReportLanguageChanged();

    partial void OnTabChanged(string value)
    {
        // The five tab flags are computed from Tab, so each must be re-announced for the tab
        // buttons to follow.
        foreach (var name in new[] { nameof(IsStatementTab), nameof(IsBillsTab), nameof(IsPurchasesTab), nameof(IsReturnsTab), nameof(IsOrdersTab) })
            OnPropertyChanged(name);
        // Switching tabs fetches that tab's data; the result is not awaited here.
        _ = LoadTabAsync();
    }

    /// <summary>
    /// The next page is worked out from the pager's current page; the response then sets the page
    /// actually shown.
    /// </summary>
    [RelayCommand] private Task NextPageAsync() => LoadListAsync(Pager.Page + 1);
    [RelayCommand] private Task PreviousPageAsync() => LoadListAsync(Pager.Page - 1);
    /// <summary>
    /// Index 1 is the "payable" option and index 2 is "advance"; assigning Balance goes through
    /// OnBalanceChanged, which reloads the list.
    /// </summary>
    [RelayCommand] private void ShowPayable() => Balance = Balances[1];
    [RelayCommand] private void ShowAdvance() => Balance = Balances[2];

    /// <summary>A new supplier — save, then straight into the detail screen.</summary>
    [RelayCommand]
    private async Task NewSupplierAsync()
    {
        // A null supplier opens the editor for a new record, and the store's supplier credit days
        // are offered as a default (null when the store has no buying settings).
        var dialog = new SupplierEditorDialogViewModel(api, null, Session.Store.Buying?.SupplierCreditDays);
        // Stops if the dialog was cancelled or nothing was saved.
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } saved)
            return;

        Shell.Notify($"{saved.Name} added.", ToastKind.Success);
        await OpenAsync(saved);
    }

    /// <summary>Bills we have not paid yet — rows of the statement that still carry a balance.</summary>
    public IReadOnlyList<StatementBillDto> UnpaidBills =>
        Statement is { } shown
            ? shown.Bills?.Where(b => b.Due > 0).ToList()
              ?? shown.OpenItems.Select(o => new StatementBillDto(o.SourceType, o.SourceId, o.DocumentNumber, o.Date, o.Amount, o.Settled, o.Due, o.AgeDays, [], null)).ToList()
            : new List<StatementBillDto>();

    /// <summary>The shop's statement layout.</summary>
    private StatementOptions ShopLayout => (Session.Store.Statements ?? StatementSettingsDto.Default).Options();

    /// <summary>Fetches the supplier's bills alongside the statement when the layout prints goods lines; otherwise returns it.</summary>
    private async Task<SupplierStatementDto> StatementForAsync(SupplierStatementDto shown, StatementOptions options) =>
        options.Items
            ? await api.SupplierStatementAsync(shown.SupplierId, Range.From, Range.To, true)
            : shown;

    /// <summary>Hands the statement to the statement printing flow.</summary>
    [RelayCommand]
    private Task PrintStatementAsync()
    {
        // Printing needs a loaded statement; with none, the command does nothing.
        if (Statement is not { } shown)
            return Task.CompletedTask;

        // The printing flow calls back with the options the user picked, and the callback returns
        // both the printable report and a receipt built from the same statement.
        return StatementPrinting.RunAsync(Shell, Session, printer, shown.SupplierName, Range.Text, FileStem, async options =>
        {
            // The statement is fetched again with bills only when the chosen layout prints goods
            // lines; otherwise the statement on screen is used.
            var full = await StatementForAsync(shown, options);
            return (SupplierStatementReport.Build(full, options, DocumentWords.For(Session.Store)),
                    StatementReport.Receipt(full, Session.PrintStore, options, DateTime.UtcNow));
        });
    }
    /// <summary>
    /// True only when an opening balance is present and not zero; null or 0 hides the opening line.
    /// </summary>
    public bool HasOpeningLine => Statement?.OpeningBalance is not null and not 0;
    public string ClosingText => Statement is { } s ? SupplierStatementReport.BalanceText(s.ClosingBalance) : string.Empty;

    /// <summary>From/to range above the party statement and the purchases tab.</summary>
    public DateRange Range { get; } = new();
    public bool IsDetail => Supplier is not null;
    public bool IsList => Supplier is null;

    public ObservableCollection<PurchaseSummaryDto> Purchases { get; } = [];
    public ObservableCollection<SupplierReturnDto> Returns { get; } = [];
    public ObservableCollection<PurchaseOrderDto> Orders { get; } = [];

    public bool CanPay => Session.Can("payment.make");
    /// <summary>
    /// Needs the permission and a positive advance; with no supplier the comparison is false.
    /// </summary>
    public bool CanRefundAdvance => Session.Can("payment.receive") && Supplier?.Advance > 0;
    public bool CanOpening => Session.Can("opening.post");
    public bool CanEdit => Session.Can("parties.edit");
    public bool CanReceive => Session.Can("purchase.post");

    /// <summary>Balances and the statement; those who make payments may see them without holding accounting.view.</summary>
    public bool CanSeeStatement => Session.Can("payment.make") || Session.Can("accounting.view");

    /// <summary>Returns and orders are shown to holders of stock.view that may see cost.</summary>
    public bool CanSeeCostDocuments => Session.Can("stock.view") && Session.CanSeeCost;

    /// <summary>
    /// A positive balance means money is owed to the supplier and shows as a warning; zero,
    /// negative or no supplier shows as success.
    /// </summary>
    public string BalanceTone => Supplier is { Balance: > 0 } ? "warning" : "success";

    public int OpenBillsCount => Statement?.OpenItems.Count ?? 0;
    /// <summary>
    /// Sums Due over the open items. For example, 1500 and 250.5 give "Rs 1,750.50 unpaid".
    /// </summary>
    public string OpenBillsText => Statement?.OpenItems is { Count: > 0 } open
        ? $"Rs {open.Sum(o => o.Due):#,##0.00} unpaid"
        : "All bills settled";

    public IReadOnlyList<ReportFact> Details => Supplier is not { } s
        ? []
        :
        [
            new ReportFact("Contact person", Dash(s.ContactPerson)),
            new ReportFact("Phone", Dash(s.Phone)),
            new ReportFact("Email", Dash(s.Email)),
            new ReportFact("Address", Dash(s.Address)),
            new ReportFact("NTN", Dash(s.Ntn)),
            new ReportFact("Credit", s.CreditDays is { } days ? $"{days} days to pay" : "—"),
            new ReportFact("Returns accepted", s.ReturnWindowDays is { } w ? $"within {w} days of delivery" : "no limit")
        ];

    /// <summary>
    /// Blank or whitespace values show as a dash so each detail row still has a value.
    /// </summary>
    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!;

    /// <summary>
    /// The setters act only on true, so a radio button being unchecked never clears Tab; the newly
    /// checked button sets it.
    /// </summary>
    public bool IsStatementTab { get => Tab == "statement"; set { if (value) Tab = "statement"; } }
    public bool IsBillsTab { get => Tab == "bills"; set { if (value) Tab = "bills"; } }
    public bool IsPurchasesTab { get => Tab == "purchases"; set { if (value) Tab = "purchases"; } }
    public bool IsReturnsTab { get => Tab == "returns"; set { if (value) Tab = "returns"; } }
    public bool IsOrdersTab { get => Tab == "orders"; set { if (value) Tab = "orders"; } }

    [RelayCommand]
    public async Task OpenAsync(SupplierDto? supplier)
    {
        // A null row or lookup result is ignored.
        if (supplier is null)
            return;

        Supplier = supplier;
        // The previous supplier's statement and lists are cleared so they never show under the new
        // supplier.
        Statement = null;
        Purchases.Clear();
        Returns.Clear();
        Orders.Clear();
        // The range defaults to the "year" preset from the store's business date only when neither
        // end is set, so a range the user chose carries over between suppliers.
        if (Range.From is null && Range.To is null)
            Range.Apply("year", Session.Store.BusinessDate);
        // Users who may not see the statement land on the purchases tab instead.
        var first = CanSeeStatement ? "statement" : "purchases";
        // Assigning the same Tab value would not fire OnTabChanged, so in that case the tab is
        // loaded directly.
        if (Tab != first)
            Tab = first;
        else
            await LoadTabAsync();
    }

    public async Task OpenAsync(Guid supplierId)
    {
        SupplierDto? found = null;
        // The supplier is opened only when RunAsync reports success; a null result is then ignored
        // by the other overload.
        if (await RunAsync(async () => found = await api.SupplierAsync(supplierId)))
            await OpenAsync(found);
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        // Clearing Supplier returns to the list. The current page is reloaded so balances changed
        // by postings show.
        Supplier = null;
        Statement = null;
        await LoadListAsync(Pager.Page);
    }

    [RelayCommand] private Task ApplyAsync() => LoadTabAsync();

    [RelayCommand]
    private Task RangeAsync(string preset)
    {
        // Applies a named preset relative to the business date, then reloads the open tab with the
        // new range.
        Range.Apply(preset, Session.Store.BusinessDate);
        return LoadTabAsync();
    }

    /// <summary>
    /// With no supplier open there is nothing to load, and a completed task is returned.
    /// </summary>
    private Task LoadTabAsync() => Supplier is { } s
        ? RunAsync(async () =>
        {
            switch (Tab)
            {
                case "statement":
                // The bills tab reads from the same statement, so both tabs fetch it the same way.
                case "bills":
                    if (!CanSeeStatement) break;
                    // An invalid range is reported as a warning and no fetch is made, leaving the
                    // previous statement in place.
                    if (Range.Problem is { } problem)
                    {
                        Shell.Notify(problem, ToastKind.Warning);
                        break;
                    }

                    Statement = await api.SupplierStatementAsync(s.Id, Range.From, Range.To);
                    break;
                case "purchases":
                    // Loads up to 200 of this supplier's purchases from page 1; the date range is
                    // not passed here.
                    Fill(Purchases, (await api.PurchaseListAsync(null, null, s.Id, null, false, 1, 200)).Items);
                    break;
                case "returns":
                    // Returns and orders carry cost, so without that permission their lists stay
                    // as they were.
                    if (!CanSeeCostDocuments) break;
                    Fill(Returns, await api.SupplierReturnsAsync("all", s.Id));
                    break;
                case "orders":
                    if (CanSeeCostDocuments) Fill(Orders, await api.PurchaseOrdersAsync("all", s.Id));
                    break;
            }
        })
        : Task.CompletedTask;

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // The target is cleared first, so an empty result leaves an empty list rather than stale
        // rows.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>Reload the open supplier so its balance card reflects the new posting.</summary>
    private async Task ReloadSupplierAsync()
    {
        if (Supplier is not { } s) return;
        // Reassigning Supplier re-announces the balance-driven properties. The tab reload below
        // runs whether or not this fetch succeeded.
        await RunAsync(async () => Supplier = await api.SupplierAsync(s.Id));
        await LoadTabAsync();
    }

    [RelayCommand]
    private async Task PayAsync()
    {
        if (Supplier is not { } s) return;
        // A settlement with a starting amount of 0; only this dialog is loaded before it is shown.
        var dialog = new PartyPaymentDialogViewModel(api, PartyTypeDto.Supplier, s.Id, s.Name, s.Balance, Session.Counter.Id, PaymentPurposeDto.Settlement, 0m, Session.Store);
        await dialog.LoadAsync();
        if (!await Shell.ShowDialogAsync(dialog)) return;

        // Posted is read only after the dialog reports success.
        var posted = dialog.Posted!;
        Shell.Notify($"{posted.Number}: paid Rs {posted.Amount:#,##0.00} to {s.Name}, {dialog.SettledWords}. Still owed Rs {posted.BalanceAfter:#,##0.00}.", ToastKind.Success);
        await ReloadSupplierAsync();
    }

    [RelayCommand]
    private async Task AdvanceAsync()
    {
        if (Supplier is not { } s) return;
        // The supplier's current advance is handed to the dialog as its starting amount.
        var dialog = new PartyPaymentDialogViewModel(api, PartyTypeDto.Supplier, s.Id, s.Name, s.Balance, Session.Counter.Id, PaymentPurposeDto.Advance, s.Advance, Session.Store);
        if (!await Shell.ShowDialogAsync(dialog)) return;

        var posted = dialog.Posted!;
        Shell.Notify($"{posted.Number}: advance of Rs {posted.Amount:#,##0.00} paid to {s.Name}. They now hold Rs {posted.AdvanceAfter:#,##0.00}.", ToastKind.Success);
        await ReloadSupplierAsync();
    }

    [RelayCommand]
    private async Task RefundAdvanceAsync()
    {
        if (Supplier is not { } s) return;
        // The refund dialog also starts from the current advance, the most that can be returned.
        var dialog = new PartyPaymentDialogViewModel(api, PartyTypeDto.Supplier, s.Id, s.Name, s.Balance, Session.Counter.Id, PaymentPurposeDto.AdvanceRefund, s.Advance, Session.Store);
        if (!await Shell.ShowDialogAsync(dialog)) return;

        var posted = dialog.Posted!;
        Shell.Notify($"{posted.Number}: Rs {posted.Amount:#,##0.00} of advance returned by {s.Name}. Advance left: Rs {posted.AdvanceAfter:#,##0.00}.", ToastKind.Success);
        await ReloadSupplierAsync();
    }

    [RelayCommand]
    private async Task OpeningBalanceAsync()
    {
        if (Supplier is not { } s) return;
        // The current balance is passed so the dialog can show what is owed before the opening
        // entry.
        var dialog = new OpeningBalanceDialogViewModel(api, PartyTypeDto.Supplier, s.Id, s.Name, s.Balance);
        if (!await Shell.ShowDialogAsync(dialog)) return;

        var posted = dialog.Posted!;
        Shell.Notify($"{posted.Number}: opening balance for {s.Name} recorded. Owed Rs {posted.BalanceAfter:#,##0.00}.", ToastKind.Success);
        await ReloadSupplierAsync();
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Supplier is not { } current)
            return;

        // Editing passes the current record and no default credit days.
        var dialog = new SupplierEditorDialogViewModel(api, current);
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } saved)
            return;

        Shell.Notify($"{saved.Name} saved.", ToastKind.Success);
        // Replacing Supplier refreshes the title, subtitle and details; the open tab is not
        // reloaded.
        Supplier = saved;
    }

    [RelayCommand]
    private async Task NewReceiptAsync()
    {
        if (Supplier is not { } s) return;
        // After navigating, the purchase screen's own supplier list is searched by id; if the
        // supplier isn't there, its current pick is kept.
        await Shell.NavigateAsync("purchasing");
        // The purchase screen starts with this supplier picked.
        if (Shell.Page is PurchaseViewModel purchase)
            purchase.Supplier = purchase.Suppliers.FirstOrDefault(x => x.Id == s.Id) ?? purchase.Supplier;
    }

    /// <summary>Every statement row points at the document it reflects — open it in place.</summary>
    [RelayCommand]
    private async Task OpenDocumentAsync(object? row)
    {
        // Maps each kind of row to its source type, id and number. A statement line without a
        // source id, or any other object, falls through to an empty type and empty id.
        var (type, id, number) = row switch
        {
            StatementLineDto { SourceId: { } sid } l => (l.SourceType, sid, l.DocumentNumber),
            SupplierStatementLineDto l => (l.SourceType, l.SourceId, l.DocumentNumber),
            OpenItemDto o => (o.SourceType, o.SourceId, o.DocumentNumber),
            StatementBillDto b => (b.SourceType, b.SourceId, b.DocumentNumber),
            PurchaseSummaryDto p => ("purchase", p.Id, p.Number),
            _ => (string.Empty, Guid.Empty, string.Empty)
        };

        // Purchases and voided purchases open on the purchases page; any other type opens in a
        // dialog only if the document dialog accepts it.
        if (type is "purchase" or "purchase_void")
        {
            await Shell.NavigateAsync("purchases");
            if (Shell.Page is PurchasesViewModel purchases)
                await purchases.OpenAsync(id);
        }
        else if (DocumentDialogViewModel.CanOpen(type))
        {
            var dialog = new DocumentDialogViewModel(api, Session, type, id, number);
            await dialog.LoadAsync();
            await Shell.ShowDialogAsync(dialog);
        }
    }

    /// <summary>
    /// Names exported files after the supplier and range in the detail view, or "Suppliers" in the
    /// list view.
    /// </summary>
    protected override string FileStem => Supplier is not null ? "Statement " + Supplier.Name + " " + Range.Text : "Suppliers";
    protected override bool HasUrduReport => true;

    /// <summary>The supplier's statement for the exportable range; otherwise the list.</summary>
    protected override async Task<ReportDocument?> ReportAsync()
    {
        // In the detail view the export is the statement, or null when none is loaded, built with
        // the shop's own layout.
        if (Supplier is not null)
        {
            var options = ShopLayout;
            return Statement is { } statement ? SupplierStatementReport.Build(await StatementForAsync(statement, options), options, StatementWords) : null;
        }

        // The list export always takes the first 200 accounts for the current filter, whatever
        // page is on screen.
        var list = await api.SupplierAccountsAsync(Query.Trim(), (Balance ?? Balances[0]).Value, 1, 200);
        // The heading is the filter label plus the quoted query when one is set, for example "We
        // owe them · “abc”".
        return ReportDocs.Suppliers(list, (Balance ?? Balances[0]).Label + (Query.Trim().Length > 0 ? " · “" + Query.Trim() + "”" : string.Empty), ReportWords);
    }
}
