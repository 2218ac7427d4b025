/*
 * Drives the stock count dialog: LoadAsync fills Counts and picks a Selected count, whose change
 * fetches the full sheet and hands it to Show, which rebuilds Rows and raises the derived
 * properties. Save, post and cancel act only on a sheet whose status is "counting", and each
 * reloads or re-shows the server's reply on success. Posting first saves any pending edits, so
 * unsaved shelf figures are not lost.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Stock counts: opening a count, entering what the shelf shows, and posting or cancelling it.
/// </summary>
public sealed partial class StockCountDialogViewModel : DialogViewModel
{
    private StoreApi _api;
    /// <summary>
    /// Created once per dialog, so every post request sent from this dialog carries the same value.
    /// </summary>
    private readonly Guid _postCommand;

    [ObservableProperty] private StockCountDto? _selected;
    [ObservableProperty] private StockCountDto? _sheet;
    [ObservableProperty] private string _newName;
    [ObservableProperty] private string _newQuery;
    [ObservableProperty] private string _reason;
    [ObservableProperty] private string _filter;

    public StockCountDialogViewModel(StoreApi api)
    {
        _api = api;
        _postCommand = Guid.NewGuid();
        Counts = new ObservableCollection<StockCountDto>();
        Rows = new ObservableCollection<CountRow>();
        _newName = string.Empty;
        _newQuery = string.Empty;
        _reason = string.Empty;
        _filter = string.Empty;
    }

    public override string Title => "Stock counts";

    public override double Width => 1040d;

    public ObservableCollection<StockCountDto> Counts { get; }

    public ObservableCollection<CountRow> Rows { get; }

    /// <summary>
    /// Sheet changes do not raise this automatically, so Show notifies it by hand.
    /// </summary>
    public bool IsCounting => Sheet?.Status == "counting";

    /// <summary>Set once a count has been posted from this dialog.</summary>
    public bool Posted { get; private set; }

    /// <summary>The lines of the open sheet, narrowed by the filter on description or SKU.</summary>
    public IEnumerable<CountRow> Visible => string.IsNullOrWhiteSpace(Filter)
        ? Rows
        : Rows.Where(r => r.Line.Description.Contains(Filter, StringComparison.OrdinalIgnoreCase)
                          || r.Line.Sku.Contains(Filter, StringComparison.OrdinalIgnoreCase));

    public string SheetSummary
    {
        get
        {
            if (Sheet is null)
            {
                return string.Empty;
            }

            // A posted sheet reports its money result, while an open one reports progress such as
            // "12 of 40 counted".
            if (Sheet.Status == "posted")
            {
                return $"Posted {Sheet.PostedAtUtc?.ToLocalTime():dd-MM-yyyy}: {Sheet.WithVariance} difference(s); found Rs {Sheet.GainValue:#,##0.00}, missing Rs {Sheet.LossValue:#,##0.00}.";
            }

            return $"{Sheet.Counted} of {Sheet.Lines} counted; {Sheet.WithVariance} differ from the records so far. Only counted lines are posted.";
        }
    }

    /// <summary>Reads every count and selects the one asked for, else the open one, else the newest.</summary>
    public async Task LoadAsync(Guid? select = null)
    {
        await TryAsync(async () =>
        {
            Counts.Clear();
            foreach (StockCountDto count in await _api.StockCountsAsync())
            {
                Counts.Add(count);
            }

            // With no id asked for, the first test matches nothing, so an open count wins over the
            // newest.
            Selected = Counts.FirstOrDefault(c => c.Id == select)
                       ?? Counts.FirstOrDefault(c => c.Status == "counting")
                       ?? Counts.FirstOrDefault();
        });
    }

    private void Show(StockCountDto sheet)
    {
        Sheet = sheet;
        Rows.Clear();
        foreach (StockCountLineDto line in sheet.Items)
        {
            Rows.Add(new CountRow(line));
        }

        // Visible, IsCounting and SheetSummary are computed from Sheet and Rows and need explicit
        // notification after the rows are rebuilt.
        OnPropertyChanged(nameof(Visible));
        OnPropertyChanged(nameof(IsCounting));
        OnPropertyChanged(nameof(SheetSummary));
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        StockCountDto? created = null;
        if (await TryAsync(async () =>
            {
                created = await _api.CreateStockCountAsync(new CreateStockCountRequest(
                    NewName,
                    string.IsNullOrWhiteSpace(NewQuery) ? null : NewQuery.Trim(),
                    null,
                    null));
            }) && created is not null)
        {
            NewName = NewQuery = string.Empty;
            await LoadAsync(created.Id);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        StockCountDto? sheet = Sheet;
        if (sheet is null || sheet.Status != "counting")
        {
            return;
        }

        List<StockCountEntry> entries = new();
        // Only edited rows are sent; an emptied field becomes a null entry, and a non-negative
        // number such as "12.5" becomes 12.5.
        foreach (CountRow row in Rows.Where(r => r.Changed))
        {
            if (string.IsNullOrWhiteSpace(row.Counted))
            {
                entries.Add(row.Entry(null, null));
                continue;
            }

            if (Parse.Decimal(row.Counted) is decimal counted && counted >= 0m)
            {
                entries.Add(row.Entry(counted, null));
                continue;
            }

            // One bad value such as "-1" or "abc" stops the whole save, so nothing is sent.
            Error = $"'{row.Line.Description}': enter a number of {row.Line.BaseUnitCode}, or leave it empty.";
            return;
        }

        if (entries.Count == 0)
        {
            return;
        }

        StockCountDto? saved = null;
        if (await TryAsync(async () =>
            {
                // The sheet's Version goes with the entries, and the reply replaces the shown
                // sheet on success.
                saved = await _api.RecordStockCountAsync(sheet.Id, new RecordStockCountRequest(entries, sheet.Version, null));
            }) && saved is not null)
        {
            Show(saved);
        }
    }

    [RelayCommand]
    private async Task PostAsync()
    {
        StockCountDto? sheet = Sheet;
        if (sheet is null || sheet.Status != "counting")
        {
            return;
        }

        if (Rows.Any(r => r.Changed))
        {
            // Pending edits are saved first, and a validation message left in Error stops the
            // post.
            await SaveAsync();
            if (Error is not null)
            {
                return;
            }
        }

        StockCountDto? posted = null;
        if (await TryAsync(async () =>
            {
                posted = await _api.PostStockCountAsync(sheet.Id, new PostStockCountRequest(_postCommand, Reason));
            }) && posted is not null)
        {
            Posted = true;
            // Reloading with the posted id keeps the just-posted sheet selected.
            await LoadAsync(posted.Id);
        }
    }

    [RelayCommand]
    private async Task CancelCountAsync()
    {
        StockCountDto? sheet = Sheet;
        bool cancelled = sheet is not null && sheet.Status == "counting";
        if (cancelled)
        {
            cancelled = await TryAsync(() => _api.CancelStockCountAsync(sheet!.Id));
        }

        if (cancelled)
        {
            // No id is passed, so the list falls back to another open count or the newest.
            await LoadAsync();
        }
    }

    [RelayCommand]
    private void Done() => Complete();

    partial void OnSelectedChanged(StockCountDto? value)
    {
        if (value is not null)
        {
            // The list item is replaced by the full sheet with its lines; the call is not awaited.
            _ = TryAsync(async () => Show(await _api.StockCountAsync(value.Id)));
        }
    }

    partial void OnFilterChanged(string value) => OnPropertyChanged(nameof(Visible));
}
