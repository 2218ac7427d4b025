using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The paper count sheet screen: what was physically found on each shelf, and when. Counts are saved
/// against the sheet; posting turns each difference into a stock adjustment.</summary>
public sealed partial class StockCountPageViewModel : ExportPageViewModel
{
    private static readonly IReadOnlyList<FilterOption> ShowOptions =
    [
        new FilterOption(null, "Every line"),
        new FilterOption("left", "Not counted yet"),
        new FilterOption("counted", "Counted"),
        new FilterOption("differ", "Differences"),
    ];

    private readonly StoreApi _api;
    private readonly Guid _countId;
    /// <summary>One key for posting from this screen, so a retried post is not applied twice.</summary>
    private readonly Guid _postCommand = Guid.NewGuid();

    /// <summary>The clock used for the counting time checks, injectable so the screen is
    /// testable without waiting.</summary>
    public Func<DateTime> UtcNow { get; init; } = static () => DateTime.UtcNow;

    public StockCountPageViewModel(ShellViewModel shell, StoreApi api, Session session, Guid countId)
        : base(shell, session)
    {
        _api = api;
        _countId = countId;
        NavKey = "stock-counts";
    }

    /// <summary>Construction through the same factory used by the other per-navigation screens.</summary>
    public static StockCountPageViewModel For(ShellViewModel shell, Guid countId) =>
        ActivatorUtilities.CreateInstance<StockCountPageViewModel>(shell.Services, shell, countId);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(IsCounting), nameof(Summary), nameof(StatusText), nameof(StatusTone))]
    private StockCountDto? _sheet;
    /// <summary>Shelf or name; changing it raises <see cref="Visible"/>.</summary>
    [ObservableProperty] private string _filter = string.Empty;
    /// <summary>Why the differences are posted; sent with the posting.</summary>
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private FilterOption _show = ShowOptions[0];
    /// <summary>When every shelf was counted, Pakistan time ("14:30", or "04-10-2026 14:30"); blank counts as now.</summary>
    [ObservableProperty] private string _countedAt = string.Empty;

    partial void OnFilterChanged(string value) => OnPropertyChanged(nameof(Visible));

    partial void OnShowChanged(FilterOption value) => OnPropertyChanged(nameof(Visible));

    public IReadOnlyList<FilterOption> ShowChoices => ShowOptions;

    public ObservableCollection<CountRow> Rows { get; } = [];

    public override string Title => Sheet is null ? "Count sheet" : Sheet.Name ?? string.Empty;

    public override string? Subtitle => Sheet is null ? null : string.Join(" · ", new[]
    {
        Sheet.Number,
        Sheet.Location,
        Sheet.CreatedBy is null ? null : $"started by {Sheet.CreatedBy} {Fmt.LocalTime(Sheet.CreatedAtUtc)}",
    }.Where(static x => x is not null));

    public bool IsCounting => Sheet?.Status == "counting" && Session.Can("stock.adjust");
    public string StatusText => Sheet is null ? string.Empty : StockReportDocs.CountStatus(Sheet.Status);
    public string StatusTone => Sheet?.Status switch
    {
        "counting" => "warning",
        "posted" => "success",
        _ => "muted",
    };

    public string Summary
    {
        get
        {
            if (Sheet is null) return string.Empty;
            return Sheet.Status switch
            {
                "posted" =>
                    $"Posted {Fmt.LocalTime(Sheet.PostedAtUtc ?? Sheet.CreatedAtUtc)}" +
                    $"{(Sheet.PostedBy is null ? string.Empty : " by " + Sheet.PostedBy)}: {Sheet.WithVariance} difference(s); " +
                    $"found Rs {Fmt.Money(Sheet.GainValue)}, missing Rs {Fmt.Money(Sheet.LossValue)}." +
                    $"{(Sheet.Reason is null ? string.Empty : " " + Sheet.Reason)}",
                "cancelled" => "Cancelled: nothing was posted.",
                _ => $"{Sheet.Counted:#,##0} of {Sheet.Lines:#,##0} counted; {Sheet.WithVariance} differ from the records so far. Only counted lines are posted.",
            };
        }
    }

    public int Unsaved => Rows.Count(r => r.Changed);
    public IEnumerable<CountRow> Visible => Rows.Where(MatchesFilter);

    private bool MatchesFilter(CountRow row) =>
        (Filter.Trim() is not { Length: > 0 } text
            || row.Line.Description.Contains(text, StringComparison.OrdinalIgnoreCase)
            || row.Line.Sku.Contains(text, StringComparison.OrdinalIgnoreCase))
        && Show.Value switch
        {
            "left" => row.Line.Counted is null,
            "counted" => row.Line.Counted is not null,
            "differ" => row.Line.Variance is not null and not 0,
            _ => true,
        };

    public override async Task LoadAsync() => await RunAsync(async () => Present(await _api.StockCountAsync(_countId)));

    /// <summary>Coming back with nothing typed reloads; with unsaved counts in hand it keeps them.</summary>
    public override Task ShownAgainAsync() => Unsaved > 0 ? Task.CompletedTask : LoadAsync();

    private void Present(StockCountDto sheet)
    {
        Sheet = sheet;
        foreach (var old in Rows)
        {
            old.PropertyChanged -= RowChanged;
        }

        Rows.Clear();
        foreach (var line in sheet.Items)
        {
            var row = new CountRow(line);
            row.PropertyChanged += RowChanged;
            Rows.Add(row);
        }

        OnPropertyChanged(nameof(Visible));
        OnPropertyChanged(nameof(Unsaved));
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CountRow.Changed)) OnPropertyChanged(nameof(Unsaved));
    }

    /// <summary>What the cashier has typed, checked line by line before anything is sent: a count is a number that is not negative.</summary>
    public (List<StockCountEntry> Entries, string? Error) Entries()
    {
        var entries = new List<StockCountEntry>();
        foreach (var row in Rows.Where(r => r.Changed))
        {
            if (string.IsNullOrWhiteSpace(row.Counted))
            {
                entries.Add(row.Entry(null, null));
                continue;
            }

            var counted = Parse.Decimal(row.Counted);
            if (counted is not >= 0m)
            {
                return (new(), $"'{row.Line.Description}': enter a number of {row.Line.BaseUnitCode}, or leave it empty.");
            }

            var shelf = TimeOf(row.CountedAt, $"'{row.Line.Description}'");
            if (shelf.Error is not null) return (new(), shelf.Error);

            entries.Add(row.Entry(counted.Value, shelf.Time));
        }

        return (entries, null);
    }

    /// <summary>The cashier's counting time (Pakistan time) as a UTC instant: "14:30" or "04-10-2026 14:30".
    /// Blank is no time at all. A time in the future, or before the sheet was started, is refused.</summary>
    public (DateTime? Time, string? Error) TimeOf(string? text, string? what)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);

        var now = UtcNow();
        var label = what is null ? "The counting time" : what + ": the counting time";
        if (Parse.PakistanTime(text, now) is not { } shelf)
        {
            return (null, $"{label} reads as a time such as 14:30, or a date and a time such as 04-10-2026 14:30.");
        }

        if (shelf > now.AddMinutes(2))
        {
            return (null, $"{label} {text.Trim()} is later than now. Enter when the shelf was counted.");
        }

        // It cannot be before the sheet existed.
        if (Sheet is { } sheet && shelf < sheet.CreatedAtUtc)
        {
            return (null, $"{label} {text.Trim()} is before this sheet was started ({Fmt.LocalTime(sheet.CreatedAtUtc)}). Check the time on the paper sheet.");
        }

        return (shelf, null);
    }

    [RelayCommand]
    private async Task SaveAsync() => await SaveCountsAsync(announce: true);

    /// <summary>Counts one line lot by lot while the sheet is being counted.</summary>
    [RelayCommand]
    private async Task CountByLotAsync(CountRow? row)
    {
        if (row is null || !row.CanCountByLot || !IsCounting) return;

        var dialog = new LotCountDialogViewModel(row, true);
        if (await Shell.ShowDialogAsync(dialog)) row.SetLotCounts(dialog.Lots, dialog.Shown);
    }

    /// <summary>Sends whatever has been typed so far. True when the counts were saved or nothing was typed;
    /// false when the input was invalid or the server refused.</summary>
    private async Task<bool> SaveCountsAsync(bool announce)
    {
        if (Sheet is not { Status: "counting" } baseline) return false;

        var (entries, error) = Entries();
        if (error is not null)
        {
            Shell.Notify(error, ToastKind.Warning);
            return false;
        }

        if (entries.Count == 0) return true;

        // Pakistan time to the UTC instant the server stores.
        var (sheetAt, invalid) = TimeOf(CountedAt, null);
        if (invalid is not null)
        {
            Shell.Notify(invalid, ToastKind.Warning);
            return false;
        }

        StockCountDto? saved = null;
        if (!await RunAsync(async () => saved = await _api.RecordStockCountAsync(baseline.Id,
                new RecordStockCountRequest(entries, baseline.Version, sheetAt)),
            announce ? $"{entries.Count} count(s) saved." : null))
        {
            return false;
        }

        Present(saved!);
        return true;
    }

    /// <summary>What posting will do with the lots: set to 0, or left as they were because they came in
    /// after the list was opened. Null when neither applies.</summary>
    public string? LotPreview()
    {
        var missing = Rows.SelectMany(r => r.LotsFlagged("to_zero"), (r, l) => r.Line.Description + " " + LotText(l, r.Line.BaseUnitCode)).ToList();
        var kept = Rows.SelectMany(r => r.LotsFlagged("left_alone"), (r, l) => r.Line.Description + " " + LotText(l, r.Line.BaseUnitCode)).ToList();
        if (missing.Count == 0 && kept.Count == 0) return null;

        return (missing.Count > 0 ? "These lots will be set to 0 (listed when counting and left blank): " + string.Join("; ", missing) + ". " : string.Empty)
            + (kept.Count > 0 ? "These lots stay as they are (they came in after the list was opened): " + string.Join("; ", kept) + "." : string.Empty);
    }

    internal static string LotText(StockCountLotDto l, string unit) => $"{l.ExpiryDate?.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "no date"}{(string.IsNullOrEmpty(l.BatchNo) ? string.Empty : " (" + l.BatchNo + ")")}: {Fmt.Qty(l.BookAtCount ?? l.BookNow)} {unit}";

    [RelayCommand]
    private async Task PostAsync()
    {
        if (Sheet is not { Status: "counting" } open) return;
        if (!await SaveCountsAsync(announce: false)) return;

        if (LotPreview() is { } preview && !await Shell.ShowDialogAsync(new ConfirmDialogViewModel("Post these lot counts?", preview, "Post differences")))
        {
            return;
        }

        StockCountDto? posted = null;
        if (await RunAsync(async () => posted = await _api.PostStockCountAsync(open.Id, new PostStockCountRequest(_postCommand, Reason)),
            null))
        {
            Present(posted!);
            Shell.Notify($"{posted!.Number} posted: only the differences were adjusted.", ToastKind.Success);
        }
    }

    [RelayCommand]
    private async Task CancelSheetAsync()
    {
        if (Sheet is not { Status: "counting" } open) return;

        var dialog = new ConfirmDialogViewModel(
            "Cancel this count sheet?",
            $"{open.Number} will be closed without changing any stock. Counts entered on it are kept on the sheet for reference.",
            "Yes, cancel the sheet");
        if (!await Shell.ShowDialogAsync(dialog)) return;

        StockCountDto? cancelled = null;
        if (await RunAsync(async () => cancelled = await _api.CancelStockCountAsync(open.Id), $"{open.Number} cancelled.")) Present(cancelled!);
    }

    protected override string FileStem => Sheet is null ? "Count sheet" : "Count sheet " + Sheet.Number;

    protected override bool HasUrduReport => true;

    protected override Task<ReportDocument?> ReportAsync() => Task.FromResult(
        Sheet is { } open
            ? StockReportDocs.StockCount(open, Visible.Select(r => r.Line).ToList(), ReportWords, UtcNow())
            : null);
}
