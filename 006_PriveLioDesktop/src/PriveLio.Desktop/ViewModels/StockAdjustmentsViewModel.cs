using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Stock adjustments: recorded corrections to stock, each with a reason and a valuation.
/// It has a third mode besides the two views: one adjustment opened on its own page, with void.
/// A void also reverses the books entry the adjustment posted (where one exists).
/// Void needs its permission and is same-day; corrections made later are new adjustments.</summary>
public sealed partial class StockAdjustmentsViewModel : ExportPageViewModel
{
    private static readonly IReadOnlyList<FilterOption> StatusOptions =
    [
        new(null, "Posted and voided"),
        new("voided", "Voided"),
    ];

    private readonly StoreApi crp;

    /// <summary>"Posted and voided" shows every adjustment (voided ones stay, marked); "Voided" only the voided ones.</summary>
    [ObservableProperty] private FilterOption _status;

    /// <summary>Which body the page shows: the adjustments list, or the drafts shelf. The two share
    ///  one page and one header (they are two views of the same thing).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdjustmentsView), nameof(IsDraftsView))]
    private string _view;
    [ObservableProperty] private string _draftsTab;
    [ObservableProperty] private FilterOption _kind;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(IsDetail), nameof(IsList),
        nameof(CanVoid), nameof(IsVoided), nameof(VoidedTitle), nameof(VoidedText), nameof(CanCorrectThis), nameof(CorrectsText))]
    private StockAdjustmentDto? _adjustment;

    private readonly VoidPrompt _void;

    public StockAdjustmentsViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell, session)
    {
        crp = api;
        _status = StatusOptions[0];
        _view = "adjustments";
        Drafts = [];
        _draftsTab = "Drafts";
        Adjustments = [];
        Range = new DateRange();
        _kind = KindOptions[0];
        _void = new VoidPrompt();
    }

    public IReadOnlyList<FilterOption> Statuses { get; } = StatusOptions;

    /// <summary>XAML toggle bindings read these; setting one to true switches the body.</summary>
    public bool IsAdjustmentsView { get => View == "adjustments"; set { if (value) View = "adjustments"; } }
    public bool IsDraftsView { get => View == "drafts"; set { if (value) View = "drafts"; } }

    /// <summary>Open adjustment drafts for this branch, most recently saved first.</summary>
    public ObservableCollection<DraftRow> Drafts { get; }

    /// <summary>Fetch the drafts shelf. Called every load and after every save or delete, so the
    ///  header count and the shelf never lie. A failure keeps the previous shelf and says so.</summary>
    private async Task LoadDraftsAsync()
    {
        if (!CanAdjust) return;
        var list = await crp.DraftsAsync("stock_adjustment");
        Drafts.Clear();
        foreach (var d in list) Drafts.Add(new DraftRow(d));
        DraftsTab = list.Count == 0 ? "Drafts" : $"Drafts ({list.Count})";
    }

    /// <summary>Open a saved draft in the adjustment dialog to continue it.</summary>
    [RelayCommand]
    private async Task OpenDraftAsync(DraftRow? row)
    {
        if (row is null) return;
        DraftDto? fetched = null;
        if (!await RunAsync(async () => { fetched = await crp.DraftAsync(row.Draft.Id); })) return;
        if (fetched?.Adjustment is not { } content) return;
        var dialog = new StockAdjustmentDialogViewModel(crp, content.Kind);
        await dialog.LoadDraftAsync(fetched);
        await AfterDialogAsync(dialog);
    }

    /// <summary>Delete a draft after a confirmation. Nothing was posted from it.</summary>
    [RelayCommand]
    private async Task DeleteDraftAsync(DraftRow? row)
    {
        if (row is null ||
            !await Shell.ShowDialogAsync(new ConfirmDialogViewModel("Delete this draft?",
                $"The draft \"{row.Title}\" ({row.LinesText}, saved by {row.Draft.UpdatedBy}) " +
                "is removed from the store server. Nothing was posted from it.", "Delete draft"))) return;
        if (!await RunAsync(() => crp.DeleteDraftAsync(row.Draft.Id, row.Draft.Version))) return;
        Shell.Notify("Draft deleted.", ToastKind.Success);
        await RunAsync(LoadDraftsAsync);
    }

    /// <summary>Apply the end of an adjustment dialog: open the posted adjustment, or confirm a draft.</summary>
    private async Task AfterDialogAsync(StockAdjustmentDialogViewModel dialog)
    {
        if (!await Shell.ShowDialogAsync(dialog)) return;
        if (dialog.Posted is { } posted)
        {
            Shell.Notify($"{posted.Number} posted · value Rs {posted.ValueTotal:#,##0.00}." +
                         (dialog.Draft is not null ? " The draft is gone." : string.Empty), ToastKind.Success);
            Adjustment = null;
            await LoadListAsync();
        }
        else if (dialog.DraftSaved is not null)
        {
            Shell.Notify("Draft saved on the store server. Nothing is posted until you post it.", ToastKind.Success);
            await RunAsync(LoadDraftsAsync);
        }
    }

    public override string Title => Adjustment is null ? "Stock adjustments" : Adjustment.Number;

    public override string Subtitle => Adjustment is null
        ? "Opening stock and corrections, each with a reason and its value"
        : $"Stock adjustment · {ReportDocs.AdjustmentKind(Adjustment.Kind)} · {Adjustment.BusinessDate:dd-MM-yyyy}";

    private static readonly IReadOnlyList<FilterOption> KindOptions =
    [
        new(null, "Every kind"),
        new("opening", "Opening stock"),
        new("increase", "Found (increase)"),
        new("decrease", "Lost (decrease)"),
        new("mark_damaged", "Marked damaged"),
        new("opening_correction", "Opening stock corrections"),
    ];

    public IReadOnlyList<FilterOption> Kinds => KindOptions;

    public ObservableCollection<StockAdjustmentDto> Adjustments { get; }
    public DateRange Range { get; }

    /// <summary>The owner voids an adjustment posted today, by default; those entries reverse too.</summary>
    public bool CanVoid => Session.Can("stock_adjustment.void") && Adjustment is { Status: "posted" }
                           && Adjustment.BusinessDate == Session.Store.BusinessDate;

    public bool IsVoided => Adjustment?.Void is not null;
    public string VoidedTitle => Adjustment?.Void is { } v ? VoidText.Title(v) : string.Empty;

    public string VoidedText => Adjustment?.Void is not { } v
        ? string.Empty
        : "Reason: " + v.Reason + ". Everything it moved went back where it was, at the same value" +
          (v.JournalNumber is not null ? ", and entry " + v.JournalNumber + " reversed it in the books." : ".");

    [RelayCommand]
    private async Task VoidAsync()
    {
        if (Adjustment is null || !CanVoid) return;
        var checks = new List<string>
        {
            Adjustment.Kind switch
            {
                AdjustmentKindDto.Decrease or AdjustmentKindDto.Decrease =>
                    "The stock it took out comes back at the value it left with.",
                AdjustmentKindDto.MarkDamaged => "The stock it marked damaged is sellable again.",
                _ => "The stock it added goes back out; all of it must still be here, none sold or moved since.",
            },
        };
        if (Adjustment.Kind != AdjustmentKindDto.MarkDamaged && Adjustment.ValueTotal > 0)
        {
            checks.Add("Its Rs " + Fmt.Money(Adjustment.ValueTotal) + " is reversed in the books.");
        }
        var request = await _void.AskAsync(Shell, Adjustment.Id,
            "Void " + Adjustment.Number,
            "Only today's adjustments can be voided. The adjustment stays on record, marked VOIDED; " +
            "later corrections are new adjustments.",
            "e.g. counted the wrong shelf, entered twice",
            "Void " + Adjustment.Number + "?",
            checks, "Void the adjustment");
        if (request is null) return;
        StockAdjustmentDto? voided = null;
        if (!await RunAsync(async () => { voided = await crp.VoidAdjustmentAsync(Adjustment.Id, request); })) return;
        _void.Done();
        Adjustment = voided;
        Shell.Notify(voided!.Number + " voided.", ToastKind.Success);
    }

    public bool IsDetail => Adjustment is not null;
    public bool IsList => Adjustment is null;
    public bool CanAdjust => Session.Can("stock.adjust");

    /// <summary>Total value of the adjustments in view, voided ones left out.</summary>
    public decimal TotalValue => Adjustments.Where(a => a.Void is null).Sum(a => a.ValueTotal);

    public override Task LoadAsync()
    {
        if (Range.From is null && Range.To is null) Range.Apply("year", Session.Store.BusinessDate);
        return LoadListAsync();
    }

    private Task LoadListAsync()
    {
        if (Range.Problem is { } problem)
        {
            Shell.Notify(problem, ToastKind.Warning);
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            var list = await crp.AdjustmentsAsync(Range.From, Range.To, Kind.Value, 500, Status.Value);
            Adjustments.Clear();
            foreach (var a in list) Adjustments.Add(a);
            OnPropertyChanged(nameof(TotalValue));
            await LoadDraftsAsync();
        });
    }

    [RelayCommand] private Task ApplyAsync() => LoadListAsync();
    [RelayCommand] private Task RangeAsync(string? preset) { Range.Apply(preset, Session.Store.BusinessDate); return LoadListAsync(); }

    /// <summary>Status filter change reloads the list.</summary>
    partial void OnStatusChanged(FilterOption value) => _ = LoadListAsync();

    /// <summary>Switching to the drafts shelf loads it: selecting a view is asking to see it.</summary>
    partial void OnViewChanged(string value)
    {
        if (value == "drafts") _ = RunAsync(LoadDraftsAsync);
    }

    /// <summary>Kind filter change reloads the list.</summary>
    partial void OnKindChanged(FilterOption value) => _ = LoadListAsync();

    [RelayCommand]
    private async Task OpenRowAsync(StockAdjustmentDto? row)
    {
        if (row is null) return;
        StockAdjustmentDto? found = null;
        if (!await RunAsync(async () => found = await crp.AdjustmentAsync(row.Id))) return;
        Adjustment = found;
    }

    [RelayCommand]
    private void Back() => Adjustment = null;

    /// <summary>Record an adjustment (opening, found, lost, damaged) in a dialog, then open it.</summary>
    [RelayCommand]
    private Task NewAdjustmentAsync(string? kindName)
    {
        return AfterDialogAsync(new StockAdjustmentDialogViewModel(crp,
            Enum.TryParse(kindName, out AdjustmentKindDto kind) ? kind : AdjustmentKindDto.Decrease));
    }

    /// <summary>Correcting opening stock needs both stock.adjust and opening.post.</summary>
    public bool CanCorrectOpening => Session.Can("stock.adjust") && Session.Can("opening.post");

    /// <summary>The opened adjustment is itself a posted opening correction: offer correcting
    ///  it again.</summary>
    public bool CanCorrectThis => CanCorrectOpening && Adjustment is { Kind: AdjustmentKindDto.OpeningCorrection, Status: "posted" };
    public string? CorrectsText => Adjustment?.CorrectsNumber is { } n
        ? $"Corrects the opening stock {n}: taken off opening balance equity, not a loss."
        : null;

    [RelayCommand]
    private async Task CorrectOpeningAsync()
    {
        var dialog = new OpeningCorrectionDialogViewModel(
            crp, Adjustment is { Kind: AdjustmentKindDto.OpeningCorrection } c ? c.Id : null);
        await dialog.LoadAsync();
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Posted is not { } posted) return;
        Shell.Notify($"{posted.Number} posted: opening stock {posted.CorrectsNumber} corrected by Rs {posted.ValueTotal:#,##0.00}.", ToastKind.Success);
        Adjustment = null;
        await LoadListAsync();
    }

    protected override string FileStem =>
        Adjustment is null ? "Stock adjustments " + Range.Text : "Stock adjustment " + Adjustment.Number;

    protected override bool HasUrduReport => true;

    protected override Task<ReportDocument> ReportAsync() => Task.FromResult(Adjustment is not null
        ? ReportDocs.Adjustment(Adjustment, ReportWords)
        : ReportDocs.Adjustments(Adjustments,
            string.Join(" · ", new[] { ReportWords.Range(Range.From, Range.To), Kind.Value is null ? null : Kind.Label }.Where(s => s is not null)!), ReportWords));
}
