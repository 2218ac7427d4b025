using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class ProductEditorViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private ProductDetailDto? _existing;
    private readonly ItemDefaultsDto? _defaults;

    // Whether _reorderLevel still shows the store's per-kind default. Once the
    // cashier types in, or edits, the field it is theirs, and moving a toggle
    // must not take it back.
    private bool _reorderIsDefault;
    private bool _settingReorder;

    // The same for _reorderQuantity.
    private bool _reorderQuantityIsDefault;

    /// <summary>
    /// The unit a new service or charge starts with.
    /// </summary>
    public const string ServiceUnitCode = "EA";
    public const string ServiceUnitName = "Each";

    [ObservableProperty] private bool _discontinued;

    /// <summary>
    /// Marks a product the till added as reviewed. BuildRequest sends it only
    /// while the product still needs review.
    /// </summary>
    [ObservableProperty] private bool _markReviewed;

    [ObservableProperty] private bool _loose;

    /// <summary>
    /// Whether the item falls under the Third Schedule in the FBR report.
    /// </summary>
    [ObservableProperty] private bool _thirdSchedule;

    /// <summary>
    /// "What is this for?" at the top of the dialog. A service is priced on a
    /// bill and never stocked, so it has no stock fields and is never weighed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGoods), nameof(ShowStockFields), nameof(ShowLooseFields), nameof(ShowScaleCode), nameof(Title))]
    private bool _isService;

    [ObservableProperty] private bool _trackExpiry;

    /// <summary>
    /// The error code for switching expiry dates off while lots remain. The
    /// editor asks the user and saves again with the confirmation.
    /// </summary>
    public const string ExpiryOffCode = "product.expiry_off_confirm";

    public override string Title
        => _existing is not null ? $"Edit {_existing.Sku}"
           : !IsService ? Loose ? "New loose item" : "New item"
           : "New service or charge";
    public override double Width => 880;

    public ObservableCollection<UnitRow> Units { get; } = [];

    /// <summary>
    /// Existing category names from the server. Empty when the request fails
    /// or the store cannot be reached.
    /// </summary>
    public IReadOnlyList<string> CategorySuggestions { get; private set; } = [];

    /// <summary>
    /// The suggestions that match what is typed in Category.
    /// </summary>
    public IReadOnlyList<string> CategoryMatches => Matches(CategorySuggestions, Category);

    /// <summary>
    /// Up to six suggestions that contain what has been typed so far, leaving
    /// out one that is exactly what is typed.
    /// </summary>
    public static IReadOnlyList<string> Matches(IReadOnlyList<string> suggestions, string typed)
    {
        string value = typed.Trim();
        return [.. suggestions
            .Where(c => !c.Equals(value, StringComparison.OrdinalIgnoreCase)
                     && (value.Length == 0 || c.Contains(value, StringComparison.OrdinalIgnoreCase)))
            .Take(6)];
    }

    /// <summary>
    /// One suggestion click: take the name.
    /// </summary>
    [RelayCommand]
    private void UseCategory(string? category)
    {
        if (!string.IsNullOrWhiteSpace(category))
            Category = category;
    }

    public async Task LoadAsync()
    {
        try
        {
            CategorySuggestions = await _api.CategoriesAsync(true);
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            CategorySuggestions = [];
        }
        OnPropertyChanged(nameof(CategoryMatches));
    }

    [ObservableProperty] private string _title_ = string.Empty;
    [ObservableProperty] private string _urduName = string.Empty;
    [ObservableProperty] private string _searchNames = string.Empty;
    [ObservableProperty] private string _brand = string.Empty;
    [ObservableProperty] private string _variant = string.Empty;
    [ObservableProperty] private string _category = string.Empty;
    [ObservableProperty] private string _shelf = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;

    partial void OnCategoryChanged(string value) => OnPropertyChanged(nameof(CategoryMatches));

    // Weighing code, for a loose item sold by weight or one counted in units.
    [ObservableProperty] private string _scaleItemCode = string.Empty;

    // Low-stock threshold and order quantity, always in the base unit. Both show
    // the store's per-kind default until the cashier types in them; until then
    // FollowDefault refills them when the kind or the loose toggle changes.
    [ObservableProperty] private string _reorderLevel = string.Empty;
    [ObservableProperty] private string _reorderQuantity = string.Empty;

    /// <summary>
    /// The store's default reorder level for the chosen kind, or empty.
    /// </summary>
    private string DefaultReorderText()
        => _defaults?.ReorderFor(IsService, Loose && !IsService) is { } level
            ? level.ToString("0.###", CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// The store's default quantity to order for the chosen kind, or empty.
    /// </summary>
    private string DefaultReorderQuantityText()
        => _defaults?.ReorderQuantityFor(IsService, Loose && !IsService) is { } quantity
            ? quantity.ToString("0.###", CultureInfo.InvariantCulture)
            : string.Empty;

    private void FollowDefault()
    {
        _settingReorder = true;
        if (_reorderIsDefault)
            ReorderLevel = DefaultReorderText();
        if (_reorderQuantityIsDefault)
            ReorderQuantity = DefaultReorderQuantityText();
        _settingReorder = false;
    }

    [ObservableProperty] private string _taxRate = "0";

    /// <summary>
    /// The Pakistan Customs Tariff code, sent only when the store reports to FBR.
    /// </summary>
    [ObservableProperty] private string _pctCode = string.Empty;

    public bool ShowFbrFields { get; }

    [ObservableProperty] private ErrorBag _fieldErrors = ErrorBag.Empty;

    public ProductDetailDto? Saved { get; private set; }

    public ProductEditorViewModel(StoreApi api, ProductDetailDto? existing,
        bool fbrReporting = false, bool loose = false, bool service = false,
        ItemDefaultsDto? defaults = null)
    {
        _api = api;
        _existing = existing;
        _defaults = existing is null ? defaults : null;
        ShowFbrFields = fbrReporting;

        if (existing is null)
        {
            // A new item is goods unless the caller asked for loose or for a
            // service. A service is never loose: nothing to weigh.
            _loose = loose && !service;
            Units.Add(service
                ? new UnitRow { Code = ServiceUnitCode, Name = ServiceUnitName, IsBase = true }
                : !_loose
                    ? new UnitRow { Code = "PCS", Name = "Piece", IsBase = true }
                    : new UnitRow { Code = "KG", Name = "Kilogram", IsBase = true });

            _isService = service;
            if (defaults is not null)
            {
                TaxRate = defaults.TaxRate.ToString("0.####", CultureInfo.InvariantCulture);
                ReorderLevel = DefaultReorderText();
                _reorderIsDefault = true;
                ReorderQuantity = DefaultReorderQuantityText();
                _reorderQuantityIsDefault = true;
            }
        }
        else
        {
            _isService = existing.Kind == ProductKindDto.NonStock;
            _trackExpiry = existing.TrackExpiry;
            _markReviewed = existing.AddedAtTill?.NeedsReview ?? false;

            string title_ = existing.Title;
            string urduName = existing.UrduName ?? "";
            string searchNames = existing.SearchNames ?? "";
            string brand = existing.Brand ?? "";
            string variant = existing.Variant ?? "";
            string category = existing.Category ?? "";
            string shelf = existing.ShelfLocation ?? "";
            string notes = existing.Notes ?? "";

            Title_ = title_; UrduName = urduName; SearchNames = searchNames;
            Brand = brand; Variant = variant; Category = category;
            Shelf = shelf; Notes = notes;

            _loose = existing.AllowFractionalBase;
            ScaleItemCode = existing.ScaleItemCode ?? string.Empty;
            Discontinued = existing.Status == "discontinued";
            string reorderLevel = existing.ReorderLevel is decimal r ? r.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
            string reorderQuantity = existing.ReorderQuantity is decimal q ? q.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
            string taxRate = existing.TaxRate.ToString("0.####", CultureInfo.InvariantCulture);
            string pctCode = existing.PctCode ?? "";
            bool thirdSchedule = existing.ThirdSchedule;
            ReorderLevel = reorderLevel;
            ReorderQuantity = reorderQuantity;
            TaxRate = taxRate;
            PctCode = pctCode;
            ThirdSchedule = thirdSchedule;
            foreach (var unit in existing.Units)
            {
                Units.Add(new UnitRow
                {
                    Id = unit.Id,
                    Code = unit.Code,
                    Name = unit.Name,
                    Factor = Parse.Money(unit.Factor),
                    IsBase = unit.IsBase,
                    IsSellable = unit.IsSellable,
                    IsPurchasable = unit.IsPurchasable,
                    Retail = unit.RetailPrice is { } retail ? Parse.Money(retail) : "",
                    Wholesale = unit.WholesalePrice is { } wholesale ? Parse.Money(wholesale) : "",
                    Barcodes = string.Join(", ", unit.Barcodes),
                });
            }
        }
    }

    public string? Sku => _existing?.Sku;

    // Opens a confirmation dialog; null where there is nobody to ask.
    public Func<DialogViewModel, Task<bool>>? ShowDialog { get; init; }

    /// <summary>
    /// A product the till added that still wants a second look at its name,
    /// category and unit counts. False on a product the till did not add.
    /// </summary>
    public bool NeedsReview => _existing?.AddedAtTill?.NeedsReview ?? false;

    public string? AddedAtTillText => _existing?.AddedAtTill is { NeedsReview: true } till
        ? $"Added at the till by {till.AddedBy} on {Printing.Fmt.LocalTime(till.AddedAtUtc)}. Check the name, price, category and units: the till knew only what was typed there."
        : null;

    /// <summary>
    /// The same fact as Kind, as the toggle sees it: goods is everything that is
    /// not a service.
    /// </summary>
    public bool IsGoods
    {
        get => !IsService;
        set => IsService = !value;
    }

    /// <summary>
    /// True when the product has any quantity fields (units/base unit/stock
    /// tracking). False for a service, which is just a line on a bill.
    /// </summary>
    public bool ShowStockFields => !IsService;
    public bool ShowLooseFields => !IsService && Loose;

    /// <summary>
    /// Set when items that are not loose may carry a scale code too.
    /// </summary>
    public bool CountedScaleCodes { get; set; }

    /// <summary>
    /// Whether the scale code field shows: always for a loose item, and for a
    /// counted one when CountedScaleCodes is set. Never for a service.
    /// </summary>
    public bool ShowScaleCode => !IsService && (Loose || CountedScaleCodes);

    [RelayCommand]
    private void AddUnit()
    {
        Units.Add(Units.Count == 1
            ? Loose
                ? new UnitRow { Code = "BAG", Name = "Bag of 50 kg", Factor = "50" }
                : new UnitRow { Code = "CTN", Name = "Carton of 24", Factor = "24" }
            : new UnitRow());
    }

    [RelayCommand]
    private void RemoveUnit(UnitRow row)
    {
        if (!row.IsExisting && !row.IsBase)
            Units.Remove(row);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var request = BuildRequest();
        if (request is null)
            return;

        if (_existing is not null)
        {
            var removed = RemovedCodes();
            if (removed.Count > 0)
            {
                if (await RemoveCodesAsync(removed) is not int version)
                    return;
                request = request with { ExpectedVersion = version };
            }
        }

        ApiException? expiryOff = null;
        if (await TryAsync(async () =>
            {
                try
                {
                    Saved = _existing is null
                        ? await _api.CreateProductAsync(request)
                        : await _api.UpdateProductAsync(_existing.Id, request);
                }
                catch (ApiException ex) when (ex.Code == ExpiryOffCode && ShowDialog is not null)
                {
                    expiryOff = ex;
                }
            }) && expiryOff is null)
        {
            Complete();
            return;
        }

        if (expiryOff is null)
            return;
        string? confirmed = await ConfirmExpiryOffAsync(expiryOff);
        if (confirmed is null)
            return;

        if (await TryAsync(async () =>
            {
                Saved = await _api.UpdateProductAsync(_existing!.Id,
                    request with { ConfirmExpiryOff = true, ExpiryOffReason = confirmed });
            }))
            Complete();
    }

    private async Task<string?> ConfirmExpiryOffAsync(ApiException ex)
    {
        if (ex.Field("reasonRequired") is "True" or "true")
        {
            var reason = new ReasonDialogViewModel("Turn expiry dates off?", ex.Message,
                "Turn off and clear the lots", "Why (kept in the audit log)");
            return await ShowDialog!(reason) ? reason.Reason.Trim() : null;
        }

        var confirm = new ConfirmDialogViewModel("Turn expiry dates off?", ex.Message, "Turn off and clear the lots");
        return await ShowDialog!(confirm) ? string.Empty : null;
    }

    /// <summary>
    /// The barcodes taken out of the boxes of units that were already saved:
    /// unit id, unit name and code.
    /// </summary>
    public IReadOnlyList<(Guid, string, string)> RemovedCodes()
    {
        var removed = new List<(Guid, string, string)>();
        foreach (var row in Units.Where(u => u.Id is not null))
        {
            IReadOnlyList<string> had = _existing!.Units.FirstOrDefault(u => u.Id == row.Id)?.Barcodes
                ?? Array.Empty<string>();
            var now = row.Barcodes.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.Ordinal);
            removed.AddRange(had.Where(code => !now.Contains(code))
                .Select(code => (row.Id!.Value, row.Name, code)));
        }
        return removed;
    }

    private async Task<int?> RemoveCodesAsync(IReadOnlyList<(Guid, string, string)> removed)
    {
        bool one = removed.Count == 1;
        string list = string.Join(", ", removed.Select(r => $"{r.Item3} ({r.Item2})"));
        string them = one ? "it" : "them";
        var confirm = new ConfirmDialogViewModel(
            one ? "Remove this code?" : "Remove these codes?",
            $"{list} will be taken off {_existing!.Title}. The till will no longer find the item by {them}, and labels printed with {them} will not scan here. Recorded in the audit log, and PriveLio Cloud's catalogue follows.",
            one ? "Remove this code" : "Remove these codes");

        if (ShowDialog is null || !await ShowDialog(confirm))
        {
            Error = $"Nothing was saved: {list} {(one ? "is" : "are")} still on the item. Put {them} back in the box, or save again and remove {them}.";
            return null;
        }

        int version = _existing.Version;
        foreach (var r in removed)
        {
            ProductDetailDto? after = null;
            if (!await TryAsync(async () =>
                {
                    after = await _api.RemoveBarcodeAsync(_existing.Id,
                        new RemoveBarcodeRequest(r.Item3, r.Item1, version, null));
                }))
                return null;
            version = after!.Version;
            _existing = after;
        }
        return version;
    }

    public ProductUpsertRequest? BuildRequest()
    {
        FieldErrors = ErrorBag.Empty;
        Error = null;

        var units = new List<UnitInput>();
        foreach (var row in Units)
        {
            if (Parse.Decimal(row.Factor) is not { } factor || factor <= 0)
            {
                Error = $"Unit {row.Code}: enter how many base units it holds (e.g. 24 pieces in a carton, 50 kg in a bag).";
                return null;
            }

            decimal? retail = string.IsNullOrWhiteSpace(row.Retail) ? null : Parse.Decimal(row.Retail);
            decimal? wholesale = string.IsNullOrWhiteSpace(row.Wholesale) ? null : Parse.Decimal(row.Wholesale);
            if ((!string.IsNullOrWhiteSpace(row.Retail) && retail is null)
                || (!string.IsNullOrWhiteSpace(row.Wholesale) && wholesale is null))
            {
                Error = $"Unit {row.Code}: prices must be amounts such as 450 or 12.50.";
                return null;
            }

            units.Add(new UnitInput(row.Id, row.Code, row.Name, factor, row.IsBase, row.IsSellable, row.IsPurchasable,
                retail, wholesale, row.Barcodes.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        decimal? taxRate = string.IsNullOrWhiteSpace(TaxRate)
            ? 0m
            : Parse.Decimal(TaxRate.Replace("%", string.Empty, StringComparison.Ordinal));
        if (taxRate is null)
        {
            FieldErrors = ErrorBag.From(new Dictionary<string, object>
            {
                ["taxRate"] = "Enter the tax rate as a percentage, such as 0, 5 or 17.5.",
            });
            return null;
        }

        // An empty field clears a level the product had, and saves zero on a new
        // item the store has defaults for.
        string levelText = IsService ? string.Empty : ReorderLevel;
        decimal? reorderLevel = !string.IsNullOrWhiteSpace(levelText) ? Parse.Decimal(levelText)
            : _existing?.ReorderLevel is not null || (_existing is null && _defaults is not null) ? 0m
            : null;
        if (reorderLevel < 0 || (!string.IsNullOrWhiteSpace(levelText) && reorderLevel is null))
        {
            FieldErrors = ErrorBag.From(new Dictionary<string, object>
            {
                ["reorderLevel"] = "Enter a quantity in the base unit, such as 5 or 12.5, or leave it empty.",
            });
            return null;
        }

        string quantityText = IsService ? string.Empty : ReorderQuantity;
        decimal? reorderQuantity = !string.IsNullOrWhiteSpace(quantityText) ? Parse.Decimal(quantityText)
            : _existing?.ReorderQuantity is not null
              || (_existing is null && _defaults?.ReorderQuantityFor(IsService, Loose && !IsService) is not null) ? 0m
            : null;
        if (reorderQuantity < 0 || (!string.IsNullOrWhiteSpace(quantityText) && reorderQuantity is null))
        {
            FieldErrors = ErrorBag.From(new Dictionary<string, object>
            {
                ["reorderQuantity"] = "Enter how much to order in the base unit, such as 24 or 12.5, or leave it empty.",
            });
            return null;
        }

        bool loose = Loose && !IsService;
        return new ProductUpsertRequest(
            IsService ? ProductKindDto.NonStock : ProductKindDto.Goods,
            Title_,
            _existing?.Subtitle,
            NullIfBlank(UrduName),
            NullIfBlank(SearchNames),
            NullIfBlank(Brand),
            NullIfBlank(Variant),
            NullIfBlank(Category),
            NullIfBlank(Shelf),
            loose,
            NullIfBlank(Notes),
            Discontinued ? "discontinued" : "active",
            _existing?.Version,
            units,
            taxRate,
            ShowFbrFields ? PctCode.Trim() : null,
            ShowFbrFields ? ThirdSchedule : null,
            reorderLevel,
            ScaleCodeToSend(loose || (CountedScaleCodes && !IsService), ScaleItemCode, _existing?.ScaleItemCode),
            TrackExpiry && !IsService,
            NeedsReview && MarkReviewed ? true : null,
            reorderQuantity,
            null,
            null);
    }

    /// <summary>
    /// The scale code the save sends: what was typed for an item that carries
    /// one, empty to clear a code the product had, or null to leave it alone.
    /// </summary>
    public static string? ScaleCodeToSend(bool loose, string typed, string? had)
    {
        if (loose)
            return typed.Trim();

        if (had is not null)
            return string.Empty;

        return null;
    }

    protected override void OnFieldErrors(ApiException ex)
    {
        FieldErrors = ex.Code is "product.scale_code_taken" or "product.scale_code_not_weighed"
            ? new ErrorBag(new Dictionary<string, string> { ["scaleItemCode"] = ex.Message })
            : ErrorBag.From(ex.Error.Details);
    }

    private static string? NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    partial void OnLooseChanged(bool value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ShowLooseFields));
        OnPropertyChanged(nameof(ShowScaleCode));
        FollowDefault();

        if (_existing is not null)
            return;
        var baseUnit = Units.SingleOrDefault(u => u.IsBase);
        if (baseUnit is null || baseUnit.IsExisting)
            return;

        if (value && baseUnit is { Code: "PCS", Name: "Piece" })
        {
            baseUnit.Code = "KG";
            baseUnit.Name = "Kilogram";
        }
        else if (!value && baseUnit is { Code: "KG", Name: "Kilogram" })
        {
            baseUnit.Code = "PCS";
            baseUnit.Name = "Piece";
        }
    }

    partial void OnReorderLevelChanged(string value) => _reorderIsDefault &= _settingReorder;

    partial void OnReorderQuantityChanged(string value) => _reorderQuantityIsDefault &= _settingReorder;

    partial void OnIsServiceChanged(bool value)
    {
        if (value)
        {
            Loose = false;
            TrackExpiry = false;
        }
        FollowDefault();

        if (_existing is not null)
            return;
        var baseUnit = Units.SingleOrDefault(u => u.IsBase);
        if (baseUnit is null || baseUnit.IsExisting)
            return;

        if (value && baseUnit is { Code: "PCS", Name: "Piece" } or { Code: "KG", Name: "Kilogram" })
        {
            baseUnit.Code = ServiceUnitCode;
            baseUnit.Name = ServiceUnitName;
        }
        else if (!value && baseUnit is { Code: ServiceUnitCode, Name: ServiceUnitName })
        {
            baseUnit.Code = "PCS";
            baseUnit.Name = "Piece";
        }
    }
}
