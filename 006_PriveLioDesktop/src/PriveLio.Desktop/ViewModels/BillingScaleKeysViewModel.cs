/*
 * Loads a scale's key layout from the store API into observable key cells, lets the user select a
 * cell and assign item search results to it, and saves, fills or sends the layout back through the
 * same API. Every server reply passes through Fill, which rebuilds all cells and resets the
 * version, shop name, Dirty flag and status text, so save and fill requests carry the version from
 * the last reply. Sending saves first when there are unsaved edits. The key sheet is built from
 * the on-screen cells and written as a PDF through an injected saver or a save dialog.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;
using Microsoft.Win32;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The Scale keys dialog: puts items on the scale's keys, saves and sends them,
/// and makes the key sheet behind one button.
/// </summary>
public sealed partial class BillingScaleKeysViewModel : DialogViewModel
{
    private readonly StoreApi api;
    private readonly BillingScaleDto scale;
    private readonly Action<string, ToastKind, string?> notify;
    /// <summary>
    /// Optional PDF saver taking the bytes and a suggested file name and returning whether it wrote
    /// the file; when null, KeySheet uses SaveWithDialog.
    /// </summary>
    private readonly Func<byte[], string, bool>? saveFile;
    /// <summary>
    /// Set only by Fill from the last server reply and sent back with every save and fill request.
    /// </summary>
    private int _version;
    private string? _shopName;

    public BillingScaleKeysViewModel(
        StoreApi api,
        BillingScaleDto scale,
        Action<string, ToastKind, string?> notify,
        Func<byte[], string, bool>? saveFile = null)
    {
        this.api = api;
        this.scale = scale;
        this.notify = notify;
        this.saveFile = saveFile;
    }

    public override string Title => $"Scale keys · {scale.Name}";
    public override double Width => 1060;

    /// <summary>The scale's keys, in the order the service gives them.</summary>
    public ObservableCollection<BillingScaleKeyCell> Keys { get; } = new();
    /// <summary>The search result that can go on the selected key.</summary>
    public ObservableCollection<BillingScaleItemDto> Items { get; } = new();

    [ObservableProperty] private int _columns = 12;
    [ObservableProperty] private BillingScaleKeyCell? _selected;
    [ObservableProperty] private string _search = string.Empty;  // never null
    [ObservableProperty] private bool _dirty;
    [ObservableProperty] private string? _status;

    public int KeyCount => Keys.Count;
    public int FlaggedCount => Keys.Count(k => k.IsFlagged);

    public async Task LoadAsync()
    {
        // The load's result is not checked, so the item search below runs after the load call
        // either way.
        await TryAsync(async () => Fill(await api.BillingScaleKeysAsync(scale.Id)));
        await SearchAsync();
    }

    public void Fill(BillingScaleKeysDto k)
    {
        _version = k.Version;
        _shopName = k.ShopName;
        // Clamped so the grid never gets zero columns: a reply with KeyColumns 0 gives 1.
        Columns = Math.Max(1, k.KeyColumns);
        Keys.Clear();
        foreach (var key in k.Keys)
            Keys.Add(new BillingScaleKeyCell(key));
        // With no keys in the reply, Selected becomes null and the key commands do nothing.
        Selected = Keys.FirstOrDefault();
        if (Selected is not null)
            Selected.IsSelected = true;
        Dirty = false;
        // Unconfirmed layouts get only the suggestion text; confirmed ones get waiting, not sent,
        // or sent-since text, plus the flagged count when above zero.
        Status = k.ConfirmedAtUtc is null
            ? "Not set in PriveLio yet: the scale keeps its own keys. " +
              "The keys below are only a suggestion; Save keys (or fill them) and the store PC sends them."
            : (k.Waiting ? "Changes wait to be sent to the scale."
               : k.SentAtUtc is null ? "Not sent to the scale yet."
               : $"On the scale since {BillingScaleRow.When(k.SentAtUtc)}.") +
              (FlaggedCount > 0 ? $" {FlaggedCount} key(s) flagged: sent empty (0000)." : string.Empty);
        // Both counts are computed properties that the collection does not announce, so they are
        // raised by hand after the rebuild.
        OnPropertyChanged(nameof(KeyCount));
        OnPropertyChanged(nameof(FlaggedCount));
    }

    [RelayCommand]
    private void Select(BillingScaleKeyCell? cell)
    {
        if (cell is null)
            return;
        // Clearing the old cell first keeps at most one cell marked IsSelected.
        if (Selected is not null)
            Selected.IsSelected = false;
        Selected = cell;
        cell.IsSelected = true;
    }

    [RelayCommand]
    private Task SearchAsync() => TryAsync(async () =>
    {
        // Search is never null, so Trim is safe; an empty search is sent as an empty string.
        var hits = await api.BillingScaleItemsAsync(scale.Id, Search.Trim());
        Items.Clear();
        foreach (var hit in hits)
            Items.Add(hit);
    });

    [RelayCommand]
    private void Assign(BillingScaleItemDto? item)
    {
        if (item is null || Selected is null)
            return;
        // Only items with status "blocked" get a note, which is their problem text plus the
        // empty-key remark; other items carry null.
        Selected.Set(new BillingScaleKeyDto(
            Selected.Key,
            item.ProductId,
            item.Plu,
            item.Name,
            item.UrduName,
            item.Price,
            item.UnitCode,
            item.Status == "blocked" ? item.Problem + " The key is sent empty." : null));
        Dirty = true;
        // On to the next cell, so a whole department can be filled search-after-search.
        var i = Keys.IndexOf(Selected) + 1;
        // On the last cell the next index equals Count, so the selection stays put: with 12 keys
        // and index 11 selected, i is 12 and key 11 stays selected.
        Select(i < Keys.Count ? Keys[i] : Selected);
        // A blocked item may add a flagged key, so the count is refreshed.
        OnPropertyChanged(nameof(FlaggedCount));
    }

    [RelayCommand]
    private void ClearKey()
    {
        if (Selected is null)
            return;
        // Keeps the key number and nulls every other field, so ToRequest leaves the cell out.
        Selected.Set(new BillingScaleKeyDto(Selected.Key, null, null, null, null, null, null, null));
        Dirty = true;
        OnPropertyChanged(nameof(FlaggedCount));
    }

    public SaveBillingScaleKeysRequest ToRequest()
    {
        // Only non-empty cells are sent, each as key number and product id, so cleared keys drop
        // out of the saved layout.
        var keys = Keys.Where(k => !k.IsEmpty)
            .Select(k => new BillingScaleKeyInput(k.Key, k.ProductId))
            .ToList();
        return new SaveBillingScaleKeysRequest(keys, _version);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (await TryAsync(async () =>
        {
            Fill(await api.SaveBillingScaleKeysAsync(scale.Id, ToRequest()));
        }))
        {
            notify("Scale keys saved. The store PC sends them to the scale.", ToastKind.Success, null);
        }
    }

    [RelayCommand]
    private async Task FillAsync(string? how)
    {
        if (await TryAsync(async () =>
        {
            var filled = await api.FillBillingScaleKeysAsync(
                scale.Id, new FillBillingScaleKeysRequest(how ?? "order", _version));
            Fill(filled);
        }))
        {
            notify(how == "best_sellers"
                ? "Keys filled by best sellers and saved."
                : "Keys filled in PLU order and saved.",
                ToastKind.Success, null);
        }
    }

    /// <summary>Saves unsaved changes first, then sends.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        // Only a dirty layout is saved first; if that save fails, nothing is sent.
        if (Dirty && !await TryAsync(async () => Fill(await api.SaveBillingScaleKeysAsync(scale.Id, ToRequest()))))
            return;
        await TryAsync(async () =>
        {
            var result = await api.BillingScaleActionAsync(scale.Id, "send-keys");
            // The server message becomes the status whether the send worked or not; only the toast
            // kind follows Ok.
            Status = result.Message;
            notify(result.Message, result.Ok ? ToastKind.Success : ToastKind.Error, null);
        });
    }

    /// <summary>The printable sheet makes exactly what is on screen, Dirty included.</summary>
    public BillingScaleKeysDto Sheet() => new(
        scale.Id, scale.Name, Keys.Count, Columns,
        Keys.Select(k => k.ToDto()).ToList(),
        _version, null, Dirty, _shopName, null, null);

    [RelayCommand]
    private void KeySheet()
    {
        byte[] pdf;
        try
        {
            // Only InvalidOperationException and IOException are shown in Error; other exceptions
            // pass out of the command.
            pdf = Pdf.ScaleKeySheet(Sheet());
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Error = "The key sheet could not be made: " + ex.Message;
            return;
        }

        // Built from the scale number and today's local date in yyyyMMdd form.
        var name = $"scale-keys-{scale.ScaleNo}-{DateTime.Now:yyyyMMdd}.pdf";
        var save = saveFile ?? SaveWithDialog;
        bool saved;
        try
        {
            saved = save(pdf, name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "The key sheet could not be saved: " + ex.Message;
            return;
        }
        // A cancelled or unwritten save returns false, so no toast is shown.
        if (saved)
            notify("Key sheet saved as a PDF. Print it, cut along the lines and put it under the scale's key overlay.",
                ToastKind.Success, null);
    }

    private static bool SaveWithDialog(byte[] pdf, string name)
    {
        var dialog = new SaveFileDialog { FileName = name, Filter = "PDF document|*.pdf" };
        // Cancelling the dialog returns false without writing anything.
        if (dialog.ShowDialog() is not true)
            return false;
        File.WriteAllBytes(dialog.FileName, pdf);
        return true;
    }

    [RelayCommand]
    private void Close() => Complete();
}
