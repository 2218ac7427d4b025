using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One row of a supplier return: a product the owner has chosen, the unit the supplier
/// handles it in, how much, out of the sellable or the damaged shelf, and which lot.
/// </summary>
public sealed partial class ReturnLineRow : ObservableObject
{
    public ReturnLineRow(ProductSummaryDto product, UnitDto unit)
    {
        Product = product;
        Units = product.Units.ToList();
        _unit = unit;
    }

    public ProductSummaryDto Product { get; }
    public IReadOnlyList<UnitDto> Units { get; }
    public string DisplayTitle => BidiText.Safe(Product.Variant is null ? Product.Title : Product.Title + " (" + Product.Variant + ")");

    [ObservableProperty] private UnitDto _unit;
    [ObservableProperty] private bool _fromDamaged;
    [ObservableProperty] private ReturnCandidateDto? _candidate;

    /// <summary>Which of the supplier's own deliveries this comes from. "The newest" suits
    /// most returns.</summary>
    public ObservableCollection<ReceiptChoice> Receipts { get; } = [];

    private ReceiptChoice? _fromReceipt;
    public ReceiptChoice? FromReceipt
    {
        get => _fromReceipt;
        set { if (SetProperty(ref _fromReceipt, value)) ReceiptChanged?.Invoke(this); }
    }
    public event Action<ReturnLineRow>? ReceiptChanged;

    /// <summary>A picker is only worth showing when there is more than one to pick.</summary>
    public bool HasReceipts => Receipts.Count > 1;

    /// <summary>Empties the list and forgets the pick.</summary>
    public void ResetReceipts()
    {
        Receipts.Clear();
        _fromReceipt = null;
        OnPropertyChanged(nameof(FromReceipt));
        OnPropertyChanged(nameof(HasReceipts));
    }

    /// <summary>"The newest" plus each delivery the candidate answer lists. Notifies once,
    /// after both happen, so a watcher never reads an empty list as a finished answer.</summary>
    private void UseReceipts(ReturnCandidateDto c)
    {
        if (Receipts.Count > 0 || c.Receipts is not { Count: > 0 } arrived) return;
        Receipts.Add(ReceiptChoice.Newest);
        foreach (var r in arrived) Receipts.Add(ReceiptChoice.Of(r));
        _fromReceipt = Receipts[0];
        OnPropertyChanged(nameof(FromReceipt));
        OnPropertyChanged(nameof(HasReceipts));
    }

    private ProductStockDto? _stock;

    public ObservableCollection<LotChoice> LotChoices { get; } = [];
    [ObservableProperty] private LotChoice? _lot;
    public bool HasLotChoices => LotChoices.Count > 1;
    public bool TracksExpiry => Product.TrackExpiry;

    public void UseStock(ProductStockDto stock)
    {
        _stock = stock;
        RefreshLots();
    }

    private void RefreshLots()
    {
        LotChoices.Clear();
        var lots = _stock is { } s
            ? LotChoice.For(s, FromDamaged ? "damaged" : "sellable")
            : [LotChoice.Earliest];
        foreach (var l in lots) LotChoices.Add(l);
        Lot = LotChoices[0];
        OnPropertyChanged(nameof(HasLotChoices));
    }

    partial void OnFromDamagedChanged(bool value) => RefreshLots();

    partial void OnCandidateChanged(ReturnCandidateDto? value)
    {
        if (value?.UnitPrice is { } price && string.IsNullOrWhiteSpace(Price))
            Price = price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (value is not null) UseReceipts(value);
        OnPropertyChanged(nameof(History));
        OnPropertyChanged(nameof(OutsideWindow));
        OnPropertyChanged(nameof(StockText));
    }

    /// <summary>
    /// What this product from this supplier is: when it last arrived, and the returns
    /// window. Blank until they have chosen one.
    /// </summary>
    public string History => Candidate is { } c
        ? (c.LastReceivedOn is { } d
            ? $"Last delivered {d:dd-MM-yyyy}" + (c.WindowDays is { } w ? $" · window {w} days" : "")
            : "Never received from this supplier in PriveLio")
        : string.Empty;

    /// <summary>True once it is past the deadline the supplier will honour it by.</summary>
    public bool OutsideWindow => Candidate is { } c && !c.InsideWindow;

    public string StockText => Candidate is { } c
        ? $"{c.Sellable:0.###} sellable · {c.Damaged:0.###} damaged"
        : string.Empty;

    public SupplierReturnLineInput? ToInput()
    {
        if (Parse.Decimal(Qty) is not { } qty) return null;
        return new SupplierReturnLineInput(
            Product.Id, Unit.Id, qty,
            FromDamaged ? StockStateDto.Damaged : StockStateDto.Sellable,
            Parse.Decimal(Price),
            TracksExpiry ? Lot?.Input(qty * Unit.Factor) : null,
            FromReceipt?.ReceiptId);
    }

    [ObservableProperty] private string _qty = "1";
    [ObservableProperty] private string _price = string.Empty;
}
