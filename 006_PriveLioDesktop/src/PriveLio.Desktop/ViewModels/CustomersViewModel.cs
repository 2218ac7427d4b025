/*
 * Drives the customer ledger screen, which is in list mode or detail mode depending on whether
 * Selected is set. Changing the search text or the balance filter reloads page 1 of the list.
 * Opening a customer clears the old statement and prices, sets a default range if none is typed,
 * and loads the open tab; switching tab or range loads that tab again. Posting a payment or an
 * opening balance refreshes the customer so the new balance shows. Exports use the statement in
 * detail mode and the filtered list otherwise.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Khata: what customers owe, each one's statement, their bills, their contract prices.</summary>
public sealed partial class CustomersViewModel : ExportPageViewModel
{
    /// <summary>
    /// The first entry, with a null value, means no balance filter and is the starting choice.
    /// </summary>
    private static readonly IReadOnlyList<FilterOption> BalanceOptions =
    [
        new(null, "Any balance"),
        new("owes", "They owe us"),
        new("advance", "Advance with us"),
        new("over_limit", "Over their limit"),
    ];

    private readonly StoreApi api;
    private readonly ReceiptPrinter printer;

    public CustomersViewModel(ShellViewModel shell, StoreApi api, Session session, ReceiptPrinter printer) : base(shell, session)
    {
        this.api = api;
        this.printer = printer;
    }

    [ObservableProperty] private string query = string.Empty;
    [ObservableProperty] private FilterOption balance = BalanceOptions[0];
    [ObservableProperty] private CustomerListDto? totals;

    /// <summary>
    /// Title, Subtitle and the list and detail flags all depend on this, so views bound to them
    /// refresh when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(IsDetail), nameof(IsList))]
    private CustomerDto? selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnpaidBills), nameof(ClosingText))]
    private StatementDto? statement;

    [ObservableProperty] private ContractPriceListDto? contractPrices;

    /// <summary>statement / bills / prices.</summary>
    [ObservableProperty] private string tab = "statement";

    public override string Title => Selected?.Name ?? "Khata (customers)";
    public override string Subtitle => Selected is { } c ? c.Phone ?? "Customer" : "What customers owe";

    public IReadOnlyList<FilterOption> Balances => BalanceOptions;
    public ObservableCollection<CustomerDto> Customers { get; } = [];
    public Pager Pager { get; } = new();
    public DateRange Range { get; } = new();
    public bool IsDetail => Selected is not null;
    public bool IsList => Selected is null;

    public bool CanEdit => Session.Can("parties.edit");
    public bool CanReceive => Session.Can("payment.receive");
    public bool CanOpening => Session.Can("opening.post");

    public bool IsStatementTab { get => Tab == "statement"; set { if (value) Tab = "statement"; } }
    public bool IsBillsTab { get => Tab == "bills"; set { if (value) Tab = "bills"; } }
    public bool IsPricesTab { get => Tab == "prices"; set { if (value) Tab = "prices"; } }

    /// <summary>
    /// Bills with nothing due are dropped; with no statement loaded, the list is empty.
    /// </summary>
    public IReadOnlyList<StatementBillDto> UnpaidBills => Statement?.Bills?.Where(b => b.Due > 0).ToList() ?? [];
    public string ClosingText => Statement is { } s ? "Rs " + Fmt.Money(s.ClosingBalance) : string.Empty;

    public override Task LoadAsync() => LoadListAsync(1);

    private Task LoadListAsync(int page) => RunAsync(async () =>
    {
        // A null Balance is read as the first option, so a cleared picker means no filter.
        var list = await api.CustomerAccountsAsync(Query.Trim(), (Balance ?? Balances[0]).Value, page, Pager.PageSize);
        Customers.Clear();
        foreach (var customer in list.Items) Customers.Add(customer);
        // Totals holds the whole list reply, not only the rows, and the pager takes page and total
        // from the reply rather than from the page asked for.
        Totals = list;
        Pager.Update(list.Page, list.Total);
    });

    /// <summary>
    /// Each change starts a fresh page-1 load without awaiting it, so typing sends one request per
    /// keystroke.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = LoadListAsync(1);
    partial void OnBalanceChanged(FilterOption value) => _ = LoadListAsync(1);

    partial void OnSelectedChanged(CustomerDto? value)
    {
        ReportLanguageChanged();
        // These are cleared first so the previous customer's statement and prices do not show
        // while the new ones load, or after going back to the list.
        Statement = null;
        ContractPrices = null;
        if (value is null) return;
        // This runs only when both dates are blank, so a range typed for one customer carries over
        // to the next. The default is the financial year to date: for example, a business date of
        // 15-03-2026 gives 01-07-2025 to 15-03-2026.
        if (Range.From is null && Range.To is null)
            Range.Apply("year", Session.Store.BusinessDate);
        _ = LoadTabAsync();
    }

    partial void OnTabChanged(string value)
    {
        // The three tab flags are computed from Tab, so they are raised by hand for the bindings
        // that read them.
        foreach (var name in new[] { nameof(IsStatementTab), nameof(IsBillsTab), nameof(IsPricesTab) })
            OnPropertyChanged(name);
        _ = LoadTabAsync();
    }

    [RelayCommand] private Task NextPageAsync() => LoadListAsync(Pager.Page + 1);
    [RelayCommand] private Task PreviousPageAsync() => LoadListAsync(Pager.Page - 1);
    [RelayCommand] private void Open(CustomerDto? customer) => Selected = customer;
    /// <summary>
    /// Returns to the page that was showing, reloaded, so balances changed in detail mode appear in
    /// the list.
    /// </summary>
    [RelayCommand] private Task BackAsync() { Selected = null; return LoadListAsync(Pager.Page); }
    [RelayCommand] private Task ApplyAsync() => LoadTabAsync();

    [RelayCommand]
    private Task RangeAsync(string preset)
    {
        Range.Apply(preset, Session.Store.BusinessDate);
        return LoadTabAsync();
    }

    private Task LoadTabAsync() => Selected is { } c
        ? RunAsync(async () =>
        {
            // Prices do not depend on the range; the statement and bills tabs share the statement
            // request.
            if (Tab == "prices")
            {
                ContractPrices = await api.ContractPricesAsync(c.Id);
                return;
            }
            // An invalid range only shows a warning; the last statement stays and no request is
            // sent.
            if (Range.Problem is { } problem)
            {
                Shell.Notify(problem, ToastKind.Warning);
                return;
            }
            Statement = await api.StatementAsync(PartyTypeDto.Customer, c.Id, Range.From, Range.To);
        })
        : Task.CompletedTask;

    /// <summary>The customer again, for the new balance, and the tab that is open.</summary>
    private async Task ReloadAsync()
    {
        if (Selected is not { } c) return;
        // The customer is found again by searching on its name and matching the id. Assigning a
        // changed copy goes through OnSelectedChanged, which reloads the open tab; when no match
        // comes back, the tab is reloaded directly.
        var fresh = (await api.CustomersAsync(c.Name)).FirstOrDefault(x => x.Id == c.Id);
        if (fresh is not null) Selected = fresh;
        else await LoadTabAsync();
    }

    [RelayCommand]
    private async Task NewCustomerAsync()
    {
        var dialog = new CustomerEditorDialogViewModel(api, null);
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } saved) return;
        Shell.Notify($"{saved.Name} added.", ToastKind.Success);
        Selected = saved;
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Selected is not { } current) return;
        var dialog = new CustomerEditorDialogViewModel(api, current);
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } saved) return;
        Shell.Notify($"{saved.Name} saved.", ToastKind.Success);
        Selected = saved;
    }

    [RelayCommand]
    private Task ReceiveAsync() => PaymentAsync(PaymentPurposeDto.Settlement);

    [RelayCommand]
    private Task AdvanceAsync() => PaymentAsync(PaymentPurposeDto.Advance);

    private async Task PaymentAsync(PaymentPurposeDto purpose)
    {
        if (Selected is not { } c) return;
        // The customer's balance and advance, the counter and the purpose go to the dialog, which
        // loads its own data before it is shown.
        var dialog = new PartyPaymentDialogViewModel(api, PartyTypeDto.Customer, c.Id, c.Name, c.Balance, Session.Counter.Id, purpose, c.Advance, Session.Store);
        await dialog.LoadAsync();
        if (!await Shell.ShowDialogAsync(dialog)) return;
        // Posted is taken as set once the dialog is confirmed, and its BalanceAfter is what the
        // toast reports.
        var posted = dialog.Posted!;
        Shell.Notify($"{posted.Number}: Rs {posted.Amount:#,##0.00} received from {c.Name}. Still owed Rs {posted.BalanceAfter:#,##0.00}.", ToastKind.Success);
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task OpeningBalanceAsync()
    {
        if (Selected is not { } c) return;
        var dialog = new OpeningBalanceDialogViewModel(api, PartyTypeDto.Customer, c.Id, c.Name, c.Balance);
        if (!await Shell.ShowDialogAsync(dialog)) return;
        Shell.Notify($"{dialog.Posted!.Number}: opening balance for {c.Name} recorded.", ToastKind.Success);
        await ReloadAsync();
    }

    /// <summary>Adds or changes one contract price; the whole set is saved at once.</summary>
    [RelayCommand]
    private async Task ContractPriceAsync(ContractPriceDto? existing)
    {
        // Needs the prices tab to have loaded, because the full list and its version are sent
        // back.
        if (Selected is not { } c || ContractPrices is not { } list) return;
        var dialog = new ContractPriceDialogViewModel(api, c.Name, existing);
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Chosen is not { } chosen) return;
        // The edited entry is dropped by id and the dialog's choice appended. With no existing
        // entry, every id differs from null, so all entries are kept and the new one is added.
        var prices = list.Items.Where(p => p.Id != existing?.Id)
            .Select(p => new ContractPriceInput(p.ProductId, p.UnitId, p.Price, p.EffectiveFrom, p.EffectiveTo))
            .Append(chosen).ToList();
        await RunAsync(async () => ContractPrices = await api.SaveContractPricesAsync(c.Id, new SaveContractPricesRequest(prices, list.Version)),
            "Contract prices saved.");
    }

    [RelayCommand]
    private Task LateChargesAsync() => Shell.ShowDialogAsync(new LateChargesDialogViewModel(api, Session, Selected?.Id, Selected?.Name));

    [RelayCommand]
    private Task RemindersAsync() => Shell.ShowDialogAsync(new SmsRemindersDialogViewModel(api, Session, Selected));

    /// <summary>Hands the statement to the statement printing flow.</summary>
    [RelayCommand]
    private Task PrintStatementAsync()
    {
        if (Selected is not { } c) return Task.CompletedTask;
        // The callback fetches the statement again with the items the print options ask for, and
        // builds both the page report and the receipt from it.
        return StatementPrinting.RunAsync(Shell, Session, printer, c.Name, Range.Text ?? string.Empty, FileStem, async options =>
        {
            var full = await api.StatementAsync(PartyTypeDto.Customer, c.Id, Range.From, Range.To, options.Items);
            return (StatementReport.Build(full, options, DocumentWords.For(Session.Store)),
                    StatementReport.Receipt(full, Session.PrintStore, options, DateTime.UtcNow));
        });
    }

    protected override string FileStem => Selected is not null ? "Statement " + Selected.Name + " " + Range.Text : "Customers";
    protected override bool HasUrduReport => true;

    /// <summary>The customer's statement for the range; otherwise the list.</summary>
    protected override async Task<ReportDocument?> ReportAsync()
    {
        // In detail mode, the statement already loaded is used with the store's statement settings
        // or the defaults; before it loads, there is no report.
        if (Selected is not null)
            return Statement is { } s ? StatementReport.Build(s, (Session.Store.Statements ?? StatementSettingsDto.Default).Options(), StatementWords) : null;
        // The list export is the first 200 rows of the current filter, whatever page is showing.
        var list = await api.CustomerAccountsAsync(Query.Trim(), (Balance ?? Balances[0]).Value, 1, 200);
        return ReportDocs.Customers(list, (Balance ?? Balances[0]).Label, ReportWords);
    }
}
