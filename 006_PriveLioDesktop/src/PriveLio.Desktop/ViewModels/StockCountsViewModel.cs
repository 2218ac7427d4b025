/*
 * Fetches every stock count sheet once into _all and rebuilds Rows from it whenever the status
 * filter changes, so switching filters never queries the server again. Loading runs on first show
 * and again each time the page is shown again. A second view model backs the dialog for starting a
 * sheet. The list page loads that dialog's locations, shows it, and on success opens the new
 * sheet's own page. The report exports only the rows the current filter shows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Domain;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The count sheets — counting happens on the shelf while the shop stays open.</summary>
public sealed partial class StockCountsViewModel : ExportPageViewModel
{
    /// <summary>
    /// A null Value is the "every sheet" choice: Show treats it as no filter, and the report then
    /// gets an empty label.
    /// </summary>
    private static readonly IReadOnlyList<FilterOption> StatusOptions =
    [
        new(null, "Every sheet"), new("counting", "Still counting"), new("posted", "Posted"), new("cancelled", "Cancelled"),
    ];

    private readonly StoreApi _api;
    /// <summary>
    /// Setting this runs OnStatusChanged, which rebuilds Rows from the held list.
    /// </summary>
    [ObservableProperty] private FilterOption _status = StatusOptions[0];

    /// <summary>The whole list, held so filtering needs no new query.</summary>
    private List<StockCountDto> _all = [];

    /// <summary>Adding a sheet takes a name, an item filter and a location — its own form.</summary>
    [RelayCommand]
    private async Task NewSheetAsync()
    {
        var dialog = new NewStockCountDialogViewModel(_api);
        // Locations are loaded before the dialog appears so that Place already holds a default
        // choice.
        await dialog.LoadAsync();

        // Created is set only after a successful create, so a cancelled dialog leaves it null and
        // nothing further happens.
        if (await Shell.ShowDialogAsync(dialog) && dialog.Created is { } made)
        {
            Shell.Notify($"{made.Number}: {made.Lines:#,##0} item(s) to count.", ToastKind.Success);

            await Shell.OpenAsync(StockCountPageViewModel.For(Shell, made.Id));
        }
    }

    public StockCountsViewModel(ShellViewModel shell, StoreApi api, Session session)
        : base(shell, session) => _api = api;

    public override string Title    => "Stock counts";
    public override string Subtitle =>
        "Count shelves while the shop stays open; only real differences are posted";

    protected override string FileStem => "Stock counts";
    protected override bool HasUrduReport => true;
    protected override Task<Printing.ReportDocument> ReportAsync() =>
        Task.FromResult(StockReportDocs.StockCounts([.. Rows.Select(r => r.C)],
                                                    Status.Value is null ? string.Empty : Status.Label,
                                                    ReportWords));

    public IReadOnlyList<FilterOption> Statuses => StatusOptions;

    public ObservableCollection<StockCountRow> Rows { get; } = [];

    public bool CanCount => Session.Can("stock.adjust");

    /// <summary>
    /// Counted over _all rather than Rows, so this total ignores the status filter.
    /// </summary>
    public int Counting => _all.Count(c => c.Status == "counting");

    /// <summary>
    /// For example, one visible row with three sheets counting gives "1 sheet · 3 still counting",
    /// and 1200 rows gives "1,200 sheets".
    /// </summary>
    public string CountText =>
        $"{(Rows.Count == 1 ? "1 sheet" : $"{Rows.Count:#,##0} sheets")} · {Counting} still counting";

    public override Task LoadAsync() => RunAsync(async () =>
    {
        _all = await _api.StockCountsAsync();
        Show();
    });

    public override Task ShownAgainAsync() => LoadAsync();

    private void Show()
    {
        Rows.Clear();
        foreach (var c in _all.Where(c => Status.Value is null || c.Status == Status.Value)) Rows.Add(new(c));
        // Counting and CountText are computed, so they need explicit change notices after _all or
        // Rows change.
        OnPropertyChanged(nameof(Counting));
        OnPropertyChanged(nameof(CountText));
    }

    [RelayCommand]
    private Task OpenAsync(StockCountRow? row) =>
        row is null ? Task.CompletedTask : Shell.OpenAsync(StockCountPageViewModel.For(Shell, row.C.Id));

    partial void OnStatusChanged(FilterOption value) => Show();
}

/// <summary>
/// Starts a sheet for a location, optionally narrowed by a name filter. An empty query means "everything".
/// </summary>
public sealed partial class NewStockCountDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;

    public NewStockCountDialogViewModel(StoreApi api)
    {
        _api = api;
        Name = string.Empty;
        Query = string.Empty;
    }

    public override string Title => "New count sheet";
    public override double Width => 520;

    public ObservableCollection<IdOption> Places { get; } = [];

    [ObservableProperty] private string _name;

    /// <summary>Blank counts everything; anything else narrows to matching names.</summary>
    [ObservableProperty] private string _query;
    [ObservableProperty] private IdOption? _place;

    /// <summary>The saved count — the page opens it straight away.</summary>
    public StockCountDto? Created { get; private set; }

    public async Task LoadAsync()
    {
        await TryAsync(async () =>
        {
            // Sorting descending on IsDefault puts the default location first and the rest by
            // name, so FirstOrDefault below picks it. With no locations, Place stays null.
            foreach (var l in (await _api.LocationsAsync()).OrderByDescending(l => l.IsDefault).ThenBy(l => l.Name))
                Places.Add(new(l.Id, l.IsDefault ? $"{l.Name} (the till sells from here)" : l.Name));

            Place = Places.FirstOrDefault();
        });
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // A blank or whitespace query is sent as null so the sheet counts everything; any other
        // query is trimmed first. The dialog completes only when TryAsync reports success.
        if (await TryAsync(async () => Created = await _api.CreateStockCountAsync(new(
                        Name, string.IsNullOrWhiteSpace(Query) ? null : Query.Trim(), null, Place?.Id))))
            Complete();
    }
}
