using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A stock correction: opening stock, found stock, lost or damaged.</summary>
public sealed partial class StockAdjustmentDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;

    public IReadOnlyList<KindOption> Kinds { get; } =
    [
        new(AdjustmentKindDto.Opening, "Opening stock", "Stock already on the shelf when PriveLio started, at its cost. Credits opening-balance equity."),
        new(AdjustmentKindDto.Increase, "Found stock (increase)", "Count higher than the stock on record. Valued at the average cost unless you enter a cost."),
        new(AdjustmentKindDto.Decrease, "Lost or written off (decrease)",
            "Count lower, stolen or thrown away. Taken out at the average cost and booked as an expense (5100 Stock adjustments) in profit and loss."),
        new(AdjustmentKindDto.MarkDamaged, "Mark as damaged", "Moves sellable stock to damaged at the same cost. It can no longer be sold.")
    ];

    public StockAdjustmentDialogViewModel(StoreApi api, AdjustmentKindDto kind)
    {
        _api = api;
        _selectedKind = Kinds.Single(k => k.Kind == kind);
    }

    /// <summary>A draft being worked on. Null for a new adjustment.</summary>
    public DraftDto? Draft { get; private set; }
    /// <summary>The draft after the last save.</summary>
    public DraftDto? DraftSaved { get; private set; }
    public bool IsDraft => Draft is not null;
    public string DraftSavedText => Draft is { } d ? DraftText.Saved(d) : string.Empty;
    public string DraftProblems => Draft is { } d ? DraftText.Problems(d) : string.Empty;
    public bool HasDraftProblems => Draft?.Problems is { Count: > 0 };

    public async Task LoadDraftAsync(DraftDto draft)
    {
        var a = draft.Adjustment ?? throw new InvalidOperationException("Not an adjustment draft.");
        await TryAsync(async () =>
        {
            SelectedKind = Kinds.Single(k => k.Kind == a.Kind);
            Reason = a.Reason ?? string.Empty;
            Lines.Clear();

            var details = new Dictionary<Guid, ProductDetailDto>();
            foreach (var l in a.Lines)
            {
                if (!details.TryGetValue(l.ProductId, out var detail))
                    details[l.ProductId] = detail = await _api.ProductAsync(l.ProductId);
                var row = new AdjustmentLineRow(ProductDtos.ToSummary(detail, null));
                row.Unit = row.Units.FirstOrDefault(u => u.Id == l.UnitId) ?? row.Unit;
                row.Qty = DraftText.Input(l.Qty);
                row.UnitCost = l.UnitCost is { } c ? DraftText.Input(c) : string.Empty;
                row.FromDamaged = l.State == StockStateDto.Damaged;
                row.ExpiryDate = l.ExpiryDate is { } d ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : string.Empty;
                row.BatchNo = l.BatchNo ?? string.Empty;
                Lines.Add(row);
                await LoadLotsAsync(row);
            }
        });
        Draft = draft;
        foreach (var p in new[] { nameof(IsDraft), nameof(DraftSavedText), nameof(DraftProblems), nameof(HasDraftProblems), nameof(ShowsExpiry), nameof(ShowsLot) })
            OnPropertyChanged(p);
    }

    [ObservableProperty] private KindOption _selectedKind;

    partial void OnSelectedKindChanged(KindOption value)
    {
        OnPropertyChanged(nameof(ShowsCost));
        OnPropertyChanged(nameof(ShowsDamaged));
        OnPropertyChanged(nameof(ShowsExpiry));
        OnPropertyChanged(nameof(ShowsLot));
        foreach (var l in Lines)
            l.RefreshLots(value.Kind == AdjustmentKindDto.Decrease && l.FromDamaged);
    }
    private readonly Guid _commandId = Guid.NewGuid();

    private readonly Guid _newDraftId = Guid.NewGuid();

    /// <summary>
    /// Saves what has been typed so far, so it can be finished later.
    /// </summary>
    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        var lines = new List<StockAdjustmentLineInput>();
        foreach (var l in Lines)
        {
            // A draft may hold a line that is not finished yet.
            var qty = string.IsNullOrWhiteSpace(l.Qty) ? 0 : Parse.Decimal(l.Qty);
            if (qty is null or < 0) { Error = "Check the figures of " + l.DisplayTitle + "."; return; }
            var cost = ShowsCost && !string.IsNullOrWhiteSpace(l.UnitCost) ? Parse.Decimal(l.UnitCost) : null;
            if (ShowsCost && !string.IsNullOrWhiteSpace(l.UnitCost) && cost is null or < 0) { Error = "Check the figures of " + l.DisplayTitle + "."; return; }
            lines.Add(Input(l, qty.Value, cost));
        }
        if (lines.Count == 0) { Error = "Add at least one item before saving the draft."; return; }

        var content = new StockAdjustmentDraftContent(SelectedKind.Kind, lines, string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim());
        if (await TryAsync(async () =>
        {
            DraftSaved = await _api.SaveDraftAsync(Draft?.Id ?? _newDraftId,
                new SaveDraftRequest("stock_adjustment", Draft?.Version ?? 0, Adjustment: content));
        })) Complete();
    }

    public override string Title => "Stock adjustment";
    public override double Width => 860;

    public bool ShowsCost => SelectedKind.Kind is AdjustmentKindDto.Opening or AdjustmentKindDto.Increase;

    public bool ShowsDamaged => SelectedKind.Kind == AdjustmentKindDto.Decrease;

    public bool ShowsExpiry => ShowsCost && Lines.Any(l => l.TracksExpiry);

    public bool ShowsLot => SelectedKind.Kind is AdjustmentKindDto.Decrease or AdjustmentKindDto.MarkDamaged
        && Lines.Any(l => l.TracksExpiry);

    private StockAdjustmentLineInput Input(AdjustmentLineRow l, decimal qty, decimal? cost) => new(
        l.Product.Id, l.Unit.Id, qty, cost,
        ShowsDamaged && l.FromDamaged ? StockStateDto.Damaged : null,
        ShowsCost && l.TracksExpiry ? l.Expiry : null,
        ShowsCost && l.TracksExpiry ? l.Batch : null,
        // A line of more than one batch tells the server which lot each piece came from.
        ShowsLot && l.TracksExpiry ? l.FromLots(qty) : null);

    // -- results --
    public ObservableCollection<ProductSummaryDto> Results { get; } = [];
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private string _reason = string.Empty;

    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    public ObservableCollection<AdjustmentLineRow> Lines { get; } = [];
    public StockAdjustmentDto? Posted { get; private set; }

    private async Task SearchAsync(string q)
    {
        if (q.Trim().Length < 2) { Results.Clear(); return; }
        await TryAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 8);
            if (q != Query) return;
            Results.Clear();
            foreach (var p in page.Items) Results.Add(p);
        });
    }

    [RelayCommand]
    private async Task AddProductAsync(ProductSummaryDto product)
    {
        if (product is null) return;
        var row = new AdjustmentLineRow(product);
        Lines.Add(row);
        Query = string.Empty;
        Results.Clear();
        OnPropertyChanged(nameof(ShowsExpiry));
        OnPropertyChanged(nameof(ShowsLot));
        await LoadLotsAsync(row);
    }

    /// <summary>Reads the stock of the line's product and hands its lots to the line.</summary>
    private async Task LoadLotsAsync(AdjustmentLineRow row)
    {
        if (!row.TracksExpiry) return;
        try
        {
            row.UseStock(await _api.ProductStockAsync(row.Product.Id), SelectedKind.Kind == AdjustmentKindDto.Decrease && row.FromDamaged);
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException) { }
    }

    [RelayCommand]
    private void RemoveLine(AdjustmentLineRow row)
    {
        Lines.Remove(row);
        OnPropertyChanged(nameof(ShowsExpiry));
        OnPropertyChanged(nameof(ShowsLot));
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var lines = new List<StockAdjustmentLineInput>();
        foreach (var l in Lines)
        {
            var qty = Parse.Decimal(l.Qty);
            if (qty is null or <= 0) { Error = "Check the quantity of " + l.DisplayTitle + "."; return; }
            decimal? cost = null;
            if (ShowsCost && !string.IsNullOrWhiteSpace(l.UnitCost))
            {
                cost = Parse.Decimal(l.UnitCost);
                if (cost is null or < 0) { Error = "Check the cost of " + l.DisplayTitle + "."; return; }
            }
            if (ShowsCost && l.TracksExpiry && !string.IsNullOrWhiteSpace(l.ExpiryDate) && l.Expiry is null)
            { Error = "Write the expiry date of " + l.DisplayTitle + " day first, as 31-12-2026, or leave it blank."; return; }
            lines.Add(Input(l, qty.Value, cost));
        }
        if (lines.Count == 0) { Error = "Add at least one item."; return; }

        if (await TryAsync(async () => Posted = await _api.PostAdjustmentAsync(new PostStockAdjustmentRequest(
            _commandId, SelectedKind.Kind, lines, Reason, Draft?.Id, Draft?.Version))))
            Complete();
    }
}

public sealed record TenderOption(TenderDto Tender, string Label);
