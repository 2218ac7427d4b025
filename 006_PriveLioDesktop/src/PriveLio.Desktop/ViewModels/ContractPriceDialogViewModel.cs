/*
 * Drives a dialog that either creates an agreed price for one customer's item or edits an existing
 * one, depending on whether an existing record is passed in. For a new price, typing in Query runs
 * a product search that fills Results, and Pick then fixes the product and its sellable units.
 * Confirm checks the price and the optional dates, stores a ContractPriceInput in Chosen and
 * completes the dialog, so callers should read Chosen only after Result is true. In edit mode
 * Confirm always uses the existing record's product and unit.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One item and its agreed price.
/// The same form adds a new one and changes an existing one.</summary>
public sealed partial class ContractPriceDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly ContractPriceDto? _existing;

    public ContractPriceDialogViewModel(StoreApi api, string customerName, ContractPriceDto? existing)
    {
        _api = api;
        _existing = existing;
        CustomerName = customerName;

        if (existing is not null)
        {
            // Edit mode fills the form straight from the record. _price, _from and _to are written
            // through their fields, so no change notifications are raised while the object is
            // being built.
            ItemText = existing.Variant is null ? existing.Title : $"{existing.Title} ({existing.Variant})";
            UnitText = $"{existing.UnitName} ({existing.UnitCode})";
            // These formats match what Confirm parses back: 380.50 shows as 380.5, dates show as
            // dd-MM-yyyy, and a missing end date becomes empty text.
            _price = existing.Price.ToString("0.##", CultureInfo.InvariantCulture);
            _from = existing.EffectiveFrom.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            _to = existing.EffectiveTo?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
            StandardText = existing.StandardPrice is { } std
                ? $"Usual price today: Rs {std:#,##0.00}"
                : "No usual price today";
        }
    }

    public override string Title => _existing is null
        ? $"Contract price for {CustomerName}"
        : $"Change {CustomerName}'s price";

    public override double Width => 560;

    public string CustomerName { get; }
    public bool IsNew => _existing is null;
    public bool IsEdit => !IsNew;

    public bool HasProduct => Product is not null || _existing is not null;

    public ObservableCollection<ProductSummaryDto> Results { get; } = [];

    [ObservableProperty] private string _query = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProduct))]
    private ProductSummaryDto? _product;

    [ObservableProperty] private IReadOnlyList<UnitDto> _units = [];
    [ObservableProperty] private UnitDto? _unit;
    [ObservableProperty] private string _price = string.Empty;
    [ObservableProperty] private string _from = string.Empty;
    [ObservableProperty] private string _to = string.Empty;

    [ObservableProperty] private string _itemText = string.Empty;
    [ObservableProperty] private string _unitText = string.Empty;
    [ObservableProperty] private string _standardText = string.Empty;

    public ContractPriceInput? Chosen { get; private set; }

    partial void OnQueryChanged(string value)
    {
        // Each keystroke starts its own search without waiting for it. SearchAsync drops any reply
        // that no longer matches the current text.
        _ = SearchAsync(value);
    }

    private async Task SearchAsync(string q)
    {
        // Fewer than two non-space characters, such as "a ", clears the list without calling the
        // server.
        if (q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }

        await TryAsync(async () =>
        {
            var found = await _api.ProductsAsync(q, 1, 8);
            // Query changed while the request was running, so this reply is stale and is thrown
            // away.
            if (q != Query) return;

            Results.Clear();
            foreach (var p in found.Items)
            {
                Results.Add(p);
            }
        });
    }

    [RelayCommand]
    private void Pick(ProductSummaryDto? product)
    {
        if (product is null) return;

        Product = product;
        ItemText = product.Variant is null ? product.Title : $"{product.Title} ({product.Variant})";

        Units = product.Units.Where(u => u.IsSellable).ToList();
        // Prefers the base unit among the sellable ones, then the first sellable one, and
        // otherwise leaves no unit.
        Unit = Units.FirstOrDefault(u => u.IsBase) ?? Units.FirstOrDefault();

        // Clearing Query also triggers OnQueryChanged, whose short-query branch clears Results as
        // well.
        Query = string.Empty;
        Results.Clear();
    }

    partial void OnUnitChanged(UnitDto? value)
    {
        StandardText = value?.RetailPrice is { } p
            ? $"Usual price: Rs {p:#,##0.00} a {value.Name.ToLowerInvariant()}"
            : value is null ? string.Empty : "No usual price for this unit";
    }

    [RelayCommand]
    private void Confirm()
    {
        // Ids from an existing record take precedence over anything picked in the form.
        var productId = _existing?.ProductId ?? Product?.Id;
        var unitId = _existing?.UnitId ?? Unit?.Id;

        if (productId is null || unitId is null)
        {
            Error = "Find the item and choose its unit.";
            return;
        }

        var amount = Parse.Decimal(Price);
        // Rejects missing, zero, negative and over-two-decimal amounts. For example, 380.555
        // rounds to 380.56, which differs, so it fails, while 380.5 passes.
        if (amount is not > 0 || Math.Round(amount!.Value, 2) != amount)
        {
            Error = "Enter the price in rupees, above zero, e.g. 380 or 380.50.";
            return;
        }

        DateOnly? from = null, to = null;

        // Empty date text leaves the bound null. The parse and assignment run only when there is
        // text.
        if (From.Trim().Length > 0 && (from = Parse.Date(From)) is null)
        {
            Error = "Type the dates as dd-mm-yyyy, e.g. 01-10-2026, or leave them empty.";
            return;
        }

        if (To.Trim().Length > 0 && (to = Parse.Date(To)) is null)
        {
            Error = "Type the dates as dd-mm-yyyy, e.g. 01-10-2026, or leave them empty.";
            return;
        }

        // Equal first and last dates pass, giving a one-day range.
        if (from is { } f && to is { } t && t < f)
        {
            Error = "The last day is before the first.";
            return;
        }

        Chosen = new ContractPriceInput(productId.Value, unitId.Value, amount.Value, from, to);
        Complete();
    }
}
