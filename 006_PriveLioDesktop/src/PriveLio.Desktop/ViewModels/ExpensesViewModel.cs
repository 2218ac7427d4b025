/*
 * Runs the expenses page: it loads the store's cash movements for a date range, narrowed by
 * status, kind and expense category, turns them into rows that know whether they may be voided,
 * and derives the page's totals from the same list. It also keeps the store's open expense drafts
 * beside the list and opens the dialogs for new expenses, saved drafts, the owner's cash and cash
 * transfers, reloading the list after anything is posted. LoadAsync fills the category filter
 * once, picks a default month range, and then loads. After that, each filter change reloads
 * through the generated change hooks, and _quiet mutes those hooks while defaults are set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Cash spent on the shop, and cash moved to and from the bank.
/// </summary>
public sealed partial class ExpensesViewModel : ExportPageViewModel
{
    private readonly StoreApi _api;

    public ExpensesViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell, session)
    {
        _api = api;
        // The backing fields are assigned directly rather than through the generated properties,
        // so no change hook fires and no list load starts while the object is still being built.
        _status = StatusOptions[0];
        _view = "expenses";
        Drafts = new ObservableCollection<DraftRow>();
        _draftsTab = "Drafts";
        _void = new VoidPrompt();
        Rows = new ObservableCollection<ExpenseRow>();
        Categories = new ObservableCollection<FilterOption> { new(null, "All categories") };
        Range = new DateRange();
        _kind = KindOptions[0];
        // An empty list lets every total read as zero, and HasOwnerCash read false, before the
        // first load arrives.
        _movements = Array.Empty<CashMovementDto>();
    }

    /// <summary>
    /// A null Value means no filter; it is sent to the server as-is as the status argument of the
    /// movements query.
    /// </summary>
    private static readonly IReadOnlyList<FilterOption> StatusOptions =
    [
        new(null, "Posted and voided"),
        new("voided", "Voided"),
    ];

    private static readonly IReadOnlyList<FilterOption> KindOptions =
    [
        new(null, "Expenses and bank"),
        new("expense", "Expenses only"),
        new("bank", "Cash and the bank only"),
        new("owner", "The owner's cash only"),
    ];

    public IReadOnlyList<FilterOption> Statuses => StatusOptions;

    [ObservableProperty]
    private FilterOption _status;

    /// <summary>
    /// Any status change starts a reload without awaiting it.
    /// </summary>
    partial void OnStatusChanged(FilterOption value) => LoadListAsync();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpensesView), nameof(IsDraftsView))]
    private string _view;

    partial void OnViewChanged(string value)
    {
        // Only switching to the drafts page refreshes the drafts; returning to the list reloads
        // nothing.
        if (value == "drafts")
        {
            RunAsync(LoadDraftsAsync);
        }
    }

    /// <summary>The main column's pages: the list, or the shop's open drafts.</summary>
    public bool IsExpensesView { get => View == "expenses"; set { if (value) View = "expenses"; } }
    /// <summary>
    /// Both setters act only on true, so the false that a paired toggle sends for the page being
    /// left never changes View.
    /// </summary>
    public bool IsDraftsView { get => View == "drafts"; set { if (value) View = "drafts"; } }

    public ObservableCollection<DraftRow> Drafts { get; }

    [ObservableProperty]
    private string _draftsTab;

    /// <summary>The shop's open expense drafts — the whole store's, any counter's.</summary>
    private async Task LoadDraftsAsync()
    {
        // Without the expense.post permission the drafts are not fetched, and the list and tab
        // text keep whatever they held before.
        if (!CanRecord)
        {
            return;
        }
        var drafts = await _api.DraftsAsync("expense");
        Drafts.Clear();
        foreach (var draft in drafts)
        {
            Drafts.Add(new DraftRow(draft));
        }
        // For example, three drafts give the tab "Drafts (3)", and none gives plain "Drafts".
        DraftsTab = drafts.Count == 0 ? "Drafts" : $"Drafts ({drafts.Count})";
    }

    [RelayCommand]
    private async Task OpenDraftAsync(DraftRow? row)
    {
        if (row is null)
        {
            return;
        }
        DraftDto? draft = null;
        // The draft is fetched fresh rather than taken from the row; a failed call or a null
        // result opens no dialog.
        if (!await RunAsync(async () => draft = await _api.DraftAsync(row.Draft.Id)) || draft is null)
        {
            return;
        }
        var dialog = new ExpenseDialogViewModel(_api, Session.Counter.Id, Session.Store);
        await dialog.LoadDraftAsync(draft);
        await AfterDialogAsync(dialog);
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(DraftRow? row)
    {
        if (row is null || !await Shell.ShowDialogAsync(new ConfirmDialogViewModel(
                "Delete this draft?",
                $"The draft expense \"{row.Title}\" (saved by {row.Draft.UpdatedBy}) is removed from the store server. Nothing was posted from it.",
                "Delete draft")))
        {
            return;
        }
        // The listed version is sent along with the id. A failed delete shows no success toast and
        // does not refresh the drafts.
        if (!await RunAsync(() => _api.DeleteDraftAsync(row.Draft.Id, row.Draft.Version)))
        {
            return;
        }
        Shell.Notify("Draft deleted.", ToastKind.Success);
        await RunAsync(LoadDraftsAsync);
    }

    /// <summary>
    /// A cancelled dialog changes nothing. A posted expense is handled first, so a posted draft
    /// never also reports "Draft saved". The list reload after posting refreshes the drafts too,
    /// because LoadListAsync ends by loading them.
    /// </summary>
    private async Task AfterDialogAsync(ExpenseDialogViewModel dialog)
    {
        if (!await Shell.ShowDialogAsync(dialog))
        {
            return;
        }
        if (dialog.Posted is { } posted)
        {
            Shell.Notify(
                $"{posted.Number}: {posted.CategoryName} Rs {posted.Amount:#,##0.00} recorded."
                + (dialog.Draft is not null ? " The draft is gone." : ""),
                ToastKind.Success);
            await LoadListAsync();
            return;
        }
        if (dialog.DraftSaved is not null)
        {
            Shell.Notify("Draft saved on the store server. Nothing is posted until you record it.", ToastKind.Success);
            await RunAsync(LoadDraftsAsync);
        }
    }

    /// <summary>
    /// One prompt is shared by both void paths. Done is called only after the server accepts a
    /// void, so a cancelled or failed void never reaches it.
    /// </summary>
    private readonly VoidPrompt _void;

    /// <summary>The owner's cash is voided through the owner-cash endpoint; other expenses through the expense one.</summary>
    [RelayCommand]
    private async Task VoidAsync(ExpenseRow? row)
    {
        // CanVoid was settled when the list was built: today's business date, not already voided,
        // and the matching permission.
        if (row is null || !row.CanVoid)
        {
            return;
        }
        var m = row.Movement;
        if (row.IsOwnerCash)
        {
            await VoidOwnerCashAsync(m);
            return;
        }
        // The first line depends on how the expense was paid; a missing tender is named as cash in
        // the text.
        var lines = new List<string>
        {
            m.Tender == TenderDto.Cash
                ? $"Rs {Fmt.Money(m.Amount)} in cash comes back into a drawer (its own shift's while open, otherwise this counter's)."
                : $"Rs {Fmt.Money(m.Amount)} paid by {Fmt.Tender(m.Tender ?? TenderDto.Cash).ToLowerInvariant()} is reversed in the books; get it back the same way.",
            "It leaves the expenses and the profit for today.",
        };
        var request = await _void.AskAsync(
            Shell,
            m.Id,
            $"Void {m.Number}",
            "Only today's expenses can be voided. The expense stays on record, marked VOIDED.",
            "e.g. wrong amount, entered twice, not paid after all",
            $"Void {m.Number} for Rs {Fmt.Money(m.Amount)}?",
            lines,
            "Void the expense",
            Session.Counter?.Id);
        if (request is null)
        {
            return;
        }
        CashMovementDto? voided = null;
        // voided is set inside the lambda, so when RunAsync reports success it is read with !
        // below. A positive CashBack tells the user how much cash to return to the drawer.
        if (await RunAsync(async () => voided = await _api.VoidExpenseAsync(m.Id, request)))
        {
            _void.Done();
            Shell.Notify(
                $"{voided!.Number} voided." + (voided.Void is { CashBack: > 0 } void_ ? $" Put Rs {Fmt.Money(void_.CashBack)} back into the drawer." : ""),
                ToastKind.Success);
            await LoadListAsync();
        }
    }

    private async Task VoidOwnerCashAsync(CashMovementDto m)
    {
        // Anything not marked owner_drawing is treated as capital put in. Three texts result:
        // non-cash is a book reversal; a cash drawing of Rs 500 comes back into a drawer; cash
        // capital of Rs 500 goes back out to the owner.
        var taken = m.Kind == "owner_drawing";
        var lines = new List<string>
        {
            m.Tender != TenderDto.Cash
                ? $"Rs {Fmt.Money(m.Amount)} through {m.MoneyAccount ?? "the account"} is reversed in the books."
                : taken
                    ? $"Rs {Fmt.Money(m.Amount)} comes back into a drawer (its own shift's while open, otherwise this counter's): the owner puts it back."
                    : $"Rs {Fmt.Money(m.Amount)} goes back out of a drawer (its own shift's while open, otherwise this counter's) to the owner.",
            taken ? "It comes off the owner's drawings (3200)." : "It comes off the owner's capital (3000).",
        };
        var request = await _void.AskAsync(
            Shell,
            m.Id,
            $"Void {m.Number}",
            "Only today's can be voided. It stays on record, marked VOIDED; later, record the opposite instead.",
            "e.g. wrong amount, entered twice, the wrong way round",
            $"Void {m.Number} for Rs {Fmt.Money(m.Amount)}?",
            lines,
            "Void it",
            Session.Counter?.Id);
        if (request is null)
        {
            return;
        }
        CashMovementDto? voided = null;
        if (await RunAsync(async () => voided = await _api.VoidOwnerCashAsync(m.Id, request)))
        {
            _void.Done();
            // The sign of CashBack picks the instruction: +500 means "Put Rs 500 back", -500 means
            // "Take Rs 500 out … for the owner", and zero or no void details add nothing.
            Shell.Notify(
                $"{voided!.Number} voided." + (voided.Void is { CashBack: > 0 } b ? $" Put Rs {Fmt.Money(b.CashBack)} back into the drawer." : voided.Void is { CashBack: < 0 } t ? $" Take Rs {Fmt.Money(-t.CashBack)} out of the drawer for the owner." : ""),
                ToastKind.Success);
            await LoadListAsync();
        }
    }

    /// <summary>The owner's cash moves (drawings / capital).</summary>
    public bool CanOwnerCash => Session.Can("cash.owner");

    [RelayCommand]
    private async Task OwnerCashAsync()
    {
        // The dialog opens set to a drawing.
        var dialog = new OwnerCashDialogViewModel(_api, Session.Counter.Id, Session.Store, "drawing");
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } posted)
        {
            Shell.Notify($"{posted.Number}: {OwnerCashDialogViewModel.Done(posted)}", ToastKind.Success);
            await LoadListAsync();
        }
    }

    public override string Title => "Expenses";
    public override string Subtitle => "Shop spending, and cash to and from the bank";

    public ObservableCollection<ExpenseRow> Rows { get; }
    public ObservableCollection<FilterOption> Categories { get; }
    public IReadOnlyList<FilterOption> Kinds => KindOptions;
    public DateRange Range { get; }

    [ObservableProperty]
    private FilterOption? _category;

    partial void OnCategoryChanged(FilterOption? value) => LoadListAsync();

    [ObservableProperty]
    private FilterOption _kind;

    partial void OnKindChanged(FilterOption value) => LoadListAsync();

    /// <summary>The owner's cash in the listed movements: taken out for drawings, and put in as capital.</summary>
    public decimal OwnerTook => Movements.Where(m => m.Kind == "owner_drawing" && m.Void is null).Sum(m => m.Amount);
    /// <summary>
    /// Like OwnerTook, this skips voided movements.
    /// </summary>
    public decimal OwnerPutIn => Movements.Where(m => m.Kind == "owner_capital" && m.Void is null).Sum(m => m.Amount);
    /// <summary>
    /// Unlike the two totals, this also counts voided owner moves, so the fourth stat column stays
    /// visible when every owner move in the list is voided.
    /// </summary>
    public bool HasOwnerCash => Movements.Any(m => m.Kind is "owner_drawing" or "owner_capital");
    public int StatColumns => HasOwnerCash ? 4 : 3;
    public string OwnerCashText => $"Rs {Fmt.Money(OwnerPutIn)} put in";

    /// <summary>
    /// The totals are computed on each read, so replacing this list raises change notifications for
    /// every one of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Spent), nameof(ToBank), nameof(FromBank), nameof(ExpenseCount), nameof(OwnerTook), nameof(OwnerPutIn), nameof(HasOwnerCash), nameof(StatColumns), nameof(OwnerCashText))]
    private IReadOnlyList<CashMovementDto> _movements;

    /// <summary>
    /// Spent and ExpenseCount skip voided expenses; ToBank and FromBank below sum bank moves
    /// without looking at Void.
    /// </summary>
    public decimal Spent => Movements.Where(m => m.Kind == "expense" && m.Void is null).Sum(m => m.Amount);
    public int ExpenseCount => Movements.Count(m => m.Kind == "expense" && m.Void is null);
    public decimal ToBank => Movements.Where(m => m.Kind == "bank_deposit").Sum(m => m.Amount);
    public decimal FromBank => Movements.Where(m => m.Kind == "bank_withdrawal").Sum(m => m.Amount);
    public bool CanRecord => Session.Can("expense.post");

    /// <summary>
    /// Set only while LoadAsync assigns the default category, so that assignment does not start a
    /// load of its own.
    /// </summary>
    private bool _quiet;

    public override async Task LoadAsync()
    {
        // A count of one means only the "All categories" entry is there. Categories are fetched on
        // the first visit only, or again on a later visit if the first fetch added none.
        if (Categories.Count == 1)
        {
            await RunAsync(async () =>
            {
                // The maintainable list; a till that can't configure the store, or a server without that list, gets the read-only one.
                IReadOnlyList<ExpenseCategoryDto> list;
                try
                {
                    // A 404 from the settings call falls back to the read-only list, so an older
                    // server still fills the filter.
                    list = Session.Can("store.configure")
                        ? (await _api.ExpenseCategorySettingsAsync()).Categories
                        : await _api.ExpenseCategoriesAsync();
                }
                catch (ApiException e) when (e.Status == 404)
                {
                    list = await _api.ExpenseCategoriesAsync();
                }
                foreach (var c in list)
                {
                    // Switched-off categories stay selectable, so older expenses in them can still
                    // be filtered; only their label changes.
                    Categories.Add(new FilterOption(c.Code, c.IsActive ? c.Name : $"{c.Name} (switched off)"));
                }
            });
        }
        // The default month around the store's business date applies only when both ends are
        // empty, so a range the user chose survives later visits.
        if (Range.From is null && Range.To is null)
        {
            Range.Apply("month", Session.Store.BusinessDate);
        }

        // Assigning Category fires OnCategoryChanged. While _quiet is set that hook's load is
        // skipped, leaving the single load below.
        _quiet = true;
        Category ??= Categories[0];
        _quiet = false;

        await LoadListAsync();
    }

    private Task LoadListAsync()
    {
        if (_quiet)
        {
            return Task.CompletedTask;
        }
        // An invalid range only warns, and the rows shown stay as they were.
        var problem = Range.Problem;
        if (problem is not null)
        {
            Shell.Notify(problem, ToastKind.Warning);
            return Task.CompletedTask;
        }
        // Choosing a category forces the kind to "expense", since only expenses have categories.
        // For example, Kind "bank" with a category picked still requests expenses.
        var kind = Category?.Value is not null ? "expense" : Kind.Value;
        return RunAsync(async () =>
        {
            var rows = await _api.CashMovementsAsync(Range.From, Range.To, kind, Category?.Value, Status.Value);
            Movements = rows;
            Rows.Clear();
            var canVoid = Session.Can("expense.void");
            var canOwner = Session.Can("cash.owner");
            foreach (var m in Movements)
            {
                // Void is offered only for live movements dated the store's current business date.
                // Expenses need expense.void, owner drawings and capital need cash.owner, and bank
                // moves never get it.
                var todaysLive = m.Void is null && m.BusinessDate == Session.Store.BusinessDate;
                var addVoid = todaysLive && (m.Kind == "expense"
                    ? canVoid
                    : m.Kind is "owner_drawing" or "owner_capital" && canOwner);
                Rows.Add(new ExpenseRow(m, addVoid));
            }
            OnPropertyChanged(nameof(Subtitle));
            // Drafts are refreshed inside the same run, so the drafts tab count follows every list
            // load.
            await LoadDraftsAsync();
        });
    }

    [RelayCommand]
    private Task ApplyAsync() => LoadListAsync();

    [RelayCommand]
    private Task RangeAsync(string? preset)
    {
        // Presets are worked out from the store's business date, not the computer's clock.
        Range.Apply(preset, Session.Store.BusinessDate);
        return LoadListAsync();
    }

    [RelayCommand]
    private async Task NewExpenseAsync()
    {
        var dialog = new ExpenseDialogViewModel(_api, Session.Counter.Id, Session.Store);
        await dialog.LoadAsync();
        await AfterDialogAsync(dialog);
    }

    [RelayCommand]
    private async Task CashTransferAsync()
    {
        var dialog = CashTransferDialogViewModel.For(Shell, _api, Session);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } posted)
        {
            Shell.Notify($"{posted.Number}: Rs {posted.Amount:#,##0.00} {CashTransferDialogViewModel.Done(posted)}", ToastKind.Success);
            await LoadListAsync();
        }
    }

    protected override string FileStem => $"Expenses {Range.Text}";
    protected override bool HasUrduReport => true;

    /// <summary>
    /// The report heading joins the range with the category and kind labels using " · ", and drops
    /// any filter left at its "all" choice. For example, a chosen category with the default kind
    /// gives two parts.
    /// </summary>
    protected override Task<ReportDocument?> ReportAsync() => Task.FromResult<ReportDocument?>(
        ReportDocs.Expenses(
            Movements,
            string.Join(" · ", new[] { ReportWords.Range(Range.From, Range.To), Category?.Value is null ? null : Category.Label, Kind.Value is null ? null : Kind.Label }.Where(s => s is not null)),
            ReportWords));
}
