/*
 * Drives a page that is either a paged, filtered list of the branch's shifts or the report of one
 * shift, depending on whether Report is set. Filter changes, range presets, paging, Back and
 * LoadAsync all go through LoadListAsync. The _quiet flag stops the load that the Counter change
 * handler would start while LoadAsync sets Counter. Setting Report switches to the detail view and
 * raises change notices for every derived display property. Closing a shift refetches it, settles
 * held bills, runs the close dialog, and then reopens the report.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The shifts of the branch, and the report of any one of them.</summary>
public sealed partial class ShiftsViewModel : ExportPageViewModel
{
    private static readonly IReadOnlyList<FilterOption> StatusOptions = new[]
    {
        new FilterOption(null, "Open and closed"),
        new FilterOption("open", "Open"),
        new FilterOption("closed", "Closed"),
    };

    private readonly StoreApi _api;
    private readonly ReceiptPrinter _printer;
    /// <summary>
    /// While true, LoadListAsync returns at once; LoadAsync raises it only around its Counter
    /// assignment, so its own load is the only one that runs.
    /// </summary>
    private bool _quiet;

    public ShiftsViewModel(ShellViewModel shell, StoreApi api, Session session, ReceiptPrinter printer)
        : base(shell, session)
    {
        _api = api;
        _printer = printer;

        Shifts = new ObservableCollection<ShiftDto>();
        Pager = new Pager(50);
        Range = new DateRange();
        // The null-id entry heads the list, so the "All counters" choice sends a null counter id
        // to both the list query and the export.
        var counters = new List<IdOption> { new(null, "All counters") };
        counters.AddRange(session.Store.Counters.Select(c => new IdOption(c.Id, c.Name + " (" + c.Code + ")")));
        Counters = counters.AsReadOnly();
        // Setting the backing field rather than the property skips OnStatusChanged, so the
        // constructor starts no load.
        _status = StatusOptions[0];
    }

    public override string Title => Report is { } r
        ? (IsOpenShift ? "Shift" : "Z report") + " " + r.Shift.Number
        : "Shifts";

    public override string Subtitle => Report is { } r
        ? $"{r.CounterName} · {r.Shift.StaffName} · {r.Shift.BusinessDate:ddd d MMM yyyy}"
        : AllShifts ? "Cash drawers at every counter of this branch" : "Your cash drawers";

    /// <summary>Review sees every drawer; anyone else sees their own.</summary>
    public bool AllShifts => Session.Can("shift.review");

    // --- List ---
    public ObservableCollection<ShiftDto> Shifts { get; }
    public Pager Pager { get; }
    public DateRange Range { get; }
    public IReadOnlyList<FilterOption> Statuses => StatusOptions;
    public IReadOnlyList<IdOption> Counters { get; }

    [ObservableProperty] private FilterOption _status;
    [ObservableProperty] private IdOption _counter;

    /// <summary>
    /// Every filter change restarts at page one; the returned task is discarded rather than
    /// awaited.
    /// </summary>
    partial void OnStatusChanged(FilterOption value) => _ = LoadListAsync(1);

    partial void OnCounterChanged(IdOption value) => _ = LoadListAsync(1);

    public override Task LoadAsync()
    {
        // Last month of the branch's days until chosen otherwise.
        if (Range.From is null && Range.To is null)
        {
            Range.Apply("month", Session.Store.BusinessDate);
        }
        _quiet = true;
        // ??= keeps a counter chosen on an earlier visit; only the first load sets the default.
        Counter ??= Counters[0];
        _quiet = false;
        return LoadListAsync(1);
    }

    private Task LoadListAsync(int page)
    {
        if (_quiet)
        {
            return Task.CompletedTask;
        }
        // A non-null Problem marks a range that cannot be queried, so the user is warned and the
        // current rows stay as they are.
        if (Range.Problem is { } problem)
        {
            Shell.Notify(problem, ToastKind.Warning);
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            // Counter?.Id also covers a Counter that is still null because LoadAsync has not run
            // yet.
            var result = await _api.ShiftsAsync(Range.From, Range.To, Counter?.Id, Status.Value, page, Pager.PageSize);
            Shifts.Clear();
            foreach (var shift in result.Items)
            {
                Shifts.Add(shift);
            }
            // The pager takes its page number from the result rather than from the page requested.
            Pager.Update(result.Page, result.Total);
        });
    }

    [RelayCommand] private Task ApplyAsync() => LoadListAsync(1);
    [RelayCommand] private Task RangeAsync(string preset)
    {
        Range.Apply(preset, Session.Store.BusinessDate);
        return LoadListAsync(1);
    }
    /// <summary>
    /// Page bounds are not checked here; the requested number goes straight to the query.
    /// </summary>
    [RelayCommand] private Task NextPageAsync() => LoadListAsync(Pager.Page + 1);
    [RelayCommand] private Task PreviousPageAsync() => LoadListAsync(Pager.Page - 1);

    // --- The report ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(IsDetail),
        nameof(IsList), nameof(IsOpenShift), nameof(IsClosedShift), nameof(Tenders), nameof(Drawer),
        nameof(VarianceText), nameof(VarianceTone), nameof(VarianceAmount), nameof(VarianceCaption), nameof(CanClose),
        nameof(DenominationsText))]
    private ShiftReportDto? _report;

    partial void OnReportChanged(ShiftReportDto? value) => ReportLanguageChanged();

    public bool IsDetail => Report is not null;
    public bool IsList => Report is null;
    public bool IsOpenShift => Report?.Shift.Status == "open";
    public bool IsClosedShift => Report?.Shift.Status == "closed";

    /// <summary>Every tender taken during the shift, collected and (where any was given back) refunded.</summary>
    public IReadOnlyList<TenderLine> Tenders
    {
        get
        {
            if (Report is not { } report)
            {
                return new List<TenderLine>();
            }
            // Union lists each tender once, even if it appears in both collected and refunded. For
            // example, collected cash 500 and card 300 with cash refunded 100 gives card (300, 0)
            // and cash (500, 100), ordered by tender name.
            return report.Collected.Select(c => c.Tender)
                .Union(report.Refunded.Select(c => c.Tender))
                .OrderBy(tender => tender)
                .Select(tender => new TenderLine(tender,
                    report.Collected.Where(c => c.Tender == tender).Sum(c => c.Amount),
                    report.Refunded.Where(c => c.Tender == tender).Sum(c => c.Amount)))
                .ToList();
        }
    }

    public IReadOnlyList<DrawerLine> Drawer
    {
        get
        {
            // A shift without a cash summary shows no drawer lines.
            if (Report?.Shift is not { } shift || shift.Summary is not { } cash)
            {
                return new List<DrawerLine>();
            }
            return ReportDocs.DrawerLines(shift, cash).Select(line => new DrawerLine(line.Item1, line.Item2)).ToList();
        }
    }

    /// <summary>
    /// A variance of -250 reads "Rs 250.00 short", and 1234.5 reads "Rs 1,234.50 over".
    /// </summary>
    public string VarianceText => Report?.Shift.Variance is not { } v ? "—"
        : v == 0 ? "Rs 0.00 · exact"
        : v < 0 ? $"Rs {-v:#,##0.00} short"
        : $"Rs {v:#,##0.00} over";

    /// <summary>The amount on its own, to be set apart from the word around it.</summary>
    public string VarianceAmount => Report?.Shift.Variance is { } v ? $"Rs {Math.Abs(v):#,##0.00}" : "—";

    /// <summary>The log line under it. Read after the close, this is who settled the drawer
    /// and with what result.</summary>
    public string VarianceCaption => Report?.Shift is { } shift && shift.Variance is { } v
        ? (v < 0 ? "Short" : v > 0 ? "Over" : "Exact")
          + (Report.ClosedBy is null ? string.Empty : " · closed by " + Report.ClosedBy)
        : "After the count";

    /// <summary>
    /// A shift that has not been counted yet gets the neutral success tone.
    /// </summary>
    public string VarianceTone => Report?.Shift.Variance is { } v
        ? v < 0 ? "danger" : v > 0 ? "warning" : "success"
        : "success";

    /// <summary>What was counted, note by note, largest first.</summary>
    public string? DenominationsText
    {
        get
        {
            var counts = Report?.Denominations;
            if (counts is null || counts.Count == 0)
            {
                return null;
            }
            // Keys are note values held as strings, so they are sorted as numbers to put "1000"
            // before "500". Non-numeric keys count as 0 and go last. For example, {"500": 2,
            // "1000": 1} gives "Rs 1000 × 1 · Rs 500 × 2".
            return string.Join(" · ", counts
                .OrderByDescending(entry => int.TryParse(entry.Key, out var note) ? note : 0)
                .Select(entry => $"Rs {entry.Key} × {entry.Value}"));
        }
    }

    /// <summary>
    /// The report must be open and the user must hold operate rights. The user must also be the
    /// shift's staff member, matched by display name, or hold review rights.
    /// </summary>
    public bool CanClose => Report is { } report
        && report.Shift?.Status == "open"
        && Session.Can("shift.operate")
        && (report.Shift.StaffName == Session.Staff.DisplayName || AllShifts);

    [RelayCommand]
    private Task OpenRowAsync(ShiftDto row)
    {
        return row is null ? Task.CompletedTask : OpenAsync(row.Id);
    }

    public async Task OpenAsync(Guid id)
    {
        ShiftReportDto? report = null;
        // RunAsync's result gates the assignment, so a failed fetch leaves whatever was showing,
        // list or previous report, in place.
        if (await RunAsync(async () => report = await _api.ShiftReportAsync(id)))
        {
            Report = report;
        }
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        Report = null;
        // Reloads the page that was showing, so changes made from the detail view show up in the
        // list.
        await LoadListAsync(Pager.Page);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (Report is { } report)
        {
            await OpenAsync(report.Shift.Id);
        }
    }

    /// <summary>
    /// Settling a drawer settles the drawer as it is. Bills still held at the counter are
    /// settled before anything else, then the drawer is counted and closed.
    /// </summary>
    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        if (Report is not { } report)
        {
            return;
        }
        ShiftDto? current = null;
        // Fetches the shift again so the dialog works on its current state rather than the
        // report's copy. A failed or null fetch ends the command.
        if (!await RunAsync(async () => current = await _api.ShiftAsync(report.Shift.Id)) || current is null)
        {
            return;
        }
        // If held bills at the counter are not settled, the drawer is not closed.
        if (!await HeldBillActions.SettleBeforeCloseAsync(Shell, _api, Session, current.CounterId))
        {
            return;
        }
        var dialog = new CloseShiftDialogViewModel(_api, current, Session.Store.Cash);
        await Shell.ShowDialogAsync(dialog);
        // Only a dialog that sets Closed leads to the refresh; otherwise nothing else changes.
        if (dialog.Closed is not null)
        {
            await Shell.RefreshStatusAsync();
            await OpenAsync(report.Shift.Id);
        }
    }

    /// <summary>Prints the shift report on the receipt printer.</summary>
    [RelayCommand]
    private async Task PrintSlipAsync()
    {
        if (Report is not { } report)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The printer's own message is shown either way; a failed print only changes the toast
            // to a warning.
            var outcome = await _printer.PrintShiftReportAsync(report);
            Shell.Notify(outcome.Message, outcome.Printed ? ToastKind.Success : ToastKind.Warning);
        });
    }

    /// <summary>
    /// For example, shift 12 exports as "Z report 12", and the list exports as "Shifts" followed by
    /// the range text.
    /// </summary>
    protected override string FileStem => Report is { } r ? "Z report " + r.Shift.Number : "Shifts " + Range.Text;
    protected override bool HasUrduReport => true;

    protected override async Task<ReportDocument> ReportAsync()
    {
        if (Report is { } report)
        {
            return ReportDocs.ShiftReport(report, ReportWords);
        }
        // The list export runs its own query for page one with 200 rows, independent of the page
        // on screen.
        var result = await _api.ShiftsAsync(Range.From, Range.To, Counter?.Id, Status.Value, 1, 200);
        // Only the filters that are set appear in the caption: the counter label is dropped for
        // all counters, and the status label is dropped for open and closed.
        var filter = string.Join(" · ", new[] { ReportWords.Range(Range.From, Range.To), Counter?.Id is null ? null : Counter.Label, Status.Value is null ? null : Status.Label }.Where(s => s is not null));
        return ReportDocs.Shifts(result.Items, filter, ReportWords);
    }
}
