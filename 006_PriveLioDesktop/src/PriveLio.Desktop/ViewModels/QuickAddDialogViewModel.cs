using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Lets the cashier deal with a barcode the shop does not know, at the till: either name a new item
/// and say whether it is sold as a whole piece, a loose kg, a pack with its own code or a service, or
/// add the code to an item the shop already has. Where the till lacks the right, a manager approves
/// with their PIN. The shop's tax rate and whether it includes tax come from the till's
/// configuration; the item is always marked for review.
/// </summary>
public sealed partial class QuickAddDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly ShellViewModel _shell;
    private readonly Guid _commandId = Guid.NewGuid();
    private readonly Guid _barcodeCommandId = Guid.NewGuid();

    public QuickAddDialogViewModel(StoreApi api, ShellViewModel shell, string barcode,
        QuickAddOffer offer, decimal taxRate, bool looseByDefault, bool canPostStock = true)
    {
        _api = api;
        _shell = shell;
        Barcode = barcode.Trim();
        _canAdd = offer != QuickAddOffer.AskManager;
        _canPostStock = canPostStock;
        TaxRate = taxRate;
        // Loose goods are sold in kilograms, so a shop that scales its own produce starts there;
        // every other shop starts at a whole piece, the cashier's everyday answer.
        _soldAs = looseByDefault ? "kg" : "piece";
        UsePack(PackChoices[0]);
    }

    public override string Title => NeedsManager
        ? "Not found: add it with a manager's approval"
        : "Not found: add this item";
    public override double Width => 640;

    /// <summary>The barcode the scanner read, which the shop does not know yet.</summary>
    public string Barcode { get; }

    /// <summary>How many the bill takes, so the shelf count can be checked against it.</summary>
    public decimal BillQty { get; init; } = 1;

    /// <summary>The shop's VAT rate in percent, shown beside the tax box.</summary>
    public decimal TaxRate { get; }

    /// <summary>Whether the shop's prices include tax, so the note says which way the price the
    /// cashier types is read.</summary>
    public bool PricesIncludeTax { get; init; }

    public string TaxNote => IsExistingItem
        ? "The code is added to the item for the unit chosen, and the item is marked for review: the back office checks it later."
        : $"Tax {TaxRate.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} %" +
          (PricesIncludeTax ? ", included in the price typed" : string.Empty) +
          ", the shop's rate for new items (Settings › Products). " +
          (IsService ? "A service is never stocked and has no cost. " : string.Empty) +
          "The item is marked for review: the back office checks it later.";

    /// <summary>Exactly one way of selling it, so the flags can only name one unit together.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPiece), nameof(IsLoose), nameof(IsPack), nameof(IsService),
        nameof(PriceLabel), nameof(TaxNote), nameof(AsksStock), nameof(OnHandLabel), nameof(UnitCostLabel), nameof(NeedsManager),
        nameof(SaveText), nameof(Title), nameof(ManagerNote))]
    private string _soldAs;

    public bool IsPiece
    {
        get => SoldAs == "piece";
        set => Choose(value, "piece");
    }

    public bool IsLoose
    {
        get => SoldAs == "kg";
        set => Choose(value, "kg");
    }

    public bool IsPack
    {
        get => SoldAs == "pack";
        set => Choose(value, "pack");
    }

    private void Choose(bool on, string soldAs)
    {
        if (on)
        {
            SoldAs = soldAs;
        }
    }

    /// <summary>What the price the cashier types is the price of: one kilogram for loose goods,
    /// the whole pack for a case, the service itself, otherwise a single piece.</summary>
    public string PriceLabel => SoldAs switch
    {
        "kg" => "Price of 1 kg (Rs)",
        "pack" => "Price of the pack (Rs)",
        "service" => "Price of the service (Rs)",
        _ => "Price of 1 piece (Rs)",
    };

    /// <summary>Whether the scanned code is added to an item the shop already has, rather than
    /// naming a new item.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNewItem), nameof(SaveText), nameof(TaxNote), nameof(AsksStock),
        nameof(NeedsManager), nameof(Title), nameof(ManagerNote))]
    private bool _isExistingItem;

    public bool IsNewItem
    {
        get => !IsExistingItem;
        set => IsExistingItem = !value;
    }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _urduName = string.Empty;

    [ObservableProperty]
    private string _price = string.Empty;

    /// <summary>The item found by the search that the code is added to.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMatch), nameof(MatchText))]
    private ProductSummaryDto? _selectedMatch;

    [ObservableProperty]
    private UnitDto? _selectedUnit;

    public ObservableCollection<ProductSummaryDto> Matches { get; } = new();
    public ObservableCollection<UnitDto> MatchUnits { get; } = new();

    /// <summary>The shop's existing categories, offered so a new item is filed under one of them.</summary>
    public ObservableCollection<string> Categories { get; } = new();

    /// <summary>The shop's usual packs, one tap away so naming and pricing one takes no typing
    /// but the pieces and the price.</summary>
    public IReadOnlyList<PackChoice> PackChoices { get; } =
        QuickAddPackDto.Common.Select(c => new PackChoice(c.Item1, c.Item2, c.Item3)).ToList();

    /// <summary>The pack's short code, such as CTN: 1 to 8 English letters or digits.</summary>
    [ObservableProperty]
    private string _packCode = string.Empty;

    [ObservableProperty]
    private string _packName = string.Empty;

    /// <summary>How many of the item's own pieces one pack holds.</summary>
    [ObservableProperty]
    private string _packPieces = string.Empty;

    /// <summary>What one of those pieces costs, where that differs from the pack's price split
    /// evenly: a loose bottle costs more than a bottle out of a case.</summary>
    [ObservableProperty]
    private string _piecePrice = string.Empty;

    private bool _packNameFromChoice = true;
    partial void OnPackNameChanged(string value) => _packNameFromChoice = false;

    partial void OnPackPiecesChanged(string value)
    {
        // The canned name follows the pack size until the cashier words the pack themselves.
        if (!_packNameFromChoice || Parse.Decimal(value) is not { } n || n != decimal.Truncate(n) || n is < 2 or > 10_000)
        {
            return;
        }

        if (PackChoices.FirstOrDefault(c => c.Code == PackCode.Trim().ToUpperInvariant()) is { } choice)
        {
            PackName = PackChoice.NameFor(choice.Name, (int)n);
            _packNameFromChoice = true;
        }
    }

    [RelayCommand]
    private void UsePack(PackChoice? choice)
    {
        if (choice is null)
        {
            return;
        }

        PackCode = choice.Code;
        PackPieces = choice.Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PackName = PackChoice.NameFor(choice.Name, choice.Pieces);
        _packNameFromChoice = true;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CategoryMatches))]
    private string _category = string.Empty;

    public IReadOnlyList<string> CategoryMatches => ProductEditorViewModel.Matches(Categories, Category);

    [RelayCommand]
    private void UseCategory(string? category)
    {
        if (!string.IsNullOrWhiteSpace(category))
        {
            Category = category;
        }
    }

    [ObservableProperty]
    private string _search = string.Empty;

    async partial void OnSearchChanged(string value)
    {
        await FindAsync(value);
    }

    partial void OnSelectedMatchChanged(ProductSummaryDto? value)
    {
        MatchUnits.Clear();
        foreach (var unit in value?.Units.Where(u => u.IsSellable) ?? Array.Empty<UnitDto>())
        {
            MatchUnits.Add(unit);
        }

        SelectedUnit = MatchUnits.FirstOrDefault(u => u.IsBase) ?? MatchUnits.FirstOrDefault();
    }

    public bool ShowMatches => Matches.Count > 0;
    public bool HasMatch => SelectedMatch is not null;

    public string? MatchText => SelectedMatch is { } p
        ? $"{p.Title}{(p.Variant is { Length: > 0 } v ? $", {v}" : string.Empty)} · {p.Sku}"
        : null;

    public async Task FindAsync(string text)
    {
        var q = text.Trim();
        var run = ++_searchRun;
        if (q.Length < 2)
        {
            Matches.Clear();
            OnPropertyChanged(nameof(ShowMatches));
            SearchNote = null;
            return;
        }

        try
        {
            var page = await _api.ProductsAsync(q, 1, 12);
            if (run != _searchRun)
            {
                return;
            }

            Matches.Clear();
            foreach (var p in page.Items.Where(p => p.Status == "active"))
            {
                Matches.Add(p);
            }

            OnPropertyChanged(nameof(ShowMatches));
            SearchNote = Matches.Count == 0 ? $"No item matches “{q}”." : null;
            if (Matches.Count == 1)
            {
                SelectedMatch = Matches[0];
            }
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            SearchNote = ex is StoreUnreachableException ? "The store server is not answering." : ex.Message;
        }
    }
    private int _searchRun;

    [ObservableProperty]
    private string? _searchNote;

    /// <summary>Whether the shelf count the bill needs is asked for here: the sale takes the last
    /// one on hand out when it is paid, and a stock book with none in it refuses the sale. Service
    /// has nothing on a shelf and no cost, so nothing is asked of it.</summary>
    public bool AsksStock => IsNewItem && SoldAs != "service";

    /// <summary>What the count is measured in, which names the unit the bill opened with: a kilo on
    /// hand for loose goods, packs on hand for a case, otherwise pieces on hand.</summary>
    public string OnHandLabel => SoldAs switch
    {
        "kg" => "On hand now (kg)",
        "pack" => "Packs on hand now",
        _ => "Pieces on hand now",
    };

    public string UnitCostLabel => SoldAs switch
    {
        "kg" => "Cost of 1 kg (Rs)",
        "pack" => "Cost of one pack (Rs)",
        _ => "Cost of 1 piece (Rs)",
    };

    /// <summary>The count is in the unit the item is sold and costed in: a kilogram for loose
    /// goods, a pack for a case, the piece otherwise.</summary>
    public string StockNote =>
        $"Count the shelf, the one being sold included. It goes into stock at this cost as the item's opening stock, so the bill can be paid.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsManager), nameof(SaveText), nameof(Title), nameof(ManagerNote))]
    private bool _canAdd;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsManager), nameof(SaveText), nameof(Title), nameof(ManagerNote))]
    private bool _canPostStock;

    public bool NeedsManager => !CanAdd || (AsksStock && !CanPostStock);

    /// <summary>The rights the manager's approval has to cover: the quick-add right and, where the
    /// shelf count is asked for, putting stock into the books.</summary>
    public IReadOnlyList<string> ManagerPermissions
    {
        get
        {
            var p = new List<string>();
            if (!CanAdd)
            {
                p.Add("catalog.quick_add");
            }

            if (AsksStock && !CanPostStock)
            {
                p.Add("stock.adjust");
            }

            return p;
        }

    }

    public string SaveText => NeedsManager
        ? IsExistingItem ? "Ask a manager and add the code" : "Ask a manager and add"
        : IsExistingItem ? "Add the code and put it on the bill" : "Add and put on the bill";

    public string? ManagerNote => NeedsManager
        ? (CanAdd
            ? "Putting its stock on hand into the books needs a manager. Fill it in (or let the manager do it): the manager approves this item and its stock with their PIN."
            : "Adding items at the till needs a manager in this shop. Fill it in (or let the manager do it): the manager approves this item with their PIN.")
        : null;

    public bool IsService
    {
        get => SoldAs == "service";
        set => Choose(value, "service");
    }

    [ObservableProperty]
    private string _onHand = string.Empty;

    [ObservableProperty]
    private string _unitCost = string.Empty;

    [ObservableProperty]
    private ErrorBag _fieldErrors = ErrorBag.Empty;

    public ProductDetailDto? Saved { get; private set; }
    public Guid? SavedUnitId { get; private set; }

    /// <summary>Reads the shop's existing categories, so the cashier words a new one the way the
    /// shop already does instead of inventing a second spelling.</summary>
    public async Task LoadAsync()
    {
        try
        {
            foreach (var category in await _api.CategoriesAsync(true))
            {
                Categories.Add(category);
            }

            OnPropertyChanged(nameof(CategoryMatches));
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            // The flow works without the suggestions; the category still saves as typed.
        }
    }

    public (QuickAddItemRequest? Request, IReadOnlyDictionary<string, string> Errors) Build() =>
        Build(_commandId, Barcode, Name, UrduName, Price, SoldAs, Category,
            IsPack ? (PackCode, PackName, PackPieces, PiecePrice) : null,
            AsksStock ? (OnHand, UnitCost) : null, BillQty);

    public static (QuickAddItemRequest? Request, IReadOnlyDictionary<string, string> Errors) Build(
        Guid commandId, string barcode, string name, string urdu, string price, bool loose, string category) =>
        Build(commandId, barcode, name, urdu, price, loose ? "kg" : "piece", category, null);

    public static (QuickAddItemRequest? Request, IReadOnlyDictionary<string, string> Errors) Build(
        Guid commandId, string barcode, string name, string urdu, string price, string soldAs,
        string category, (string Code, string Name, string Pieces, string PiecePrice)? pack,
        (string OnHand, string UnitCost)? stock = null, decimal billQty = 1)
    {
        var errors = new Dictionary<string, string>();
        if (name.Trim().Length is < 1 or > 120)
        {
            errors["name"] = name.Trim().Length == 0
                ? "Enter the item's name, as the shop calls it."
                : $"Keep the name to {120} characters.";
        }

        if (urdu.Trim().Length > 120)
        {
            errors["urduName"] = $"Keep the Urdu name to {120} characters.";
        }

        var priceValue = Parse.Decimal(price);
        if (priceValue is not > 0 || decimal.Round(priceValue!.Value, 2) != priceValue)
        {
            errors["price"] = "Enter the price in rupees, such as 120 or 99.50.";
        }

        if (category.Trim().Length > 60)
        {
            errors["category"] = $"Keep the category to {60} characters.";
        }

        QuickAddPackDto? packDto = null;
        if (soldAs == "pack")
        {
            var (code, packName, pieces, piecePrice) = pack ?? (string.Empty, string.Empty, string.Empty, string.Empty);
            var packCode = code.Trim().ToUpperInvariant();
            if (packCode.Length == 0 || packCode.Length > 8
                || !packCode.All(char.IsAsciiLetterOrDigit) || packCode == "PCS")
            {
                errors["packCode"] = $"The pack's code is 1 to {8} English letters or digits, such as CTN.";
            }

            if (packName.Trim().Length > 40)
            {
                errors["packName"] = $"Keep the pack's name to {40} characters.";
            }

            var piecesValue = Parse.Decimal(pieces);
            if (piecesValue is not (>= 2 and <= 10_000) || decimal.Truncate(piecesValue!.Value) != piecesValue)
            {
                errors["packPieces"] = "Enter how many pieces one pack holds: a whole number, 2 or more.";
            }

            decimal? piecePriceValue = null;
            if (piecePrice.Trim().Length > 0)
            {
                piecePriceValue = Parse.Decimal(piecePrice);
                if (piecePriceValue is not > 0 || decimal.Round(piecePriceValue!.Value, 2) != piecePriceValue)
                {
                    errors["piecePrice"] = "Enter the price of one piece in rupees, or leave it blank.";
                }
            }

            if (!errors.ContainsKey("packCode") && !errors.ContainsKey("packPieces")
                && !errors.ContainsKey("piecePrice")
                && !errors.ContainsKey("packName"))
            {
                packDto = new QuickAddPackDto(packCode, packName.Trim().Length == 0 ? null : packName.Trim(),
                    piecesValue!.Value, piecePriceValue);
            }
        }

        var stockDto = stock is { } s && soldAs != "service"
            ? BuildStock(s.OnHand, s.UnitCost, soldAs, billQty, errors)
            : null;

        return errors.Count > 0
            ? (null, errors)
            : (new QuickAddItemRequest(commandId, barcode, name.Trim(),
                urdu.Trim().Length == 0 ? null : urdu.Trim(), priceValue!.Value, soldAs,
                category.Trim().Length == 0 ? null : category.Trim(), null, packDto, stockDto), errors);
    }

    private static QuickAddStockDto? BuildStock(string onHandText, string costText, string soldAs, decimal billQty,
        Dictionary<string, string> errors)
    {
        // The count on hand the bill needs, and what one of it cost the shop. Neither is guessed:
        // without the count the sale has nothing to take out, and the item's margin can only be
        // counted from a real cost. The count is what is on the shelf, the one being sold included,
        // so a bill that already takes more than there is is refused here, in words.
        var sold = (Loose: soldAs == "kg",
            Unit: soldAs switch { "kg" => "kg", "pack" => "pack", _ => "piece" },
            Count: soldAs switch { "kg" => "kg", "pack" => "packs", _ => "pieces" });
        decimal? onHand = Parse.Decimal(onHandText);
        if (onHand is not >= 0 || decimal.Round(onHand!.Value, 3) != onHand ||
            (!sold.Loose && onHand != Math.Truncate(onHand.Value)) || (onHand > 1_000_000) ||
            (sold.Loose && onHand == 0))
        {
            errors["stockQty"] = sold.Loose
                ? "Enter how many kg are on hand now, such as 25 or 12.5 (the one being sold included)."
                : $"Enter how many {sold.Count} are on hand now, a whole number (the one being sold included).";
        }
        else if (!sold.Loose && onHand < billQty)
        {
            errors["stockQty"] = $"The bill takes {billQty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} " +
                $"{(billQty == 1 ? sold.Unit : sold.Count)}, so at least that many must be on hand. " +
                "Count what is on the shelf, the one being sold included.";
        }

        decimal? cost = Parse.Decimal(costText);
        if (cost is not > 0 || decimal.Round(cost!.Value, 2) != cost)
        {
            errors["unitCost"] = $"Enter what one {sold.Unit} cost the shop, such as 95 or 12.50 (from the supplier's bill). " +
                "PriveLio does not guess a cost.";
        }

        QuickAddStockDto? stockDto = null;
        if (!errors.ContainsKey("stockQty") && !errors.ContainsKey("unitCost"))
        {
            stockDto = new QuickAddStockDto(onHand!.Value, cost!.Value);
        }

        return stockDto;
    }

    public (QuickAddBarcodeRequest? Request, IReadOnlyDictionary<string, string> Errors) BuildBarcode()
    {
        if (SelectedMatch is null || SelectedUnit is null)
        {
            return (null, new Dictionary<string, string>
            {
                ["productId"] = "Find the item the code belongs to, and choose it."
            });
        }

        return (new QuickAddBarcodeRequest(_barcodeCommandId, Barcode,
            SelectedMatch.Id, SelectedUnit.Id), new Dictionary<string, string>());
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsExistingItem)
        {
            await SaveBarcodeAsync();
            return;
        }

        var built = Build();
        var request = built.Request;
        FieldErrors = new ErrorBag(built.Errors);
        // Composing does not ask for a manager, because there is nobody to ask until it has a
        // shape to show. What lifts it is the manager's own answer, conditioned on this request.
        if (request is null || (NeedsManager && !await ApproveAsync(request)))
        {
            return;
        }

        await SendAsync(() => _api.QuickAddItemAsync(request with
        {
            ApprovalId = NeedsManager ? _approvalId : null,
        }));
    }

    private async Task SaveBarcodeAsync()
    {
        var built = BuildBarcode();
        var request = built.Request;
        FieldErrors = new ErrorBag(built.Errors);
        if (request is null || (NeedsManager && !await ApproveBarcodeAsync(request)))
        {
            return;
        }

        await SendAsync(() => _api.QuickAddBarcodeAsync(request with
        {
            ApprovalId = NeedsManager ? _approvalId : null,
        }));
    }

    private Guid? _approvalId;

    /// <summary>Asks a manager to approve the new item, and its opening stock where that needs a
    /// manager too, describing both so the manager sees what the approval covers.</summary>
    private async Task<bool> ApproveAsync(QuickAddItemRequest request)
    {
        if (_shell is null)
        {
            return false;
        }

        var taken = request.Unit switch
        {
            "kg" => "a kg, sold loose",
            "service" => "a service (no stock)",
            "pack" when request.Pack is { } pack => $"a {pack.Name ?? pack.Code} of {pack.Pieces:0.###} pieces",
            _ => "a piece",
        };
        var stock = request.Stock is not { } s ? string.Empty
            : $" {s.Qty.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture)} on hand at Rs " +
              $"{s.UnitCost.GetValueOrDefault().ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture)} each, as its opening stock.";
        var approval = new CreateApprovalRequest("catalog_quick_add", ManagerPermissions, Guid.Empty, string.Empty,
            null, null, null, null, null, null, null, null, null, null, request, null);
        // A service is never asked for a count, so only goods on a shelf put one into the books.
        _approvalId = (await ManagerApproval.AskAsync(_shell, _api, approval,
            $"Add “{request.Name}” at the till: barcode {request.Barcode}, Rs {request.Price.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture)} {taken}.{stock}",
            null))?.Id;
        return _approvalId is not null;
    }

    private async Task<bool> ApproveBarcodeAsync(QuickAddBarcodeRequest request)
    {
        if (_shell is null)
        {
            return false;
        }

        var approval = new CreateApprovalRequest("catalog_quick_add", ["catalog.quick_add"], Guid.Empty, string.Empty,
            null, null, null, null, null, null, null, null, null, null, null, request);
        _approvalId = (await ManagerApproval.AskAsync(_shell, _api, approval,
            $"Add barcode {request.Barcode} to {SelectedMatch?.Title} ({SelectedUnit?.Name}) at the till.", null))?.Id;
        return _approvalId is not null;
    }

    private async Task SendAsync(Func<Task<ProductDetailDto>> send)
    {
        string? refusedFor = null;
        if (!await TryAsync(async () =>
        {
            try
            {
                Saved = await send();
                // The unit the scanned code now belongs to, or else the item's base unit.
                SavedUnitId = Saved.Units.FirstOrDefault(u => u.Barcodes.Contains(Barcode))?.Id
                    ?? Saved.Units.Single(u => u.IsBase).Id;
            }
            catch (ApiException ex) when (ManagerApproval.Lendable(ex, "catalog_quick_add") is { } lendable)
            {
                refusedFor = lendable;
                throw;
            }
        }))
        {
            if (refusedFor == "stock.adjust") { CanPostStock = false; }
            // Any other right the server refused is the quick-add right itself, so the next try
            // asks a manager for it.
            else if (refusedFor != null) { CanAdd = false; }
            return;
        }

        Complete();
    }

    protected override void OnFieldErrors(ApiException ex)
    {
        var errors = ex.Error.Details.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty);
        if (ex.Code.StartsWith("barcode.", StringComparison.Ordinal))
        {
            errors["barcode"] = ex.Message;
        }

        FieldErrors = new ErrorBag(errors);
    }
}
