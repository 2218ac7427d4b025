using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Settings ▸ Billing scales: the store's billing scales and the controls a cashier needs to run one. After an
/// action it shows the exchange and the scale's own answer. A simulator can be sent a test sale. Putting PriveLio in
/// charge of a scale asks first.
/// </summary>
public sealed partial class BillingScalesViewModel : ObservableObject
{
    /// <summary>The one fact the UI must always say out loud: the scale prints English only.</summary>
    public const string UrduNote =
        "The scale prints item names in English only: it cannot print Urdu. PriveLio sends each item's English name (Urdu "
        + "letters are left out); the key sheet shows both.";

    /// <summary>The licensing fact the UI must always say out loud.</summary>
    public const string LicenceNote =
        "A billing scale bills, so it uses one of your plan's counters (tills). Give each scale a counter of its own: its "
        + "sales, shifts and cash are that counter's.";

    private readonly StoreApi _api;
    private readonly Action<string, ToastKind, string?> _notify;
    private readonly Func<DialogViewModel, Task<bool>>? _showDialog;

    public BillingScalesViewModel(
        StoreApi api, Action<string, ToastKind, string?> notify, Func<DialogViewModel, Task<bool>>? showDialog)
    {
        _api = api;
        _notify = notify;
        _showDialog = showDialog;
        Scales = new ObservableCollection<BillingScaleRow>();
        SimulatedPlu = "1";
        SimulatedWeight = "500";
    }

    /// <summary>
    /// The warning shown before PriveLio takes charge: what will now happen, and the exact handover rule that keeps
    /// every sale posted exactly once. Kept next to its caller (and exposed for its test) so the two cannot drift.
    /// </summary>
    public static ConfirmDialogViewModel TakeOverQuestion(string name, string collectEvery) =>
        new(
            "Put PriveLio in charge of " + name + "?",
            "From now on the store PC sends the scale PriveLio's items and prices (and its keys, once they are set under "
            + "Scale keys), sets its clock, and every " + collectEvery
            + " minute(s) collects its sales, posts them as bills and clears them from the scale. Any sale still in the "
            + "scale's memory from before now is kept apart and never posted: if the shop's other software (TMA) counts "
            + "those sales, collect them with it first. From now on do not collect sales or send items with the other "
            + "software, or a sale may be missed or counted twice.",
            "Put PriveLio in charge");

    /// <summary>Every billing scale.</summary>
    public ObservableCollection<BillingScaleRow> Scales { get; }

    /// <summary>The server's error when the list could not be loaded.</summary>
    [ObservableProperty] private string? _error;

    /// <summary>Whether the list has been loaded yet.</summary>
    [ObservableProperty] private bool _loaded;

    /// <summary>Whether an action is running (the buttons wait for the scale's answer).</summary>
    [ObservableProperty] private bool _busy;

    /// <summary>The last action's result, shown under the list until the next one.</summary>
    [ObservableProperty] private BillingScaleResult? _result;

    /// <summary>The simulator's PLU box.</summary>
    [ObservableProperty] private string _simulatedPlu;

    /// <summary>The simulator's weight box (grams, or the count for a per-piece unit).</summary>
    [ObservableProperty] private string _simulatedWeight;

    /// <summary>(Re)load the list; the server's error, if there is one, is shown instead.</summary>
    public async Task LoadAsync()
    {
        try
        {
            Fill(await _api.BillingScalesAsync());
            Error = null;
        }
        catch (ApiException e)
        {
            Error = e.Message;
        }
        catch (StoreUnreachableException)
        {
            Error = "The store server is not answering, so the billing scales cannot be shown.";
        }
    }

    /// <summary>Fill the list from a server answer (the seam a test exercises).</summary>
    public void Fill(IEnumerable<BillingScaleDto> scales)
    {
        Scales.Clear();
        foreach (var scale in scales)
        {
            Scales.Add(new BillingScaleRow(scale));
        }

        Loaded = true;
    }

    [RelayCommand]
    private Task ReloadAsync() => LoadAsync();

    [RelayCommand]
    private async Task AddAsync()
    {
        // The counters a scale can bill.
        var counters = await CountersAsync();
        if (counters is null || _showDialog is null)
        {
            return;
        }

        var editor = new BillingScaleEditorViewModel(_api, null, counters, BillingScaleModels.All) { ShowDialog = _showDialog };
        await editor.LoadPortsAsync();
        if (await _showDialog(editor) && editor.Saved is { } saved)
        {
            _notify(
                $"{saved.Name} added, switched off: PriveLio changes nothing on it yet. Next: Test connection, give the "
                + "items their PLUs, then put PriveLio in charge.",
                ToastKind.Success,
                null);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task EditAsync(BillingScaleRow? row)
    {
        if (row is null || await CountersAsync() is not { } counters || _showDialog is null)
        {
            return;
        }

        var editor = new BillingScaleEditorViewModel(_api, row.Dto, counters, BillingScaleModels.All) { ShowDialog = _showDialog };
        await editor.LoadPortsAsync();
        if (await _showDialog(editor) && editor.Saved is { } saved)
        {
            _notify(
                saved.Active && !row.Dto.Active ? $"PriveLio is in charge of {saved.Name} now." : $"{saved.Name} saved.",
                ToastKind.Success,
                null);
            Replace(saved);
        }
    }

    [RelayCommand]
    private async Task TakeChargeAsync(BillingScaleRow? row)
    {
        if (row is null || !row.IsOff || _showDialog is null)
        {
            return;
        }

        // Until now the other software owned this scale; from now on sales and items run through PriveLio, and any
        // sale it was still holding is kept aside and never posted. The wording of this warning is the handover rule
        // that keeps every sale counted exactly once.
        if (!await _showDialog(
                TakeOverQuestion(
                    row.Dto.Name,
                    row.Dto.CollectEveryMinutes.ToString(CultureInfo.InvariantCulture))))
        {
            return;
        }

        try
        {
            var taken = await _api.SaveBillingScaleAsync(row.Dto.Id, SaveBillingScaleRequest.Of(row.Dto) with { Active = true });
            Replace(taken);
            _notify($"PriveLio is in charge of {taken.Name} now: its items, clock and sales are the store PC's to handle.", ToastKind.Success, null);
        }
        catch (ApiException e)
        {
            _notify(e.Message, ToastKind.Warning, null);
        }
        catch (StoreUnreachableException)
        {
            _notify("The store server is not answering. Nothing was changed.", ToastKind.Error, null);
        }
    }

    private async Task<List<CounterDetailDto>?> CountersAsync()
    {
        try
        {
            return await _api.CountersAsync();
        }
        catch (ApiException e)
        {
            _notify(e.Message, ToastKind.Error, null);
            return null;
        }
        catch (StoreUnreachableException)
        {
            _notify("The store server is not answering.", ToastKind.Error, null);
            return null;
        }
    }

    [RelayCommand]
    private Task TestAsync(BillingScaleRow? row) => ActAsync(row, "test", "Test connection");

    [RelayCommand]
    private Task SendItemsAsync(BillingScaleRow? row) => ActAsync(row, "send-items", "Send all items now");

    [RelayCommand]
    private Task ClearItemsAsync(BillingScaleRow? row) => ActAsync(row, "clear-items", "Clear the scale's items and send all again");

    [RelayCommand]
    private Task SendKeysAsync(BillingScaleRow? row) => ActAsync(row, "send-keys", "Send keys now");

    [RelayCommand]
    private Task SetClockAsync(BillingScaleRow? row) => ActAsync(row, "set-clock", "Set clock");

    [RelayCommand]
    private Task CollectAsync(BillingScaleRow? row) => ActAsync(row, "collect", "Collect sales now");

    private async Task ActAsync(BillingScaleRow? row, string action, string title)
    {
        if (row is null)
        {
            return;
        }

        Busy = true;
        try
        {
            var answer = await _api.BillingScaleActionAsync(row.Dto.Id, action);
            Result = new BillingScaleResult($"{title} · {row.Dto.Name}", answer.Ok, answer.Message, answer.Exchanges, [], null);

            // The row's status and counters follow the scale's new state.
            Replace(answer.Scale);
            _notify(answer.Message, answer.Ok ? ToastKind.Success : ToastKind.Warning, null);
        }
        catch (ApiException e)
        {
            Result = new BillingScaleResult($"{title} · {row.Dto.Name}", false, e.Message, [], [], null);
        }
        catch (StoreUnreachableException)
        {
            _notify("The store server is not answering. Nothing was sent to the scale.", ToastKind.Error, null);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task ReadOneAsync(BillingScaleRow? row)
    {
        if (row is null)
        {
            return;
        }

        Busy = true;
        try
        {
            var answer = await _api.ReadOneScaleRecordAsync(row.Dto.Id);
            Result = new BillingScaleResult(
                $"Read one record to check · {row.Dto.Name}",
                answer.Ok,
                answer.Message,
                answer.Exchanges,
                answer.Fields,
                answer.Raw);
        }
        catch (ApiException e)
        {
            Result = new BillingScaleResult($"Read one record to check · {row.Dto.Name}", false, e.Message, [], [], null);
        }
        catch (StoreUnreachableException)
        {
            _notify("The store server is not answering.", ToastKind.Error, null);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task KeysAsync(BillingScaleRow? row)
    {
        if (row is null || _showDialog is null)
        {
            return;
        }

        var dialog = new BillingScaleKeysViewModel(_api, row.Dto, _notify, null);
        await dialog.LoadAsync();
        await _showDialog(dialog);

        // Keys may have changed (and been sent): refresh the list so the row's counts are current.
        await LoadAsync();
    }

    [RelayCommand]
    private Task ReviewAsync(BillingScaleRow? row) => RecordsAsync(row, "review");

    [RelayCommand]
    private Task DifferencesAsync(BillingScaleRow? row) => RecordsAsync(row, "differences");

    private async Task RecordsAsync(BillingScaleRow? row, string filter)
    {
        if (row is null || _showDialog is null)
        {
            return;
        }

        var dialog = new BillingScaleRecordsViewModel(_api, row.Dto, filter) { ShowDialog = _showDialog };
        await dialog.LoadAsync();
        await _showDialog(dialog);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SimulateSaleAsync(BillingScaleRow? row)
    {
        if (row is null || !row.IsSimulator)
        {
            return;
        }

        if (!int.TryParse(SimulatedPlu.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var plu)
            || !long.TryParse(SimulatedWeight.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var weight)
            || weight <= 0)
        {
            _notify("Type the PLU and the weight in grams (or the count), as whole numbers.", ToastKind.Warning, null);
            return;
        }

        try
        {
            var answer = await _api.SimulatorSaleAsync(row.Dto.Id, new SimulatorSaleRequest(plu, weight, false, 0));
            _notify(answer.Message, ToastKind.Info, null);
        }
        catch (ApiException e)
        {
            _notify(e.Message, ToastKind.Warning, null);
        }
        catch (StoreUnreachableException)
        {
            _notify("The store server is not answering.", ToastKind.Error, null);
        }
    }

    /// <summary>Put a changed (or new) scale into the list, in place if it was there.</summary>
    private void Replace(BillingScaleDto scale)
    {
        for (var i = 0; i < Scales.Count; i++)
        {
            if (Scales[i].Dto.Id == scale.Id)
            {
                Scales[i] = new BillingScaleRow(scale);
                return;
            }
        }

        Scales.Add(new BillingScaleRow(scale));
    }
}
