/*
 * Builds a paged, filterable list of stock movements and a report of the same movements for export
 * or print. Changing the kind, place, person or picked item reloads page one through
 * LoadListAsync. That method checks the date range, fetches one page from StoreApi and rebuilds
 * Rows as MovementRow wrappers, which format the item, kind, signed quantity and tone. LoadAsync
 * fills the place and person choices once, sets a default month and selects the catch-all options
 * while the _quiet flag holds reloads off, then loads page one itself. The report fetches up to
 * four pages of 500 with the same filters and marks itself partial when that falls short of the
 * total.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Which item moved, how much, and how.</summary>
public sealed record MovementRow(StockMovementRowDto M)
{
    /// <summary>
    /// With no variant only the title shows; otherwise it reads as "Title (Variant)".
    /// </summary>
    public string Item => M.Variant is null ? M.Title : $"{M.Title} ({M.Variant})";

    /// <summary>
    /// Sellable stock adds nothing to the label; any other state appends its lowercased enum name
    /// after a " · " separator.
    /// </summary>
    public string Kind => StockMovementsViewModel.TypeLabel(M.Type)
        + (M.State == StockStateDto.Sellable ? "" : " · " + M.State.ToString().ToLowerInvariant());

    /// <summary>
    /// The sign comes from QtyBase and the size is formatted separately, so -3 shows as "−" plus
    /// Fmt.Qty(3) and the unit code. Zero gets no sign.
    /// </summary>
    public string QtyText => (M.QtyBase > 0 ? "+" : M.QtyBase < 0 ? "−" : "")
        + Fmt.Qty(Math.Abs(M.QtyBase)) + " " + M.BaseUnitCode;

    /// <summary>
    /// Only outgoing quantities are "danger"; zero counts as "success".
    /// </summary>
    public string Tone => M.QtyBase < 0 ? "danger" : "success";
}

/// <summary>
/// "Where did the stock go?" — every movement an item has: sold, bought, returned, moved
/// out, moved in, counted, damaged. One item's whole life on one screen, with who did it.
/// </summary>
public sealed partial class StockMovementsViewModel : ExportPageViewModel
{
    private readonly StoreApi _api;

    /// <summary>
    /// The first entry has a null value, which sends no kind filter. The list order is the order
    /// the choices are shown in.
    /// </summary>
    private static readonly IReadOnlyList<FilterOption> TypeOptions = new[]
    {
        new FilterOption(null, "Every kind"),
        new FilterOption("sale", "Sales"),
        new FilterOption("customer_return", "Customer returns"),
        new FilterOption("purchase_receipt", "Purchases"),
        new FilterOption("supplier_return", "Returned to suppliers"),
        new FilterOption("adjustment", "Adjustments"),
        new FilterOption("opening_balance", "Opening stock"),
        new FilterOption("count_adjustment", "Stock counts"),
        new FilterOption("state_change", "Marked damaged"),
        new FilterOption("transfer_out", "Moved out"),
        new FilterOption("transfer_in", "Moved in"),
        new FilterOption("later_charge", "Later charges (value only)"),
        new FilterOption("opening_correction", "Opening stock corrections"),
    };

    public StockMovementsViewModel(ShellViewModel shell, StoreApi api, Session session)
        : base(shell, session)
    {
        _api = api;
        // The null-id entry means "no filter". LoadAsync treats a count of one as "locations not
        // fetched yet".
        Places = new ObservableCollection<IdOption> { new(null, "Every place") };
        People = new ObservableCollection<IdOption> { new(null, "Anyone") };
        Rows = new ObservableCollection<MovementRow>();
        ItemResults = new ObservableCollection<ProductSummaryDto>();
        // The screen shows 100 rows a page; the report reads 500 at a time instead.
        Pager = new Pager(100);
        Range = new DateRange();
        // Assigning the backing field skips OnTypeChanged, so the constructor starts no load.
        _type = TypeOptions[0];
    }

    public override string Title => "Stock movements";
    public override string Subtitle => "Every item's movements, and who made them";

    /// <summary>
    /// Codes not listed here fall back to ReportDocs.Words.
    /// </summary>
    public static string TypeLabel(string type) => type switch
    {
        "sale" => "Sale",
        "customer_return" => "Customer return",
        "purchase_receipt" => "Purchase",
        "supplier_return" => "Returned to supplier",
        "adjustment" => "Adjustment",
        "opening_balance" => "Opening stock",
        "count_adjustment" => "Stock count",
        "state_change" => "Damaged",
        "transfer_out" => "Moved out",
        "transfer_in" => "Moved in",
        "later_charge" => "Later charge (value)",
        "later_charge_void" => "Later charge voided",
        "opening_correction" => "Opening stock correction",
        "supplier_return_void" => "Return to supplier voided",
        _ => ReportDocs.Words(type),
    };

    public IReadOnlyList<FilterOption> Types => TypeOptions;
    public ObservableCollection<IdOption> Places { get; }
    public ObservableCollection<IdOption> People { get; }
    public ObservableCollection<MovementRow> Rows { get; }
    public ObservableCollection<ProductSummaryDto> ItemResults { get; }
    public Pager Pager { get; }
    public DateRange Range { get; }

    public string? ItemText => Item is null ? null
        : (Item.Variant is null ? Item.Title : Item.Title + " (" + Item.Variant + ")") + " · " + Item.Sku;

    /// <summary>
    /// Staff are fetched, and the person filter offered, only with the staff.manage permission.
    /// </summary>
    public bool CanFilterPeople => Session.Can("staff.manage");
    public bool CanSeeCost => Session.CanSeeCost;

    [ObservableProperty] private FilterOption _type;
    [ObservableProperty] private IdOption? _place;
    [ObservableProperty] private IdOption? _person;
    [ObservableProperty] private string _itemQuery = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ItemText))]
    private ProductSummaryDto? _item;

    /// <summary>
    /// While true, LoadListAsync returns at once without fetching.
    /// </summary>
    private bool _quiet;

    /// <summary>
    /// The task is discarded; any failure handling rests inside RunAsync.
    /// </summary>
    partial void OnTypeChanged(FilterOption value) => _ = LoadListAsync(1);

    partial void OnPlaceChanged(IdOption? value) => _ = LoadListAsync(1);

    partial void OnPersonChanged(IdOption? value) => _ = LoadListAsync(1);

    partial void OnItemQueryChanged(string value) => _ = SearchItemsAsync(value);

    partial void OnItemChanged(ProductSummaryDto? value) => _ = LoadListAsync(1);

    public override async Task LoadAsync()
    {
        // Runs only on the first visit; later visits reuse the filled lists.
        if (Places.Count == 1)
        {
            await RunAsync(async () =>
            {
                foreach (var l in await _api.LocationsAsync())
                    Places.Add(new IdOption(l.Id, l.Name));
                if (CanFilterPeople)
                    foreach (var s in await _api.StaffAsync())
                        People.Add(new IdOption(s.Id, s.DisplayName));
            });
        }

        // A fresh visit opens on the current month — a year of movements is thousands of rows.
        if (Range.From is null && Range.To is null) Range.Apply("month", Session.Store.BusinessDate);

        // Without the flag, each ??= that changes a null value fires its change handler and loads
        // the list before the explicit load below.
        _quiet = true;
        Place ??= Places[0];
        Person ??= People[0];
        _quiet = false;

        await LoadListAsync(1);
    }

    private async Task SearchItemsAsync(string q)
    {
        // Fewer than two non-space characters clears the suggestions without calling the server.
        if (q.Trim().Length < 2)
        {
            ItemResults.Clear();
            return;
        }

        await RunAsync(async () =>
        {
            // Asks for the first page of at most eight matches.
            var page = await _api.ProductsAsync(q, 1, 8);
            // Drops a reply whose query has since been edited, so a slow older search can't
            // overwrite newer results.
            if (q != ItemQuery) return;
            ItemResults.Clear();
            foreach (var p in page.Items) ItemResults.Add(p);
        });
    }

    [RelayCommand]
    private void PickItem(ProductSummaryDto product)
    {
        // Clearing the text also triggers SearchItemsAsync, which only clears the suggestions.
        ItemQuery = string.Empty;
        ItemResults.Clear();
        // Setting Item refreshes ItemText and reloads page one through OnItemChanged.
        Item = product;
    }

    [RelayCommand]
    private void ClearItem() => Item = null;

    private Task LoadListAsync(int page)
    {
        if (_quiet) return Task.CompletedTask;

        // An invalid range shows a warning and leaves the current rows in place.
        var problem = Range.Problem;
        if (problem is not null)
        {
            Shell.Notify(problem, ToastKind.Warning);
            return Task.CompletedTask;
        }

        return RunAsync(async () =>
        {
            var loaded = await _api.StockMovementsAsync(
                Range.From, Range.To, Type.Value, Item?.Id, Place?.Id, Person?.Id,
                page, Pager.PageSize);

            // Rows are replaced only after the fetch succeeds. The page the server reports is what
            // the pager stores.
            Rows.Clear();
            foreach (var row in loaded.Items) Rows.Add(new MovementRow(row));

            Pager.Update(loaded.Page, loaded.Total);
        });
    }

    [RelayCommand]
    private Task ApplyAsync() => LoadListAsync(1);

    [RelayCommand]
    private Task RangeAsync(string? preset)
    {
        Range.Apply(preset, Session.Store.BusinessDate);
        return LoadListAsync(1);
    }

    [RelayCommand]
    private Task NextPageAsync() => LoadListAsync(Pager.Page + 1);

    [RelayCommand]
    private Task PreviousPageAsync() => LoadListAsync(Pager.Page - 1);

    // ── Export / print ──

    protected override string FileStem => "Stock movements " + Range.Text;
    protected override bool HasUrduReport => true;

    protected override async Task<ReportDocument> ReportAsync()
    {
        // The list takes up to 500 a page; the report reads at most four pages.
        var all = new List<StockMovementRowDto>();
        var total = 0;
        // With a total of 1,300, pages one to three bring in 1,300 rows and the loop breaks. With
        // 2,500, four pages give 2,000 rows and the report is marked partial.
        for (var page = 1; page <= 4; page++)
        {
            var got = await _api.StockMovementsAsync(
                Range.From, Range.To, Type.Value, Item?.Id, Place?.Id, Person?.Id,
                page, 500);
            all.AddRange(got.Items);
            total = got.Total;
            // An empty result has a total of 0, so the loop stops after the first call.
            if (all.Count >= total) break;
        }

        // "Range · kind · item · place · person", leaving out the filters left open.
        var narrowing = string.Join(" · ", new[]
        {
            ReportWords.Range(Range.From, Range.To),
            Type.Value is null ? null : Type.Label,
            ItemText,
            Place?.Id is null ? null : Place.Label,
            Person?.Id is null ? null : Person.Label,
        }.Where(s => s is not null));

        // Cost columns are included only when the session may see cost.
        return ReportDocs.StockMovements(all, narrowing, partial: all.Count < total,
            withCost: CanSeeCost, words: ReportWords);
    }
}
