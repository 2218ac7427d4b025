/*
 * Shows the shop's product catalog one page at a time, with a search query, filters and paging,
 * and opens dialogs that create, edit or label products. The first LoadAsync fills the filter
 * choices and subscribes to filter changes, and later calls only reload rows. Every load goes
 * through LoadPageAsync, which asks StoreApi for one page, replaces Items, updates Pager and
 * raises Subtitle. The create and edit commands run ProductEditorViewModel as a dialog, then
 * reload the list.
 */
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using System.Collections.ObjectModel;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class CatalogViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private bool _loaded;

    public CatalogViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        _api = api;
        _session = session;
        Items = new ObservableCollection<CatalogRow>();
        Pager = new Pager(50);
        // The review filter is offered only to sessions with the catalog.edit permission.
        Filters = new ProductFilterBar { ShowsReview = _session.Can("catalog.edit") };
    }

    public override string Title => "Catalog";
    public override string Subtitle => Pager.Total == 0
        ? "Groceries, household goods and everything else the shop sells"
        : $"{Pager.Total:#,##0} items" + (Filters.IsFiltered ? " match the filters" : string.Empty);

    public ObservableCollection<CatalogRow> Items { get; }
    public Pager Pager { get; }
    public ProductFilterBar Filters { get; }
    public bool CanEdit => _session.Can("catalog.edit");

    public bool NewItemsSoldLoose => _session.NewItemsSoldLoose;
    /// <summary>
    /// These offer the kind opposite to the shop's default, since the plain new-item action already
    /// covers the default.
    /// </summary>
    public string OtherNewText => NewItemsSoldLoose ? "New packed item" : "New loose item";
    public string OtherNewKind => NewItemsSoldLoose ? "packed" : "loose";
    public string OtherNewIcon => NewItemsSoldLoose ? "bi-box2" : "bi-basket";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _query = string.Empty;

    public override void Apply(NavLink link) => Filters.Apply(link);

    public override async Task LoadAsync()
    {
        if (!_loaded)
        {
            // The flag is set before the first await, so a second LoadAsync during the fill skips
            // this block.
            _loaded = true;
            await RunAsync(async () => Filters.Fill(await _api.ProductFilterChoicesAsync()));
            // This subscription sits inside the one-time block, because subscribing on every load
            // would add handlers and fire several reloads per filter change; the returned task is
            // discarded.
            Filters.Changed += () => _ = LoadPageAsync(1);
        }
        await LoadPageAsync(1);
    }

    /// <summary>
    /// Returning to the page keeps the user on the page they were viewing.
    /// </summary>
    public override Task ShownAgainAsync() => LoadPageAsync(Pager.Page);

    /// <summary>
    /// A new query or cleared filters can change how many pages exist, so these commands restart at
    /// page 1.
    /// </summary>
    [RelayCommand] private Task SearchAsync() => LoadPageAsync(1);
    [RelayCommand] private Task NextPageAsync() => LoadPageAsync(Pager.Page + 1);
    [RelayCommand] private Task PreviousPageAsync() => LoadPageAsync(Pager.Page - 1);
    [RelayCommand] private Task ClearFiltersAsync() { Filters.Clear(); return LoadPageAsync(1); }

    private Task LoadPageAsync(int page) => RunAsync(async () =>
    {
        var rows = await _api.ProductsAsync(Query, Filters.Filter, page, Pager.PageSize);
        Items.Clear();
        foreach (var row in rows.Items) Items.Add(new CatalogRow(row));
        // The pager takes the page number returned by the API, not the requested one.
        Pager.Update(rows.Page, rows.Total);
        // Subtitle reads Pager.Total and Filters.IsFiltered, so it is raised only after both may
        // have changed.
        OnPropertyChanged(nameof(Subtitle));
    });

    /// An item's page: everything it is, and every way it's sold.
    [RelayCommand]
    private Task OpenAsync(CatalogRow? item) => item is null
        ? Task.CompletedTask
        : Shell.OpenAsync(ProductPageViewModel.For(Shell, item.Id, "catalog"));

    /// Labels for the `selected` item, or a point at the label print-again list.
    [RelayCommand]
    private async Task LabelsAsync(CatalogRow? selected)
    {
        // A service gets no preset rows; any other selected item is preset once with quantity 1.
        var preset = selected is { IsService: false }
            ? new[] { (selected.P, 1) }
            : (IEnumerable<(ProductSummaryDto Product, int Quantity)>?)null;
        var dialog = new LabelDialogViewModel(_api, preset, _session.Store.Labels,
            _session.Printing);
        await dialog.LoadRefreshAsync();
        if (await Shell.ShowDialogAsync(dialog))
            Shell.Notify(dialog.Outcome, ToastKind.Success, dialog.PrintedWithPrice
                ? "Labels printed with today's price leave the print-again list." : null);
    }

    /// The same dialog with no rows preset.
    public async Task PrintLabelsAgainAsync()
    {
        var dialog = new LabelDialogViewModel(_api, null, _session.Store.Labels,
            _session.Printing);
        await dialog.LoadRefreshAsync();
        if (await Shell.ShowDialogAsync(dialog))
            Shell.Notify(dialog.Outcome, ToastKind.Success, dialog.PrintedWithPrice
                ? "Labels printed with today's price leave the print-again list." : null);
    }

    /// <summary>
    /// For example, a null kind with NewItemsSoldLoose true gives true, while "service" gives false
    /// whatever the shop prefers.
    /// </summary>
    public static bool StartsLoose(string? kind, bool newItemsSoldLoose) => kind switch
    {
        // What an item is overrides the shop's habits.
        "loose" => true,
        "packed" or "service" => false,
        _ => newItemsSoldLoose,
    };

    [RelayCommand]
    private async Task NewAsync(string? kind)
    {
        var dialog = new ProductEditorViewModel(_api, null,
            Shell.Store.Fiscal.Mode == "pral",
            StartsLoose(kind, NewItemsSoldLoose),
            kind == "service",
            Shell.Store.ItemDefaults)
        { ShowDialog = Shell.ShowDialogAsync };
        // Counted scale codes are switched on when the store has at least one billing scale.
        dialog.CountedScaleCodes = Shell.Store.BillingScales > 0;
        await dialog.LoadAsync();
        if (!await Shell.ShowDialogAsync(dialog)) return;
        Shell.Notify($"{dialog.Saved.Title} added as {dialog.Saved.Sku}.", ToastKind.Success);
        // A new item's position in the list is unknown, so the list goes back to page 1.
        await LoadPageAsync(1);
    }

    [RelayCommand]
    private async Task EditAsync(CatalogRow? item)
    {
        if (item is null) return;
        ProductDetailDto? detail = null;
        // The detail is assigned inside the lambda, and a false result from RunAsync ends the
        // command before any dialog opens.
        if (!await RunAsync(async () => detail = await _api.ProductAsync(item.Id))) return;
        var dialog = new ProductEditorViewModel(_api, detail,
            Shell.Store.Fiscal.Mode == "pral", false, false, null)
        { ShowDialog = Shell.ShowDialogAsync };
        dialog.CountedScaleCodes = Shell.Store.BillingScales > 0;
        await dialog.LoadAsync();
        if (!await Shell.ShowDialogAsync(dialog)) return;
        Shell.Notify($"{dialog.Saved.Title} saved.", ToastKind.Success);
        // After an edit the current page is reloaded so the user keeps their place.
        await LoadPageAsync(Pager.Page);
    }
}
