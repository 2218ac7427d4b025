/*
 * Builds a return of goods to one supplier. It loads the suppliers, searches products as Query
 * changes, and turns picked products into line rows. For every line it fetches a return candidate
 * for the current supplier, product, unit and chosen receipt, and it fetches again when any of
 * these change. Changing the supplier clears each line's price and receipt and fetches all
 * candidates again. Confirm posts one request and may repost it, with the same command id, after
 * the user accepts a limit warning or a manager grants approval, for at most three attempts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Lines go only by receipt (batch.md): the candidate search returns receipts this
/// supplier's stock came in on, and a line moves at that receipt's cost. The server
/// takes the cost on the line; this client does no pricing.
/// </summary>
public sealed partial class SupplierReturnDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly bool _canOverride;
    /// <summary>
    /// Both callbacks are optional. When one is null, the catch filter in ConfirmAsync does not
    /// hold its kind of refusal, so that refusal reaches TryAsync like any other failure.
    /// </summary>
    private readonly Func<ApiException, Task<bool>>? _confirm;
    private readonly Func<PostSupplierReturnRequest, string, Task<Guid?>>? _askManager;
    /// <summary>
    /// Shared by every attempt in ConfirmAsync, so a repost after a warning or an approval carries
    /// the id of the first post.
    /// </summary>
    private readonly Guid _commandId = Guid.NewGuid();

    public SupplierReturnDialogViewModel(
        StoreApi api,
        bool canOverride,
        Func<ApiException, Task<bool>>? confirm = null,
        Func<PostSupplierReturnRequest, string, Task<Guid?>>? askManager = null)
    {
        _api = api;
        _canOverride = canOverride;
        _confirm = confirm;
        _askManager = askManager;
    }

    public override string Title => "Send goods back to a supplier";

    public override double Width => 980;

    public ObservableCollection<SupplierDto> Suppliers { get; } = [];

    public ObservableCollection<ReturnLineRow> Lines { get; } = [];

    public ObservableCollection<ProductSummaryDto> Results { get; } = [];

    [ObservableProperty] private SupplierDto? _supplier;
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string _reference = string.Empty;
    [ObservableProperty] private string _overrideReason = string.Empty;

    public bool AnyOutsideWindow => Lines.Any(l => l.OutsideWindow);

    public bool CanOverride => _canOverride;

    /// <summary>
    /// Empty whenever every line is inside the return window, whether or not the user can override.
    /// </summary>
    public string WindowText =>
        AnyOutsideWindow
            ? _canOverride
                ? $"Some items are past {Supplier?.Name}'s return window. They may refuse them; give the reason for sending them anyway."
                : $"Some items are past {Supplier?.Name}'s return window. Only a manager can send them."
            : string.Empty;

    /// <summary>The claim at the cost of each receipt fed.</summary>
    public decimal ClaimTotal =>
        Lines.Sum(l => Math.Round((Parse.Decimal(l.Qty) ?? 0m) * (Parse.Decimal(l.Price) ?? 0m), 2, MidpointRounding.AwayFromZero));

    /// <summary>The return as the server recorded it; the view closes with it.</summary>
    public SupplierReturnDto? Posted { get; private set; }

    public async Task LoadAsync()
    {
        await TryAsync(async () =>
        {
            foreach (var c in await _api.SuppliersAsync())
            {
                Suppliers.Add(c);
            }

            // Setting Supplier runs OnSupplierChanged, which refreshes the candidates of any lines
            // already added.
            Supplier = Suppliers.FirstOrDefault();
        });
    }

    private async Task SearchAsync(string q)
    {
        // Queries with fewer than two non-blank characters clear the results and make no call.
        if (q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }

        await TryAsync(async () =>
        {
            Paged<ProductSummaryDto> p = await _api.ProductsAsync(q, 1, 8);
            // If the user typed on while the call ran, this older response is dropped, so the
            // results stay with the latest query.
            if (q != Query)
            {
                return;
            }

            Results.Clear();
            foreach (ProductSummaryDto d in p.Items)
            {
                Results.Add(d);
            }
        });
    }

    [RelayCommand]
    private async Task AddProductAsync(ProductSummaryDto? product)
    {
        if (product is null)
        {
            return;
        }

        // Starts the line in the base unit and uses the first unit when no unit is marked as base.
        UnitDto unit = product.Units.FirstOrDefault(u => u.IsBase) ?? product.Units[0];
        var row = new ReturnLineRow(product, unit);
        // A new receipt clears only the price and fetches the candidate again, so the typed
        // quantity is kept.
        row.ReceiptChanged += r =>
        {
            // The feeding receipts are this supplier's; a price typed against one's
            // cost is not theirs. The typed quantity stays.
            r.Price = string.Empty;
            _ = CandidateAsync(r);
        };
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ReturnLineRow.Qty) or nameof(ReturnLineRow.Price))
            {
                OnPropertyChanged(nameof(ClaimTotal));
            }
            else if (e.PropertyName == nameof(ReturnLineRow.Unit))
            {
                // A new unit reprices on the server; the old price is gone.
                row.Price = string.Empty;
                _ = CandidateAsync(row);
            }
        };
        Lines.Add(row);
        // Clearing Query also starts a SearchAsync on an empty query, which clears the results as
        // well.
        Query = string.Empty;
        Results.Clear();
        // The candidate is fetched before the stock read, and the stock read only happens for
        // lines that track expiry.
        await CandidateAsync(row);
        // Expiry is recorded where a lot can feed (batch.md). One extra read for a
        // batch-tracked line.
        if (row.TracksExpiry)
        {
            await TryAsync(async () =>
            {
                ReturnLineRow r = row;
                ProductStockDto s = await _api.ProductStockAsync(product.Id);
                r.UseStock(s);
            });
        }

        // ShowsLot is computed from Lines, so it is announced after each new line.
        OnPropertyChanged(nameof(ShowsLot));
    }

    public bool ShowsLot => Lines.Any(l => l.TracksExpiry);

    [RelayCommand]
    private void RemoveLine(ReturnLineRow? row)
    {
        if (row is not null)
        {
            Lines.Remove(row);
            // Raised after the removal so that the window warning and ClaimTotal are computed from
            // the remaining lines.
            Changed();
        }
    }

    /// <summary>
    /// Lines are fetched one after another, each awaited. Price and receipt are reset first, so
    /// nothing chosen under the old supplier is kept.
    /// </summary>
    private async Task RefreshCandidatesAsync()
    {
        foreach (ReturnLineRow r in Lines)
        {
            r.Price = string.Empty;
            r.ResetReceipts();
            await CandidateAsync(r);
        }

        Changed();
    }

    private async Task CandidateAsync(ReturnLineRow row)
    {
        // The supplier is read once before the call, so the request uses the supplier that was
        // current when the fetch started.
        SupplierDto? supplier = Supplier;
        if (supplier is null)
        {
            return;
        }

        await TryAsync(async () =>
        {
            ReturnLineRow r = row;
            ReturnCandidateDto c = await _api.ReturnCandidateAsync(
                supplier.Id, row.Product.Id, row.Unit.Id, row.FromReceipt?.ReceiptId);
            r.Candidate = c;
        });
        // Runs even when the fetch failed, so the totals and the window text are always
        // recomputed.
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(AnyOutsideWindow));
        OnPropertyChanged(nameof(WindowText));
        OnPropertyChanged(nameof(ClaimTotal));
    }

    /// <summary>
    /// The refresh is not awaited. It runs for every change of Supplier, including the first one
    /// set in LoadAsync.
    /// </summary>
    partial void OnSupplierChanged(SupplierDto? value) =>
        _ = RefreshCandidatesAsync();

    partial void OnQueryChanged(string value) =>
        _ = SearchAsync(value);

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        SupplierDto? supplier = Supplier;
        if (supplier is null)
        {
            Error = "Choose the supplier.";
            return;
        }

        // ToInput can return null. Such a line fails the check below, just like a line whose
        // quantity is zero or less.
        List<SupplierReturnLineInput> lines = [.. Lines.Select(l => l.ToInput())];
        if (lines.Count == 0 || lines.Any(l => l is null || l.Qty <= 0))
        {
            Error = "Add the items going back, each with a quantity.";
            return;
        }

        var request = new PostSupplierReturnRequest(
            _commandId,
            supplier.Id,
            lines,
            Reason,
            string.IsNullOrWhiteSpace(Reference) ? null : Reference,
            string.IsNullOrWhiteSpace(OverrideReason) ? null : OverrideReason);

        // Each pass posts once. A pass repeats only after the request is changed by an accepted
        // warning or a granted approval.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            ApiException? refused = null;
            PostSupplierReturnRequest sent = request;
            // Success needs both TryAsync to report no failure and no refusal to have been caught
            // for asking.
            if (await TryAsync(async () =>
            {
                try
                {
                    Posted = await _api.PostSupplierReturnAsync(sent);
                }
                catch (ApiException ex) when (
                    (SupplierReturnAsk.IsWarning(ex) && _confirm is not null) ||
                    (SupplierReturnAsk.NeedsManager(ex) && _askManager is not null))
                {
                    refused = ex;
                }
            }) && refused is null)
            {
                Complete();
                return;
            }

            // Any other failure has already been handled inside TryAsync, so the method stops
            // here.
            if (refused is null)
            {
                return;
            }

            // The warning is asked about first. If the user declines it, the manager path is tried
            // only when the same refusal also needs a manager.
            var asked = false;
            if (SupplierReturnAsk.IsWarning(refused))
            {
                asked = await _confirm!(refused);
            }

            if (asked)
            {
                // The copy made by with replaces request, so the accepted warning stays set on
                // every later attempt.
                request = request with { AcceptLimitWarning = true };
                continue;
            }

            if (SupplierReturnAsk.NeedsManager(refused))
            {
                Guid? approval = await _askManager!(
                    request, $"Goods back to {supplier.Name}: {Lines.Count} item(s), claim Rs {ClaimTotal:#,##0.00}");
                if (approval is { } id)
                {
                    request = request with { ApprovalId = id };
                    continue;
                }
            }

            // Reached when the user declines, or when no approval id comes back, so the server's
            // refusal text is shown.
            Error = refused.Message;
            return;
        }
    }
}
