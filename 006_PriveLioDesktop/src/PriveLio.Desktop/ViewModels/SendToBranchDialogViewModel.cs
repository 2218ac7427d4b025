/*
 * Drives a dialog that sends stock from one of this store's locations to a peer branch. LoadAsync
 * fills the branch and location pickers. Typing into Query runs a product search, and AddProduct
 * turns a hit into an editable line. ConfirmAsync validates those lines into a single dispatch
 * request whose command id is fixed for the dialog's lifetime. When the server demands a manager's
 * approval, the askManager callback is consulted and the same request is resent with the approval
 * id attached.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SendToBranchDialogViewModel(StoreApi api,
    Func<DispatchBranchTransferRequest, string, Task<Guid?>>? askManager = null) : DialogViewModel
{
    // Idempotency key held stable across retries — a double-fire posts once.
    private readonly Guid _commandId = Guid.NewGuid();

    public override string Title => "Send stock to another branch";
    public override double Width => 860;

    public ObservableCollection<PeerBranchInfoDto> Branches { get; } = new();
    public ObservableCollection<LocationDto> Places { get; } = new();
    public ObservableCollection<AdjustmentLineRow> Lines { get; } = new();
    public ObservableCollection<ProductSummaryDto> Results { get; } = new();

    private StoreApi _api = api;

    public bool HasNoBranches => Branches.Count == 0;

    /// <summary>The transfer just sent; set after a successful confirm.</summary>
    public BranchTransferDto? Sent { get; private set; }

    [ObservableProperty] private PeerBranchInfoDto? _branch;
    [ObservableProperty] private LocationDto? _from;
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private string _reason = string.Empty;

    public async Task LoadAsync() =>
        await TryAsync(async () =>
        {
            foreach (var peer in await _api.PeerBranchesAsync())
                Branches.Add(peer);

            // Default locations sort first (true above false), so From below starts on the default
            // place when one exists.
            foreach (var place in (await _api.LocationsAsync()).OrderByDescending(p => p.IsDefault))
                Places.Add(place);

            Branch = Branches.FirstOrDefault();
            From = Places.FirstOrDefault();
            // HasNoBranches is computed from the collection, so its change has to be raised by
            // hand once Branches is filled.
            OnPropertyChanged(nameof(HasNoBranches));
        });

    /// <summary>
    /// The search task is discarded here; overlapping searches are resolved by the Query check
    /// inside SearchAsync.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string q)
    {
        // Queries under two non-space characters clear the results without calling the server; for
        // example "a " trims to "a", length 1.
        if (q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }

        await TryAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 8);
            if (q != Query) return; // a newer keystroke has taken over
            Results.Clear();
            foreach (var p in page.Items) Results.Add(p);
        });
    }

    [RelayCommand]
    private void AddProduct(ProductSummaryDto? product)
    {
        if (product is null) return;
        Lines.Add(new AdjustmentLineRow(product));
        // Clearing Query re-triggers SearchAsync with an empty string, which also clears Results.
        Query = string.Empty;
        Results.Clear();
    }

    [RelayCommand]
    private void RemoveLine(AdjustmentLineRow? row) => Lines.Remove(row!);

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (Branch is null)
        {
            Error = "Choose the branch the goods go to.";
            return;
        }

        var lines = new List<BranchTransferLineInput>();
        foreach (var row in Lines)
        {
            // Any line with an unparsable, zero or negative quantity stops the confirm and names
            // that line, so no partial request is built.
            if (Parse.Decimal(row.Qty) is not { } qty || qty <= 0)
            {
                Error = $"Check the quantity of {row.DisplayTitle}.";
                return;
            }
            lines.Add(new BranchTransferLineInput(row.Product.Id, row.Unit.Id, qty));
        }
        if (lines.Count == 0)
        {
            Error = "Add at least one item to send.";
            return;
        }

        var request = new DispatchBranchTransferRequest(
            _commandId, Branch.CloudBranchId, From?.Id,
            lines,
            string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim(),
            null);

        // Send now. If the value gate needs a manager, the same command id is
        // proposed, the manager approves, and the send repeats — never a new
        // command, so there is still only one transfer.
        ApiException? needsManager = null;
        // The dialog completes here only when TryAsync reports success and the send was not
        // diverted to the manager path. An approval-needed error is caught into needsManager only
        // when askManager was supplied; otherwise it reaches TryAsync like any other failure.
        if (await TryAsync(async () =>
            {
                try
                {
                    Sent = await _api.DispatchBranchTransferAsync(request);
                }
                catch (ApiException e) when (BranchTransferAsk.NeedsManager(e) && askManager is not null)
                {
                    needsManager = e;
                }
            }) && needsManager is null)
        {
            Complete();
            return;
        }

        if (needsManager is not null)
        {
            // A null from askManager means no approval, so the resend is skipped and the dialog
            // stays open.
            if (await askManager!(request,
                    $"Goods to {Branch.Name}: {lines.Count} item(s)") is { } approval &&
                await TryAsync(async () => Sent = await _api.DispatchBranchTransferAsync(
                    request with { ApprovalId = approval })))
            {
                Complete();
                return;
            }

            // Keeps any error already set by the resend; otherwise shows the server's
            // approval-needed message.
            if (Error is null) Error = needsManager.Message;
        }
    }
}
