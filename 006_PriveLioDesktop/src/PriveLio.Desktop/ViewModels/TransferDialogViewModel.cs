/*
 * Runs a dialog that moves stock between two places. LoadAsync fills the place list and picks a
 * default source and destination, and can also show the five latest transfers. Typing a query
 * starts a product search, and picked products become quantity lines. ConfirmAsync checks the two
 * places and every quantity, posts one transfer, and closes the dialog only when the post
 * succeeds. The command id is made once per dialog, so every post attempt from that dialog carries
 * the same id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Move stock from one place to another. The total does not move, only where it sits.
/// </summary>
public sealed partial class TransferDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly bool _showRecent;
    /// <summary>
    /// Fixed for the life of the dialog: a retry after a failed post sends the same id again.
    /// </summary>
    private readonly Guid _commandId = Guid.NewGuid();

    public TransferDialogViewModel(StoreApi api, bool showRecent = true)
    {
        _api = api;
        _showRecent = showRecent;
    }

    public override string Title => "Move stock between places";
    public override double Width => 860;

    public ObservableCollection<LocationDto> Places { get; } = new();
    public ObservableCollection<AdjustmentLineRow> Lines { get; } = new();
    public ObservableCollection<ProductSummaryDto> Results { get; } = new();
    public ObservableCollection<TransferDto> Recent { get; } = new();

    [ObservableProperty] private LocationDto? _from;
    [ObservableProperty] private LocationDto? _to;
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string _newPlace = string.Empty;

    /// <summary>The journal record once posted, so the operator can show it.</summary>
    public TransferDto? Posted { get; private set; }

    /// <summary>
    /// True for zero or one place, when two different places cannot be chosen.
    /// </summary>
    public bool HasOnePlace => Places.Count < 2;

    public async Task LoadAsync(bool towardsShop = false)
    {
        await TryAsync(async () =>
        {
            await LoadPlacesAsync();

            // Places is sorted default-first, so normally the default place is the source; with
            // towardsShop true the first other place is the source and the default place the
            // destination. With a single place one side stays null and ConfirmAsync rejects it.
            var shop = Places.FirstOrDefault(p => p.IsDefault);
            var other = Places.FirstOrDefault(p => !p.IsDefault);
            (From, To) = towardsShop ? (other, shop) : (shop, other);

            Recent.Clear();
            // When recent transfers are turned off, the list is still cleared and stays empty.
            foreach (var t in _showRecent
                ? (await _api.TransfersAsync()).Take(5)
                : Array.Empty<TransferDto>())
                Recent.Add(t);
        });
    }

    private async Task LoadPlacesAsync()
    {
        var listed = await _api.LocationsAsync();
        Places.Clear();
        // Sorting descending on a bool puts true first, so the default place leads and the rest
        // follow by name.
        foreach (var p in listed.OrderByDescending(p => p.IsDefault).ThenBy(p => p.Name))
            Places.Add(p);
        // HasOnePlace is computed, so its change must be announced by hand after the list is
        // refilled.
        OnPropertyChanged(nameof(HasOnePlace));
    }

    [RelayCommand]
    private async Task AddPlaceAsync()
    {
        if (string.IsNullOrWhiteSpace(NewPlace))
        {
            Error = "Name the place first, e.g. Godown or Back store.";
            return;
        }
        LocationDto? added = null;
        if (await TryAsync(async () =>
            added = await _api.AddLocationAsync(new AddLocationRequest(NewPlace.Trim()))))
        {
            // Reloading clears Places, so the source is matched again by id; if it has gone, the
            // default place is used.
            var wasFrom = From?.Id;
            await TryAsync(LoadPlacesAsync);
            // Keep the source as it was and send to the new place.
            From = Places.FirstOrDefault(p => p.Id == wasFrom) ?? Places.FirstOrDefault(p => p.IsDefault);
            To = Places.FirstOrDefault(p => p.Id == added!.Id);
            NewPlace = string.Empty;
        }
    }

    [RelayCommand]
    private void Swap() => (From, To) = (To, From);

    /// <summary>
    /// Each keystroke starts a search without waiting for it; errors are handled inside TryAsync.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string q)
    {
        // Fewer than two characters after trimming, such as "a ", clears results without calling
        // the server.
        if (q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }
        await TryAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 8);
            // The text moves faster than the search, so only the newest search
            // is allowed to put its results on screen.
            if (q != Query)
                return;
            Results.Clear();
            foreach (var p in page.Items) Results.Add(p);
        });
    }

    [RelayCommand]
    private void AddProduct(ProductSummaryDto? product)
    {
        if (product is null)
            return;
        Lines.Add(new AdjustmentLineRow(product));
        // Clearing Query also starts a search for the empty text, which only clears Results again.
        Query = string.Empty;
        Results.Clear();
    }

    [RelayCommand]
    private void RemoveLine(AdjustmentLineRow? row)
    {
        if (row is not null) Lines.Remove(row);
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Both places must be set and must differ by id.
        if (From is null || To is null || From.Id == To.Id)
        {
            Error = "Choose where the stock is now and where it is going: two different places.";
            return;
        }
        var lines = new List<TransferLineInput>();
        foreach (var l in Lines)
        {
            var qty = Parse.Decimal(l.Qty);
            // A quantity that does not parse, or is zero or negative, stops at that line and
            // nothing is posted.
            if (qty is null or <= 0)
            {
                Error = $"Check the quantity of {l.DisplayTitle}.";
                return;
            }
            lines.Add(new TransferLineInput(l.Product.Id, l.Unit.Id, qty.Value));
        }
        if (lines.Count == 0)
        {
            Error = "Add at least one item to move.";
            return;
        }

        if (await TryAsync(async () =>
        {
            var posted = await _api.PostTransferAsync(new PostTransferRequest(
                _commandId, From.Id, To.Id, lines, string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim()));
            Posted = posted;
        }))
            Complete();
    }
}
