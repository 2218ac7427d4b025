using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Stock on hand, served by the branch server from today's ledger.</summary>
public sealed partial class StockViewModel(ShellViewModel shell, StoreApi api, Session session)
    : ExportPageViewModel(shell, session)
{
    private readonly StoreApi api = api;
    [ObservableProperty] private int _arriving;

    partial void OnArrivingChanged(int value) => OnPropertyChanged(nameof(ArrivingText));

    public bool CanAdjust => Session.Can("stock.adjust");
    public bool CanSeeCost => Session.CanSeeCost;

    /// <summary>Urdu name under every product name.</summary>
    public bool ShowUrduNames => Session.Store.Display?.UrduOnPages == true;

    /// <summary>Stock count and goods received are adjustments with a reason; they carry value.</summary>
    public bool CanCountAndReceive => CanAdjust && CanSeeCost;

    /// <summary>Moving stock from a place to a place needs <c>places</c>, shown on this server.</summary>
    public bool ShowMove => Session.Shows("places");

    public bool ShowCount => CanCountAndReceive && Session.Shows("stock_counts");
    public bool ShowSendToBranch => Session.Shows("branch_transfers");
    public bool ShowArriving => CanCountAndReceive && Session.Shows("branch_transfers");

    [ObservableProperty] private string _query = string.Empty;

    private bool _loaded;

    [RelayCommand]
    private async Task AdjustAsync(string kind)
    {
        var dialog = new StockAdjustmentDialogViewModel(api, Enum.Parse<AdjustmentKindDto>(kind));
        if (await Shell.ShowDialogAsync(dialog))
        {
            if (dialog.Posted is { } posted)
            {
                Shell.Notify(CanSeeCost
                    ? $"{posted.Number} posted · value Rs {posted.ValueTotal:#,##0.00}."
                    : posted.Number + " posted.", ToastKind.Success);
                await SearchAsync();
            }
            // Drafted, not posted: nothing changed on the stock screen, so don't say it did.
            else if (dialog.DraftSaved is not null)
                Shell.Notify("Draft saved on the store server; finish it from Stock adjustments › Drafts. "
                             + "Nothing is posted yet.", ToastKind.Success);
        }
    }

    /// <summary>Stock count asks every reason when it is worked out, so it opens its own page.</summary>
    [RelayCommand] private Task CountAsync() => Shell.NavigateAsync("stock-counts");

    [RelayCommand] private async Task MoveAsync()
    {
        var dialog = new TransferDialogViewModel(api, CanSeeCost);
        await dialog.LoadAsync();
        if (await Shell.ShowDialogAsync(dialog))
            Shell.Notify($"{dialog.Posted!.Number}: {dialog.Posted.Lines.Count} item(s) moved from "
                         + $"{dialog.Posted.From} to {dialog.Posted.To}.", ToastKind.Success);
        await SearchAsync();
    }

    /// <summary>Names the "From branches" action once there is something to take off (its count).</summary>
    public string ArrivingText => Arriving == 0 ? "From branches" : $"From branches ({Arriving})";

    [RelayCommand]
    private async Task SendToBranchAsync()
    {
        var dialog = new SendToBranchDialogViewModel(api,
            (request, what) => BranchTransferAsk.ManagerAsync(Shell, api, request, what));
        await dialog.LoadAsync();
        if (await Shell.ShowDialogAsync(dialog))
            Shell.Notify(CanSeeCost
                ? $"{dialog.Sent!.Number}: Rs {dialog.Sent.ValueTotal:#,##0.00} sent to {dialog.Sent.ToBranch}."
                : dialog.Sent!.Number + " sent to " + dialog.Sent.ToBranch + ".",
                ToastKind.Success, "It reaches the other branch at the next sync with PriveLio Cloud.");
        await SearchAsync();   // sending changes the arriving count and the quantities beside it
    }

    [RelayCommand]
    private async Task BranchTransfersAsync()
    {
        var dialog = new BranchTransfersDialogViewModel(api) { ShowDialog = Shell.ShowDialogAsync };
        await dialog.LoadAsync();
        await Shell.ShowDialogAsync(dialog);
        await SearchAsync();   // cancelling a waiting transfer brings its on-hand back to this page
    }

    public override string Title => "Stock";

    public override string Subtitle => Filters.Place?.Id is null
        ? "Quantities" + (CanSeeCost ? " and values" : "") + " come from the movement ledger, across every place of this branch"
        : $"At {Filters.Place!.Label}: quantities{(CanSeeCost ? " and values" : "")} from the movement ledger";

    public ObservableCollection<StockBalanceDto> Balances { get; } = [];
    public Pager Pager { get; } = new(100);
    public ProductFilterBar Filters { get; } = new();

    /// <summary>Category, size, colour, brand, origin and where the stock is.</summary>
    public override void Apply(NavLink link) => Filters.Apply(link);

    public override async Task LoadAsync()
    {
        if (!_loaded)
        {
            _loaded = true;
            await RunAsync(async () => Filters.Fill(await api.ProductFilterChoicesAsync()));
            Filters.Changed += () => _ = LoadPageAsync(1);
        }
        await LoadPageAsync(1);
    }

    /// <summary>The list keeps whatever search and filters it had; just fetch the fresh quantities.</summary>
    public override Task ShownAgainAsync() => LoadPageAsync(Pager.Page);

    [RelayCommand] private Task SearchAsync() => LoadPageAsync(1);
    [RelayCommand] private Task NextPageAsync() => LoadPageAsync(Pager.Page + 1);
    [RelayCommand] private Task PreviousPageAsync() => LoadPageAsync(Pager.Page - 1);
    [RelayCommand] private Task ClearFiltersAsync()
    {
        Filters.Clear();
        return LoadPageAsync(1);
    }

    private Task LoadPageAsync(int page) => RunAsync(async () =>
    {
        // Those who can't see cost see no arriving count at all.
        Arriving = CanSeeCost ? (await api.IncomingTransfersAsync(all: true)).Count : 0;
        var paged = await api.StockAsync(Query, Filters.Filter, page, Pager.PageSize);
        Balances.Clear();
        foreach (var balance in paged.Items) Balances.Add(balance);
        Pager.Update(paged.Page, paged.Total);
        OnPropertyChanged(nameof(TotalValue));
        OnPropertyChanged(nameof(ValueCaption));
        OnPropertyChanged(nameof(Subtitle));
    });

    /// <summary>Sum of the stock on screen.</summary>
    public decimal TotalValue => Balances.Sum(b => b.Value);

    public string ValueCaption => Pager.HasMore ? "At cost, this page" : "At cost";

    /// <summary>A product is a window to work in rather than a popup preview.</summary>
    [RelayCommand]
    private Task OpenAsync(StockBalanceDto row) =>
        row is null ? Task.CompletedTask : Shell.OpenAsync(ProductPageViewModel.For(Shell, row.ProductId, "stock"));

    protected override string FileStem => $"Stock {Session.Store.BusinessDate:yyyy-MM-dd}";

    protected override bool HasUrduReport => true;

    protected override async Task<ReportDocument> ReportAsync()
    {
        var rows = new List<StockBalanceDto>();
        var total = 0;
        for (var page = 1; page <= 4; page++)
        {
            var batch = await api.StockAsync(Query, Filters.Filter, page, 500);
            rows.AddRange(batch.Items);
            total = batch.Total;
            if (rows.Count >= total) break;
        }
        return StockReportDocs.Stock(
            rows,
            string.Join(" · ", new[] { string.IsNullOrWhiteSpace(Query) ? null : $"\"{Query.Trim()}\"", Filters.Text }
                .Where(x => !string.IsNullOrEmpty(x))),
            partial: rows.Count < total, withCost: CanSeeCost, words: ReportWords,
            spreadsheet: ForSpreadsheet);
    }
}
