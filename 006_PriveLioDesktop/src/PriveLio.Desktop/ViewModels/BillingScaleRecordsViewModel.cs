using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One scale's records to act on. In review mode these are the records a posting run could not post: choose the item that owns the PLU
/// and map it (optionally remembering the code), post it again once the stock or historical data allows, or set aside test sales the
/// scale recorded by mistake (every record, with the reason kept against each one). With the "differences" filter these are the bills
/// posted at the scale's own amount where its price differed.
/// </summary>
public sealed partial class BillingScaleRecordsViewModel : DialogViewModel
{
    private readonly StoreApi bsq;
    private readonly BillingScaleDto bsr;
    private readonly string bss; // the list's filter; "differences" for price differences

    public BillingScaleRecordsViewModel(StoreApi api, BillingScaleDto scale, string filter)
    { bsq = api; bsr = scale; bss = filter; }

    public Func<DialogViewModel, Task<bool>>? ShowDialog { get; init; }

    public override string Title => IsReview ? $"Records to review · {bsr.Name}" : $"Scale price differences · {bsr.Name}";
    public override double Width => 940;
    public bool IsReview => bss != "differences";
    public string Explanation => IsReview
        ? "These sales records came from the scale and are kept safely, but could not be posted by themselves. Choose the item for a PLU no item has, post again once the stock or books are fixed, or set a test sale aside (Set aside all: every record listed, with one reason)."
        : "Bills posted at the scale's own amount (what the customer paid) where the scale's price was not PriveLio's (by weight the price per kg; otherwise the amount, the scale's rounding to Rs 0.10 aside). Check the scale has the item's current price (Send all items now).";

    public ObservableCollection<BillingScaleRecordRow> Records { get; } = new();
    [ObservableProperty] private BillingScaleRecordRow? _selected;
    [ObservableProperty] private string _itemSearch = string.Empty;
    public ObservableCollection<ProductSummaryDto> Items { get; } = new();
    [ObservableProperty] private ProductSummaryDto? _item;
    [ObservableProperty] private bool _samePlu = true;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string? _status;

    public Task LoadAsync() => TryAsync(async () =>
    {
        var page = await bsq.BillingScaleRecordsAsync(bsr.Id, bss, 1, 100);
        Records.Clear();
        foreach (var r in page.Items) Records.Add(new BillingScaleRecordRow(r));
        Selected = Records.FirstOrDefault();
    });

    [RelayCommand]
    private Task SearchAsync() => TryAsync(async () =>
    {
        var page = await bsq.ProductsAsync(ItemSearch.Trim(), 1, 50);
        Items.Clear();
        foreach (var p in page.Items.Where(p => p.Kind == ProductKindDto.Goods)) Items.Add(p);
        Item = Items.FirstOrDefault();
    });

    [RelayCommand]
    private async Task MapAsync()
    {
        if (Selected?.Dto is not { } record || Item is not { } item) { Error = "Choose a record and the item it is for."; return; }
        if (await TryAsync(() => bsq.MapScaleRecordAsync(record.Id, new MapBillingScaleRecordRequest(item.Id, SamePlu))))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        if (Selected?.Dto is not { } record) return;
        if (await TryAsync(() => bsq.RetryScaleRecordAsync(record.Id))) await LoadAsync();
    }

    [RelayCommand]
    private async Task DismissAsync()
    {
        if (Selected?.Dto is not { } record) return;
        if (await TryAsync(() => bsq.DismissScaleRecordAsync(record.Id, new DismissBillingScaleRecordRequest(Reason))))
        {
            Reason = string.Empty;
            await LoadAsync();
        }
    }

    // Set aside every record of this scale waiting for review, each kept with the one reason.
    [RelayCommand]
    private async Task DismissAllAsync()
    {
        if (string.IsNullOrWhiteSpace(Reason))
        {
            Error = "Type the reason first (it is kept with each record), e.g. sold under the old software.";
            return;
        }
        var confirm = new ConfirmDialogViewModel(
            $"Set aside all {Records.Count} record(s)?",
            $"Every record of {bsr.Name} waiting for review is set aside with the reason \"{Reason.Trim()}\": kept, never posted, no bill and no stock change. This cannot be undone from here.",
            "Set aside all");
        if (ShowDialog is null || !await ShowDialog(confirm)) return;

        BillingScaleSetAsideDto? done = null;
        if (await TryAsync(async () => done = await bsq.DismissAllScaleRecordsAsync(bsr.Id, new DismissBillingScaleRecordRequest(Reason))))
        {
            Reason = string.Empty;
            await LoadAsync();
            Status = done?.Message;
        }
    }

    [RelayCommand]
    private void Close() => Complete();
}
