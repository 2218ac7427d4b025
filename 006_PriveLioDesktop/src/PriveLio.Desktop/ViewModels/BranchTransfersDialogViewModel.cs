/*
 * Runs the dialog for counting in transfers from other branches. LoadAsync fills the arriving list
 * and the last sent transfers, then selects the first arriving one. Selecting a transfer rebuilds
 * one row per line and starts a new command id. For each row the user types a count, and may pick
 * an existing item, mark the line as a new item, or enter lot dates through the ShowDialog
 * callback. ReceiveAsync checks every row, sends one request, then reloads and reports the result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Transfers between branches: counting in what arrived, and the ones sent out. Pick one
/// of the arriving transfers, count each line against what went out, then receive.</summary>
public sealed partial class BranchTransfersDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    /// <summary>
    /// Sent with each receive request and replaced only when the selection changes, so a retry on
    /// the same selection after a failure sends the same id.
    /// </summary>
    private Guid _commandId = Guid.NewGuid();
    public override string Title => "Transfers between branches";
    public override double Width => 1000;

    public BranchTransfersDialogViewModel(StoreApi api)
    {
        _api = api;
    }

    /// <summary>Transfers sent to this branch and not yet counted in.</summary>
    public ObservableCollection<IncomingTransferDto> Arriving { get; } = [];

    /// <summary>Transfers this branch sent out, and where each one stands.</summary>
    public ObservableCollection<BranchTransferDto> SentTransfers { get; } = [];

    public ObservableCollection<ReceiveLineRow> Lines { get; } = [];

    /// <summary>Opens the map-to-item or lot-dates dialog, and waits for it to close with
    /// "apply".</summary>
    public Func<DialogViewModel, Task<bool>>? ShowDialog { get; init; }

    /// <summary>The sending branch did not send this item's lots: enter each pack's expiry date,
    /// which the pack prints, so dated stock is not written off as "undated".</summary>
    [RelayCommand]
    private async Task EnterDatesAsync(ReceiveLineRow? row)
    {
        if (row is null || !row.AsksForDates || ShowDialog is null)
        {
            return;
        }
        // The count must be positive first, because the lots entered in the dialog have to add up
        // to it.
        if (Parse.Decimal(row.Received) is not { } count || count <= 0)
        {
            Error = $"Enter how many of {row.DisplayTitle} arrived first.";
            return;
        }

        // Lots entered earlier are reopened; otherwise the dialog starts with one lot covering the
        // whole count and its other two fields null.
        var lots = row.Lots is { Count: > 0 } kept ? kept : [new LotInput(null, null, count)];
        var dialog = new LotSplitDialogViewModel(row.DisplayTitle, count, row.Line.BaseUnitCode,
            lots, DateOnly.FromDateTime(DateTime.Today), dateRequired: false,
            intro: $"The sending branch did not send the expiry dates. Enter each date on the packs "
                    + $"(and batch, if printed); the lots must add up to the "
                    + $"{count.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} "
                    + $"{row.Line.BaseUnitCode} counted in. A lot left without a date is kept as \"no date\".");
        if (await ShowDialog(dialog))
        {
            Error = null;
            // If no lot has either a date or a batch, the lots are dropped, so ReceiveAsync sends
            // no lot input for this row.
            row.Lots = dialog.Lots.All(l => l.ExpiryDate is null && l.BatchNo is null)
                ? null : dialog.Lots;
        }
    }

    /// <summary>User picks an existing item to receive this line's goods into, as an alternative
    /// to <see cref="AddAsNew"/>.</summary>
    [RelayCommand]
    private async Task MapAsync(ReceiveLineRow? row)
    {
        if (row is null || !row.CanMap || ShowDialog is null)
        {
            return;
        }
        var dialog = new MapItemDialogViewModel(_api, row.Line);
        if (await ShowDialog(dialog) && dialog.Selected is { } product)
        {
            Error = null;
            // Picking an item clears "add as new", so the row never carries both choices.
            row.AddAsNew = false;
            row.MapTo = product;
        }
    }

    /// <summary>Toggles "receive as new item" on/off, clearing
    /// <see cref="ReceiveLineRow.MapTo"/> so the row isn't ambiguous.</summary>
    [RelayCommand]
    private void AddAsNew(ReceiveLineRow? row)
    {
        if (row is null || !row.CanAddAsNew)
        {
            return;
        }
        // MapTo is cleared before the flag flips, so turning "add as new" off also leaves the row
        // with no item chosen.
        row.MapTo = null;
        row.AddAsNew = !row.AddAsNew;
    }

    [ObservableProperty] private IncomingTransferDto? _selected;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string? _status;
    public bool HasSelection => Selected is not null;

    /// <summary>
    /// Goes up by one for each successful receive while this view model lives.
    /// </summary>
    public int ReceivedCount { get; private set; }

    public async Task LoadAsync() => await TryAsync(async () =>
    {
        Arriving.Clear();
        foreach (var t in await _api.IncomingTransfersAsync(false))
        {
            Arriving.Add(t);
        }
        SentTransfers.Clear();
        // Only the first 12 sent transfers are kept, in the order the API returns them.
        foreach (var t in (await _api.SentBranchTransfersAsync()).Take(12))
        {
            SentTransfers.Add(t);
        }
        // Setting Selected runs OnSelectedChanged, which rebuilds Lines; with nothing arriving,
        // Selected is null and Lines is empty.
        Selected = Arriving.FirstOrDefault();
    });

    partial void OnSelectedChanged(IncomingTransferDto? value)
    {
        Lines.Clear();
        foreach (var l in value?.Lines ?? [])
        {
            Lines.Add(new ReceiveLineRow(l));
        }
        _commandId = Guid.NewGuid();
        Note = string.Empty;
        OnPropertyChanged(nameof(HasSelection));
    }

    [RelayCommand]
    private async Task ReceiveAsync()
    {
        if (Selected is not { } transfer)
        {
            return;
        }
        var counted = new List<ReceivedLineInput>();
        // A row whose barcode matches several items blocks the receive before any count is
        // checked.
        if (Lines.FirstOrDefault(l => l.NeedsChoice) is { } ambiguous)
        {
            Error = $"Several items here carry the barcode of {ambiguous.DisplayTitle}: choose which one these goods are "
                    + $"(Map to an existing item), or add them as a new item.";
            return;
        }
        foreach (var l in Lines)
        {
            // The count is allowed from 0 up to the line's BaseQty, ends included: with 10 sent,
            // "0" and "10" pass, while "12", a negative value or text that does not parse stops
            // the receive.
            if (Parse.Decimal(l.Received) is not { } count || count < 0 || count > l.Line.BaseQty)
            {
                Error = $"Count between 0 and {l.Sent} of {l.DisplayTitle}.";
                return;
            }
            // Lots are sent only for rows that ask for dates and have lots kept.
            var input = l.AsksForDates && l.Lots is { Count: > 0 } lots ? lots : null;
            // The lots must match the count exactly: lots of 4 and 5 against a count of 10 add up
            // to 9 and are rejected.
            if (input is not null && input.Sum(x => x.Qty) != count)
            {
                Error = $"The dates entered for {l.DisplayTitle} add up to "
                        + $"{input.Sum(x => x.Qty).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}, "
                        + $"but {l.Received} arrived. Enter the dates again.";
                return;
            }
            counted.Add(new ReceivedLineInput(l.Line.LineId, count, input,
                l.MapTo?.Id, l.AddAsNew ? true : null));
        }

        IncomingTransferDto? done = null;
        if (await TryAsync(async () => done = await _api.ReceiveBranchTransferAsync(transfer.Id,
                new ReceiveBranchTransferRequest(_commandId, counted,
                    string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()))))
        {
            ReceivedCount++;
            Error = null;
            // Reloading resets Selected and Note, so Status is set afterwards from the returned
            // transfer.
            await LoadAsync();
            // The status text names the shortfall value only when the returned status is
            // "received_short".
            Status = done!.Status == "received_short"
                ? $"{done.Number} counted in as {done.ReceiptNumber}; Rs {done.ShortValue:#,##0.00} short, written off as a loss in transit."
                : $"{done.Number} counted in as {done.ReceiptNumber}.";
        }
    }
}
