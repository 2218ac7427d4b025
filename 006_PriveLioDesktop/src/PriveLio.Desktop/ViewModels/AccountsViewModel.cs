/*
 * The accounts screen shows one tab at a time and loads that tab's figures from the store API into
 * observable properties that the view binds to. Tab switches, range presets, paging, the ledger
 * picker and navigation links all end up in LoadTabAsync. LoadTabAsync checks the date range or
 * the as-of date first, then fetches only what the current tab needs. The loaded chart of accounts
 * is shared by the cash book, the ledger picker and the chart tab. Printing fetches larger pages
 * of the same data again instead of reusing the page on screen.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// الحسابات اور بہی کھاتے — the accounts screen: where the money is, every account's ledger,
/// the day book, trial balance, balance sheet, money transfers and the chart of accounts, each
/// printable and exportable.
/// </summary>
public sealed partial class AccountsViewModel : ExportPageViewModel
{
    /// <summary>
    /// The cap is checked before each 500-line request in AllLinesAsync, so a printout that keeps
    /// getting full pages stops at exactly 5000 lines.
    /// </summary>
    public const int MaxPrintedLines = 5000;

    /// <summary>The tabs: key and label.</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Tabs =
    [
        ("cash", "Cash book"),
        ("ledger", "Account ledger"),
        ("daybook", "Day book"),
        ("trial", "Trial balance"),
        ("balance", "Balance sheet"),
        ("transfers", "Money transfers"),
        ("chart", "Chart of accounts"),
    ];

    /// <summary>
    /// The store API client; it is used for every fetch here and is passed on to the document,
    /// expense and transfer dialogs.
    /// </summary>
    private readonly StoreApi bop;
    public const int PageSize = 50;
    /// <summary>
    /// Set once LoadAsync has applied the default month range. Until then, tab and picker changes
    /// do not load, so Apply can set the tab and account before the first load.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True only while LoadTabAsync reassigns LedgerAccount, so that OnLedgerAccountChanged does
    /// not start a second, overlapping load.
    /// </summary>
    private bool _loading;

    /// <summary>Which figures the screen shows; a change reloads the tab.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCash), nameof(IsLedger), nameof(IsDayBook), nameof(IsTrial), nameof(IsBalance), nameof(IsTransfers), nameof(IsChart), nameof(UsesRange), nameof(UsesAsOf), nameof(TabLabel))]
    private string _tab;

    /// <summary>The as-of date for the point-in-time statements, typed as dd-mm-yyyy; empty means
    /// the business date.</summary>
    [ObservableProperty] private string _asOfText;

    /// <summary>
    /// The screen starts on the cash book with account code "1000" and an empty as-of text, which
    /// AsOf reads as the business date. The range gets its month preset later, in LoadAsync.
    /// </summary>
    public AccountsViewModel(ShellViewModel shell, StoreApi api, Session session)
        : base(shell, session)
    {
        bop = api;
        _tab = "cash";
        Range = new DateRange();
        Pager = new Pager(PageSize);
        _asOfText = string.Empty;
        _cashCode = "1000";
        Entries = [];
        Transfers = [];
    }

    public override string Title => "Accounts & books";
    public override string Subtitle => "Where the money is, every account's ledger, the day book and the statements";

    // --- the tabs -------------------------------------------------------------------------

    public bool IsCash { get => Tab == "cash"; set { if (value) Tab = "cash"; } }
    /// <summary>
    /// Like IsCash, each flag backs a radio-style button. Setting one to false does nothing, so
    /// only the button being selected changes Tab.
    /// </summary>
    public bool IsLedger { get => Tab == "ledger"; set { if (value) Tab = "ledger"; } }
    public bool IsDayBook { get => Tab == "daybook"; set { if (value) Tab = "daybook"; } }
    public bool IsTrial { get => Tab == "trial"; set { if (value) Tab = "trial"; } }
    public bool IsBalance { get => Tab == "balance"; set { if (value) Tab = "balance"; } }
    public bool IsTransfers { get => Tab == "transfers"; set { if (value) Tab = "transfers"; } }
    public bool IsChart { get => Tab == "chart"; set { if (value) Tab = "chart"; } }

    /// <summary>Tabs whose figures are a period (cash book, ledgers, movements) read the date
    /// range; the others are as of one day.</summary>
    public bool UsesRange => Tab is "cash" or "ledger" or "daybook" or "transfers";

    /// <summary>
    /// True for the trial balance, balance sheet and chart tabs, which read AsOfText through AsOf.
    /// </summary>
    public bool UsesAsOf => !UsesRange;

    /// <summary>The current tab's label.</summary>
    public string TabLabel => Tabs.FirstOrDefault(t => t.Key == Tab).Label ?? Tab;

    /// <summary>Whether the user may post an expense (<c>expense.post</c>).</summary>
    public bool CanSpend => Session.Can("expense.post");

    // --- periods --------------------------------------------------------------------------

    public DateRange Range { get; }

    /// <summary>
    /// Shared by the cash book, ledger and day book; each of their loads overwrites its page and
    /// total.
    /// </summary>
    public Pager Pager { get; }

    // --- the map --------------------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MoneyAccounts), nameof(MoneyCards), nameof(MoneyTotal), nameof(AccountOptions), nameof(Drawers), nameof(ChartRows), nameof(HasDrawers))]
    private ChartOfAccountsDto? _chart;

    /// <summary>The accounts that hold money (the chart flags them).</summary>
    public IReadOnlyList<AccountBalanceDto> MoneyAccounts => Chart?.Accounts.Where(a => a.IsMoney).ToList() ?? [];

    /// <summary>
    /// Builds one card per money account and flags the one whose code equals CashCode. The list is
    /// rebuilt whenever Chart or CashCode changes, because both raise this property.
    /// </summary>
    public IReadOnlyList<MoneyCard> MoneyCards
        => MoneyAccounts.Select(a => new MoneyCard(a, a.Code == CashCode)).ToList();

    /// <summary>Whether the chart lists any drawers.</summary>
    public bool HasDrawers => Drawers.Count > 0;

    /// <summary>The store's total holdings.</summary>
    public decimal MoneyTotal => MoneyAccounts.Sum(a => a.Balance);

    /// <summary>Cash by drawer.</summary>
    public IReadOnlyList<DrawerCashDto> Drawers => Chart?.Drawers ?? Array.Empty<DrawerCashDto>();

    /// <summary>
    /// Every account in the loaded chart, for the chart tab; the list is empty before any chart
    /// load.
    /// </summary>
    public IReadOnlyList<AccountBalanceDto> ChartRows => Chart?.Accounts ?? Array.Empty<AccountBalanceDto>();

    /// <summary>Account options for the ledger picker.</summary>
    public IReadOnlyList<AccountOption> AccountOptions
        => Chart?.Accounts.Select(a => new AccountOption(a.Code, a.Code + " · " + a.Name, a.Type)).ToList() ?? [];

    /// <summary>The money account the cash book shows.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MoneyCards))]
    private string _cashCode;

    /// <summary>
    /// This can hold a placeholder option labelled only with the bare code, built by Apply or
    /// OpenAccount. LoadTabAsync replaces it with the matching option from the chart.
    /// </summary>
    [ObservableProperty] private AccountOption? _ledgerAccount;

    /// <summary>
    /// Reloads page 1 when the user picks another account on the ledger tab. The reload is skipped
    /// before the first load, while LoadTabAsync is setting the picker itself, for null, and on
    /// other tabs.
    /// </summary>
    partial void OnLedgerAccountChanged(AccountOption? value)
    {
        if (_started && !_loading && value != null && IsLedger)
        {
            _ = LoadTabAsync(1);
        }
    }

    [ObservableProperty]
    private AccountLedgerDto? _ledger;

    /// <summary>
    /// LedgerTitle and LedgerHint are computed from Ledger and have no change notification of their
    /// own, so they are raised here.
    /// </summary>
    partial void OnLedgerChanged(AccountLedgerDto? value)
    {
        OnPropertyChanged(nameof(LedgerTitle));
        OnPropertyChanged(nameof(LedgerHint));
    }

    public string LedgerTitle
        => Ledger == null ? string.Empty : Ledger.Code + " · " + Ledger.Name;

    /// <summary>The ledger's account type, opening and closing balances and line count.</summary>
    public string LedgerHint
        => Ledger == null
            ? string.Empty
            : AccountDocs.TypeWord(Ledger.Type) + " account · "
              + (Ledger.From is { } from ? $"before {from:dd-MM-yyyy}: Rs {Fmt.Money(Ledger.OpeningBalance)} · " : string.Empty)
              + (Ledger.To is { } to ? $"at the end of {to:dd-MM-yyyy}" : "now")
              + $": Rs {Fmt.Money(Ledger.ClosingBalance)} · {Ledger.Total:#,0} lines";

    // --- the data -------------------------------------------------------------------------

    public ObservableCollection<JournalEntryDto> Entries { get; }

    [ObservableProperty] private TrialBalanceDto? _trial;

    /// <summary>
    /// TrialTotals and TrialRows are both computed from Trial.
    /// </summary>
    partial void OnTrialChanged(TrialBalanceDto? value)
    {
        OnPropertyChanged(nameof(TrialTotals));
        OnPropertyChanged(nameof(TrialRows));
    }

    [ObservableProperty] private BalanceSheetDto? _sheet;

    public IReadOnlyList<TrialRow> TrialRows
        => Trial?.Rows.Select(r => new TrialRow(r)).ToList() ?? [];

    /// <summary>
    /// Bank movements for the transfers tab. Each row keeps its movement, which ReportAsync reads
    /// back for printing.
    /// </summary>
    public ObservableCollection<TransferRow> Transfers { get; }

    /// <summary>
    /// Sum of "bank_deposit" movements in the range; FromBank is the same for "bank_withdrawal".
    /// Both are set only by the transfers load.
    /// </summary>
    [ObservableProperty] private decimal _toBank;

    [ObservableProperty] private decimal _fromBank;

    /// <summary>The trial balance's two footings.</summary>
    public string TrialTotals
        => Trial == null
            ? string.Empty
            : "Debit balances Rs " + Fmt.Money(Trial.Rows.Where(r => r.Balance > 0).Sum(r => r.Balance))
              + " · credit balances Rs " + Fmt.Money(-Trial.Rows.Where(r => r.Balance < 0).Sum(r => r.Balance));

    // --- navigation -----------------------------------------------------------------------

    public override void Apply(NavLink link)
    {
        // Only a key listed in Tabs is accepted; a missing or unknown key leaves the current tab.
        // Setting Tab here triggers a load only after the screen has started.
        if (link.Arg("tab") is { } tab && Tabs.Any(t => t.Key == tab))
        {
            Tab = tab;
        }

        // A non-empty account sets both the cash book account and a bare-code ledger placeholder.
        // LoadTabAsync resolves the placeholder against the chart.
        if (link.Arg("account") is { Length: > 0 } account)
        {
            CashCode = account;
            LedgerAccount = new AccountOption(account, account, string.Empty);
        }
    }

    public override Task LoadAsync()
    {
        // On the first load only, the range is set to the business date's month before _started
        // lets later changes trigger reloads.
        if (!_started)
        {
            Range.Apply("month", Session.Store.BusinessDate);
            _started = true;
        }

        return LoadTabAsync(1);
    }

    /// <summary>
    /// Returning to the screen keeps the current page instead of resetting to 1.
    /// </summary>
    public override Task ShownAgainAsync() => LoadTabAsync(Pager.Page);

    [RelayCommand]
    private Task ApplyAsync() => LoadTabAsync(1);

    [RelayCommand]
    private Task RangeAsync(string? preset)
    {
        // The preset is applied relative to the business date, and a new range always restarts at
        // page 1.
        Range.Apply(preset, Session.Store.BusinessDate);
        return LoadTabAsync(1);
    }

    /// <summary>
    /// Reloads the current tab at the neighbouring page; the trial, balance and chart loads ignore
    /// the page number.
    /// </summary>
    [RelayCommand]
    private Task NextPageAsync() => LoadTabAsync(Pager.Page + 1);

    [RelayCommand]
    private Task PreviousPageAsync() => LoadTabAsync(Pager.Page - 1);

    [RelayCommand]
    private Task SelectCashAsync(MoneyCard? card)
    {
        // A null card is a no-op.
        if (card == null)
        {
            return Task.CompletedTask;
        }

        CashCode = card.Account.Code;
        return LoadTabAsync(1);
    }

    /// <summary>Open an account's statement from any figure that names one (a balance-sheet or
    /// trial-balance line, or a chart row).</summary>
    [RelayCommand]
    private void OpenAccount(object? row)
    {
        // Maps the clicked row to an account code. A drawer row always maps to "1000", whichever
        // drawer it is; any other row type gives null, and the command stops.
        var code = row switch
        {
            AccountBalanceDto account => account.Code,
            TrialRow trial => trial.Row.Code,
            TrialBalanceRowDto trial => trial.Code,
            BalanceSheetLineDto sheet => sheet.Code,
            DrawerCashDto => "1000",
            _ => null,
        };
        if (code == null)
        {
            return;
        }

        // A point-in-time figure's own date becomes the end of the ledger's period.
        if (UsesAsOf && AsOf() is { } day && Range.To != day)
        {
            // Example: with an as-of date of 30-09 and a range starting 01-10, From moves to
            // 01-09, giving 01-09 to 30-09. A range starting 01-07 keeps its start. An as-of text
            // that does not parse skips this step.
            Range.Set(Range.From <= day ? Range.From : new DateOnly(day.Year, day.Month, 1), day);
        }

        // The account is set before the tab. Coming from another tab, the picker handler skips
        // because IsLedger is still false, so only the tab change triggers the load.
        LedgerAccount = AccountOptions.FirstOrDefault(o => o.Code == code) ?? new AccountOption(code, code, string.Empty);
        Tab = "ledger";
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(LedgerLineDto? line)
    {
        if (line == null)
        {
            return;
        }

        // Source types the document dialog cannot show get only an info toast that names the
        // number and the type.
        if (!DocumentDialogViewModel.CanOpen(line.SourceType))
        {
            Shell.Notify(
                line.SourceNumber + " is a " + ReportDocs.Words(line.SourceType).ToLowerInvariant()
                + "; it has no preview here.",
                ToastKind.Info);
            return;
        }

        var dialog = new DocumentDialogViewModel(bop, Session, line.SourceType, line.SourceId, line.SourceNumber);
        // The dialog loads its data before it is shown, so it opens already filled.
        await dialog.LoadAsync();
        await Shell.ShowDialogAsync(dialog);
    }

    /// <summary>خرچہ — records an operating expense; a posted one reloads the tab, a saved draft
    /// is noted.</summary>
    [RelayCommand]
    private async Task ExpenseAsync()
    {
        var dialog = new ExpenseDialogViewModel(bop, Session.Counter.Id, Session.Store);
        await dialog.LoadAsync();
        // The tab reloads at the current page only when the dialog is confirmed and Posted is set.
        // Otherwise a saved draft gets a toast, and no reload happens.
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } posted)
        {
            Shell.Notify($"{posted.Number}: {posted.CategoryName} Rs {posted.Amount:#,##0.00} recorded.", ToastKind.Success);
            await LoadTabAsync(Pager.Page);
        }
        else if (dialog.DraftSaved != null)
        {
            Shell.Notify("Draft saved on the store server; finish it from Expenses › Drafts. Nothing is posted yet.", ToastKind.Success);
        }
    }

    /// <summary>Moves money between cash and bank through the transfer dialog; a posted transfer
    /// reloads the tab.</summary>
    [RelayCommand]
    private async Task CashTransferAsync()
    {
        var dialog = CashTransferDialogViewModel.For(Shell, bop, Session);
        // A confirmed dialog with no posted transfer does nothing.
        if (await Shell.ShowDialogAsync(dialog))
        {
            if (dialog.Posted is { } posted)
            {
                Shell.Notify($"{posted.Number}: Rs {posted.Amount:#,##0.00} {CashTransferDialogViewModel.Done(posted)}", ToastKind.Success);
                await LoadTabAsync(Pager.Page);
            }
        }
    }

    // --- loading --------------------------------------------------------------------------

    /// <summary>The as-of date, dd-mm-yyyy; empty means the business date.</summary>
    private DateOnly? AsOf()
        => string.IsNullOrWhiteSpace(AsOfText) ? Session.Store.BusinessDate : Parse.Date(AsOfText);

    /// <summary>
    /// Every tab switch after the first load reloads page 1; before that, LoadAsync does the first
    /// load.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        if (_started)
        {
            _ = LoadTabAsync(1);
        }
    }

    private Task LoadTabAsync(int page) => RunAsync(async () =>
    {
        // A failed check warns and returns without touching the data, so the previous tab's
        // figures stay on screen.
        if (UsesRange && Range.Problem is { } problem)
        {
            Shell.Notify(problem, ToastKind.Warning);
            return;
        }

        if (UsesAsOf && AsOf() is null)
        {
            Shell.Notify("Type the date as dd-mm-yyyy, e.g. 30-09-2026, or leave it empty for today.", ToastKind.Warning);
            return;
        }

        switch (Tab)
        {
            case "cash":
                // The chart is fetched at the range's end date so the money cards match the
                // period. If CashCode is not a money account in that chart, such as a linked
                // non-money code, the first money account is used instead.
                Chart = await bop.AccountsAsync(Range.To);
                if (MoneyAccounts.All(a => a.Code != CashCode) && MoneyAccounts.Count > 0)
                {
                    CashCode = MoneyAccounts[0].Code;
                }

                await LoadLedgerAsync(CashCode, page);
                break;
            case "ledger":
                // The chart is fetched with no date, and only if none is loaded; a chart loaded
                // earlier by the cash or chart tab at its own date is reused.
                Chart ??= await bop.AccountsAsync();
                _loading = true;
                try
                {
                    // The selected code is kept if the chart has it; otherwise "1000" is used. If
                    // neither is in the chart, LedgerAccount becomes null and no ledger is
                    // fetched.
                    LedgerAccount = AccountOptions.FirstOrDefault(o => o.Code == LedgerAccount?.Code)
                                    ?? AccountOptions.FirstOrDefault(o => o.Code == "1000");
                }
                finally
                {
                    _loading = false;
                }

                if (LedgerAccount is { } account)
                {
                    await LoadLedgerAsync(account.Code, page);
                }

                break;
            case "daybook":
                // Entries is replaced by one page of journal entries, and the pager takes the
                // server's page and total.
                var paged = await bop.JournalPageAsync(Range.From, Range.To, page, PageSize);
                Entries.Clear();
                foreach (var entry in paged.Items)
                {
                    Entries.Add(entry);
                }

                Pager.Update(paged.Page, paged.Total);
                break;
            case "trial":
                // AsOf is known to parse here because of the check above.
                Trial = await bop.TrialBalanceOnAsync(AsOf());
                break;
            case "balance":
                Sheet = await bop.BalanceSheetAsync(AsOf());
                break;
            case "transfers":
                var moves = await bop.CashMovementsAsync(Range.From, Range.To, "bank");
                Transfers.Clear();
                foreach (var move in moves)
                {
                    Transfers.Add(new TransferRow(move));
                }

                ToBank = moves.Where(m => m.Kind == "bank_deposit").Sum(m => m.Amount);
                FromBank = moves.Where(m => m.Kind == "bank_withdrawal").Sum(m => m.Amount);
                break;
            case "chart":
                // This overwrites the shared Chart at the as-of date, and a later ledger-tab load
                // reuses that chart.
                Chart = await bop.AccountsAsync(AsOf());
                break;
        }
    });

    private async Task LoadLedgerAsync(string code, int page)
    {
        // Shared by the cash and ledger tabs: the new ledger replaces the old one, and its page
        // and total drive the pager.
        Ledger = await bop.AccountLedgerAsync(code, Range.From, Range.To, page, PageSize);
        Pager.Update(Ledger.Page, Ledger.Total);
    }

    /// <summary>The printed/exported name: the tab, its period and, for the cash book or a
    /// ledger, the account code.</summary>
    protected override string FileStem
    {
        get
        {
            var label = TabLabel;
            // Example: on the trial tab with AsOfText parsing to 30 September 2026, the stem is
            // "Trial balance 30-09-2026". A cash book or ledger stem ends with the loaded ledger's
            // code.
            var period = UsesRange
                ? Range.Text
                : (AsOf() ?? Session.Store.BusinessDate).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            return label + " " + period + (Tab is "cash" or "ledger" && Ledger != null ? " " + Ledger.Code : string.Empty);
        }
    }

    protected override bool HasUrduReport => true;

    /// <summary>The tab's figures on paper: the cash book and a ledger walk every page of their
    /// lines, capped at <see cref="MaxPrintedLines"/>; the day book joins up to ten pages of its
    /// entries.</summary>
    protected override async Task<ReportDocument?> ReportAsync()
    {
        switch (Tab)
        {
            // Each case needs its figures already loaded. When a guard fails, control reaches the
            // default case, and nothing is printed.
            case "cash" when Chart is { } chart:
                var (cashLedger, lines, cashCapped) = await AllLinesAsync(CashCode);
                return AccountDocs.CashBook(chart, cashLedger, lines, cashCapped, ReportWords);
            case "ledger" when LedgerAccount is { } account:
                var (ledger, ledgerLines, capped) = await AllLinesAsync(account.Code);
                return ledger == null ? null : AccountDocs.Ledger(ledger, ledgerLines, capped, ReportWords);
            case "daybook":
                var entries = new List<JournalEntryDto>();
                var total = 0;
                // Requests pages of 200, at most ten of them, so the document holds up to 2000
                // entries. The server's total goes to DayBook alongside the entries.
                for (var p = 1; p <= 10; p++)
                {
                    var paged = await bop.JournalPageAsync(Range.From, Range.To, p, 200);
                    entries.AddRange(paged.Items);
                    total = paged.Total;
                    // Stops once every entry is gathered or the server returns an empty page.
                    if (entries.Count >= total || paged.Items.Count == 0)
                    {
                        break;
                    }
                }
                return AccountDocs.DayBook(entries, Range.From, Range.To, total, ReportWords);
            case "trial" when Trial is { } tb:
                return AccountDocs.TrialBalance(tb, ReportWords);
            case "balance" when Sheet is { } sheet:
                return AccountDocs.BalanceSheet(sheet, ReportWords);
            // Prints the transfers already on screen without fetching again.
            case "transfers":
                return AccountDocs.MoneyTransfers(
                    Transfers.Select(t => t.Movement).ToList(), Range.From, Range.To, ReportWords);
            case "chart" when Chart is { } map:
                return AccountDocs.Chart(map, ReportWords);
            default:
                return null;
        }
    }

    private async Task<(AccountLedgerDto? Info, IReadOnlyList<LedgerLineDto> Lines, bool Capped)> AllLinesAsync(string code)
    {
        AccountLedgerDto? first = null;
        var lines = new List<LedgerLineDto>();
        // Example: a ledger of 12,000 lines fills ten pages of 500, the loop stops at 5000 lines,
        // and Capped is true. A ledger of 730 lines stops after the second page with 730 lines and
        // is not capped.
        for (var page = 1; lines.Count < MaxPrintedLines; page++)
        {
            var paged = await bop.AccountLedgerAsync(code, Range.From, Range.To, page, 500);
            // The first page supplies the ledger header (opening and closing balances, total) that
            // the printed document uses.
            first ??= paged;
            lines.AddRange(paged.Lines);
            if (lines.Count >= paged.Total || paged.Lines.Count == 0)
            {
                break;
            }
        }

        // Capped when the collected lines stop short of the ledger's total.
        return (first, lines, first != null && lines.Count < first.Total);
    }
}
