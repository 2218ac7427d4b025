using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>What a promotion targets. The label is what staff see, the code is what the shop records.</summary>
public sealed record ScopeOption(string Code, string Label);

/// <summary>A product chosen for a "these products" promotion, shown by name as well as its id.</summary>
public sealed record ChosenItem(Guid ProductId, string Title);

/// <summary>
/// A promotion cuts the price of a basket of products for a selling window: one brand, one
/// category, chosen products, or the whole shop. Staff choose what it covers by name - a brand
/// from a list, a category from another, or products found by searching - and never have to
/// know which code each one is.
/// </summary>
public sealed partial class PromotionDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly PromotionDto? _existing;

    [ObservableProperty] private ScopeOption _scope;
    [ObservableProperty] private string _name;
    [ObservableProperty] private BrandDto? _brand;
    [ObservableProperty] private string? _category;
    [ObservableProperty] private string _query = string.Empty;

    /// <summary>How much is taken off, entered as a percentage (10 for 10 % off).</summary>
    [ObservableProperty] private string _percent;

    [ObservableProperty] private string _startsOn;
    [ObservableProperty] private string _endsOn;

    /// <summary>A clearance may sell an item below what it cost.</summary>
    [ObservableProperty] private bool _allowBelowCost;

    public IReadOnlyList<ScopeOption> Scopes { get; } =
    [
        new("everything", "Everything in the shop"),
        new("brand", "One brand's items"),
        new("category", "One category"),
        new("products", "Chosen items"),
    ];

    public IReadOnlyList<BrandDto> Brands { get; }
    public IReadOnlyList<string> Categories { get; }
    public bool CanClearance { get; }

    public ObservableCollection<ChosenItem> Chosen { get; } = [];
    public ObservableCollection<ProductSummaryDto> Results { get; } = [];

    public PromotionDialogViewModel(
        StoreApi api,
        PromotionDto? existing,
        IReadOnlyList<BrandDto> brands,
        IReadOnlyList<string> categories,
        DateOnly today,
        bool canClearance)
    {
        _api = api;
        _existing = existing;
        Brands = brands;
        Categories = categories;
        CanClearance = canClearance;

        _scope = Scopes.Single(s => s.Code == (existing?.Scope ?? "everything"));
        _name = existing?.Name ?? string.Empty;
        _brand = brands.FirstOrDefault(p => p.Id == existing?.BrandId) ?? brands.FirstOrDefault();
        _category = existing?.Category ?? categories.FirstOrDefault();
        _percent = existing is null ? string.Empty : Parse.Money(existing.DiscountPercent);
        _startsOn = (existing?.StartsOn ?? today).ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        _endsOn = (existing?.EndsOn ?? today.AddDays(14)).ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        _allowBelowCost = existing?.AllowBelowCost ?? false;

        if (existing is not null)
        {
            for (var i = 0; i < existing.ProductIds.Count; i++)
            {
                Chosen.Add(new ChosenItem(existing.ProductIds[i], existing.ProductTitles.ElementAtOrDefault(i) ?? string.Empty));
            }
        }
    }

    public override string Title => _existing is null ? "New promotion" : $"Change {_existing.Name}";
    public override double Width => 640;

    public bool IsBrand => Scope.Code == "brand";
    public bool IsCategory => Scope.Code == "category";
    public bool IsProducts => Scope.Code == "products";

    public PromotionDto? Saved { get; private set; }

    partial void OnScopeChanged(ScopeOption value)
    {
        OnPropertyChanged(nameof(IsBrand));
        OnPropertyChanged(nameof(IsCategory));
        OnPropertyChanged(nameof(IsProducts));
    }

    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    /// <summary>Brands and categories render by name; only free text is searched for products.</summary>
    private async Task SearchAsync(string q)
    {
        if (q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }

        await TryAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 8);
            if (q != Query)
            {
                // The staff already typed something else; landing results for a stale word
                // would pick a product they are no longer looking for.
                return;
            }
            Results.Clear();
            foreach (var product in page.Items)
            {
                Results.Add(product);
            }
        });
    }

    [RelayCommand]
    private void AddProduct(ProductSummaryDto? product)
    {
        if (product is not null && Chosen.All(c => c.ProductId != product.Id))
        {
            Chosen.Add(new ChosenItem(product.Id, product.Variant is null ? product.Title : $"{product.Title} ({product.Variant})"));
        }

        Query = string.Empty;
        Results.Clear();
    }

    [RelayCommand]
    private void RemoveProduct(ChosenItem item) => Chosen.Remove(item);

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (Parse.Decimal(Percent) is not { } percent)
        {
            Error = "Enter the discount as a percentage, for example 10.";
            return;
        }

        if (Parse.Date(StartsOn) is not { } starts || Parse.Date(EndsOn) is not { } ends)
        {
            Error = "Enter both dates as day-month-year, e.g. 01-10-2026.";
            return;
        }

        var request = new SavePromotionRequest(
            Name,
            Scope.Code,
            IsBrand ? Brand?.Id : null,
            IsCategory ? Category : null,
            IsProducts ? Chosen.Select(c => c.ProductId).ToList() : null,
            percent,
            starts,
            ends,
            AllowBelowCost,
            _existing?.Version);

        if (await TryAsync(async () =>
        {
            Saved = _existing is null
                ? await _api.CreatePromotionAsync(request)
                : await _api.UpdatePromotionAsync(_existing.Id, request);
        }))
        {
            Complete();
        }
    }
}
