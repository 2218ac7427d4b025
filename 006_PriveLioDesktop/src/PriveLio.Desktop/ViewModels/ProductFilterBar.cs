using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The filter bar of the products page: every dimension is optional.
/// <see cref="Filter"/> is the page query's input, and every change raises
/// <see cref="Changed"/> for the page to re-run it.
/// </summary>
public sealed partial class ProductFilterBar : ObservableObject
{
    [ObservableProperty] private IdOption _brand;
    [ObservableProperty] private FilterOption _category;
    [ObservableProperty] private IdOption _place;
    [ObservableProperty] private bool _needsReview;
    private bool _quiet;

    // The dimensions a link names, kept until the choices that hold them
    // have loaded.
    private string _pendingCategory;
    private Guid? _pendingBrand;
    private Guid? _pendingPlace;

    public ObservableCollection<IdOption> Brands { get; } =
        [new(null, "Every brand")];

    /// <summary>
    /// The catalogue's categories; a link's category is matched to them
    /// regardless of letter-case.
    /// </summary>
    public ObservableCollection<FilterOption> Categories { get; } =
        [new(null, "Every category")];

    public ObservableCollection<IdOption> Places { get; } =
        [new(null, "Every place")];

    [ObservableProperty] private FilterOption _selling = SellingOptions[0];
    [ObservableProperty] private FilterOption _status = StatusOptions[0];
    [ObservableProperty] private FilterOption _stock = StockOptions[0];

    /// <summary>The choices of each fixed dimension, labelled.</summary>
    public static readonly IReadOnlyList<FilterOption> SellingOptions =
    [
        new(null, "Loose and packed"), new("loose", "Sold loose"), new("packed", "Packed"),
    ];

    public static readonly IReadOnlyList<FilterOption> StatusOptions =
    [
        new(null, "Any status"), new("active", "Active"), new("discontinued", "Discontinued"),
    ];

    public static readonly IReadOnlyList<FilterOption> StockOptions =
    [
        new(null, "Any stock"), new("in", "In stock"), new("out", "Out of stock"),
        new("low", "Low stock"),
    ];

    public IReadOnlyList<FilterOption> SellingChoices => SellingOptions;
    public IReadOnlyList<FilterOption> Statuses => StatusOptions;
    public IReadOnlyList<FilterOption> StockChoices => StockOptions;

    public event Action Changed;

    /// <summary>
    /// Whether the count strip offers the needs-review filter.
    /// </summary>
    public bool ShowsReview { get; init; }

    /// <summary>The page query's input: what the bar selects, with no search text.</summary>
    public ProductFilter Filter => new(
        BrandId: Brand?.Id,
        Category: Category?.Value,
        Loose: Selling.Value switch
        {
            "loose" => true,
            "packed" => false,
            _ => (bool?)null,
        },
        Status: Status.Value,
        Stock: Stock.Value,
        LocationId: Place?.Id,
        // Untouched, the review filter is not applied at all.
        NeedsReview: NeedsReview ? true : null);

    // The labels of what the bar selects. Fixed order: a line reads the same
    // whatever was touched first. Empty when nothing is selected.
    public string Text => string.Join(" · ", new[]
    {
        Selling.Value is null ? null : Selling.Label,
        Brand?.Id is null ? null : Brand.Label,
        Category?.Value,
        Status.Value is null ? null : Status.Label,
        Stock.Value is null ? null : Stock.Label,
        Place?.Id is null ? null : Place.Label,
        NeedsReview ? "Added at the till, needs review" : null,
    }.Where(s => s is not null));

    public bool IsFiltered => !Filter.IsEmpty;

    // Every dimension's change answers here: the filtered state, and the
    // page's query unless the change is made quietly.
    private void Raise()
    {
        OnPropertyChanged(nameof(IsFiltered));
        if (!_quiet)
        {
            Changed?.Invoke();
        }
    }

    partial void OnSellingChanged(FilterOption value) => Raise();
    partial void OnStatusChanged(FilterOption value) => Raise();
    partial void OnStockChanged(FilterOption value) => Raise();
    partial void OnBrandChanged(IdOption value) => Raise();
    partial void OnCategoryChanged(FilterOption value) => Raise();
    partial void OnPlaceChanged(IdOption value) => Raise();
    partial void OnNeedsReviewChanged(bool value) => Raise();

    /// <summary>Fills the choices quietly and selects what a link asked for,
    /// or the first choice where it is not among them.</summary>
    public void Fill(ProductFilterChoicesDto choices)
        => Quietly(() =>
        {
            foreach (var b in choices.Brands) Brands.Add(new(b.Id, b.Name));
            foreach (var c in choices.Categories) Categories.Add(new(c, c));
            foreach (var p in choices.Places) Places.Add(new(p.Id, p.Name));

            Brand = Brands.FirstOrDefault(p => p.Id == _pendingBrand) ?? Brands[0];
            Category = Categories.FirstOrDefault(c =>
                string.Equals(c.Value, _pendingCategory, StringComparison.OrdinalIgnoreCase)) ?? Categories[0];
            Place = Places.FirstOrDefault(p => p.Id == _pendingPlace) ?? Places[0];
        });

    /// <summary>
    /// A link's state section: the dimensions the link carries; those it does
    /// not carry keep their selection. A link may arrive before the page's
    /// choices do, so the pending dimensions answer when they land.
    /// </summary>
    public void Apply(NavLink link)
        => Quietly(() =>
        {
            Selling = SellingOptions.FirstOrDefault(k => k.Value is not null && k.Value == link.Arg("selling")) ?? Selling;
            Stock = StockOptions.FirstOrDefault(k => k.Value is not null && k.Value == link.Arg("stock")) ?? Stock;
            Status = StatusOptions.FirstOrDefault(k => k.Value is not null && k.Value == link.Arg("status")) ?? Status;
            _pendingCategory = link.Arg("category") ?? _pendingCategory;
            _pendingBrand = Guid.TryParse(link.Arg("brandId"), out var b) ? b : _pendingBrand;
            _pendingPlace = Guid.TryParse(link.Arg("locationId"), out var p) ? p : _pendingPlace;
            NeedsReview = link.Arg("review") == "true" || NeedsReview;

            // If the choices have loaded already, match now; otherwise Fill does.
            if (Brands.Count > 1 || Categories.Count > 1 || Places.Count > 1)
            {
                Brand = Brands.FirstOrDefault(x => x.Id == _pendingBrand) ?? Brand;
                Category = Categories.FirstOrDefault(x =>
                    string.Equals(x.Value, _pendingCategory, StringComparison.OrdinalIgnoreCase)) ?? Category;
                Place = Places.FirstOrDefault(x => x.Id == _pendingPlace) ?? Place;
            }
        });

    /// <summary>"Show all products" — every dimension back to its first choice.</summary>
    public void Clear()
        => Quietly(() =>
        {
            Selling = SellingOptions[0];
            Status = StatusOptions[0];
            Stock = StockOptions[0];
            Brand = Brands[0];
            Category = Categories[0];
            Place = Places[0];
            NeedsReview = false;
            _pendingCategory = null;
            _pendingBrand = _pendingPlace = null;
        });

    // Changes without raising Changed; the filtered state is raised once at the end.
    private void Quietly(Action change)
    {
        _quiet = true;
        try { change(); }
        finally { _quiet = false; OnPropertyChanged(nameof(IsFiltered)); }
    }
}
