using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Manager ▸ Settings ▸ Label Sticker. The store server's product label
/// layouts — a sheet layout prints several stickers per sheet, a roll layout
/// one sticker at a time; one of them is the default.
/// </summary>
public sealed partial class LabelSettingsViewModel : ObservableObject
{
    public ObservableCollection<LabelLayoutRow> Layouts { get; } = [];

    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>The version saved or last loaded, sent back with every save.</summary>
    private int _version;

    /// <summary>The settings last loaded or saved.</summary>
    public LabelSettingsDto Current { get; private set; } = LabelSettingsDto.Default;

    public LabelSettingsViewModel(
        StoreApi api,
        Session session,
        PrinterSettingsViewModel printers,
        Action<string, ToastKind, string> notify,
        Func<DialogViewModel, Task<bool>>? showDialog = null)
    {
        _api = api;
        _session = session;
        _notify = notify;
        _showDialog = showDialog;
        Printers = printers;
        Fill(session.Store?.Labels ?? LabelSettingsDto.Default);
    }

    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly Action<string, ToastKind, string> _notify;
    private readonly Func<DialogViewModel, Task<bool>>? _showDialog;

    /// <summary>The name printed on a sticker: the receipt header, else the business name.</summary>
    public string ShopName
    {
        get
        {
            var header = _session.Store?.ReceiptHeader;
            return string.IsNullOrEmpty(header)
                ? _session.Store?.BusinessName ?? string.Empty
                : header.Trim();
        }
    }

    /// <summary>
    /// The Design ▸ button on a layout: the sticker designer over that layout,
    /// whose Save saves every layout quietly. Cancelling (or a dialog the host
    /// never offers) rolls the sketch back, so an open Settings screen never
    /// shows a layout the store server was not sent.
    /// </summary>
    [RelayCommand]
    private async Task DesignAsync(LabelLayoutRow? row)
    {
        if (row is null || _showDialog is null) return;

        var designed = row.Peek();
        if (designed is null || row.ToDto() is null)
        {
            Error = "Enter the label's size in mm before designing it.";
            return;
        }

        Error = null;
        var before = row.Elements;
        var designer = new LabelDesignerViewModel(
            row,
            designed,
            _api,
            ShopName,
            save: async () => (await SaveLayoutsAsync(quiet: true))
                ? null
                : Error ?? "Nothing was saved.",
            canSave: CanSave);

        designer.RenderNowAsync();

        if (await _showDialog(designer))
            _notify("Label design saved. Every PC prints it from now on.", ToastKind.Success, null!);
        else if (Layouts.Contains(row))
            row.Elements = before;

        await row.RefreshPreviewAsync(ShopName);
    }

    /// <summary>Draw every card's sticker.</summary>
    public async Task RefreshPreviewsAsync()
    {
        foreach (var row in Layouts.ToList())
            await row.RefreshPreviewAsync(ShopName);
    }

    /// <summary>Where a design's test page goes — the label configuration's printers.</summary>
    public PrinterSettingsViewModel Printers { get; }

    /// <summary>Store-wide configuration needs <c>store.configure</c>.</summary>
    public bool CanConfigure => _session.Can("store.configure");

    /// <summary>This store server offers label layouts at all — <c>Session.Store.Labels</c>
    /// is absent otherwise.</summary>
    public bool Supported => _session.Store?.Labels is not null;

    /// <summary>Whether the Save button should be enabled — needs both the
    /// permission (above) and a server that understands the config.</summary>
    public bool CanSave => CanConfigure && Supported;

    /// <summary>Run each time the Settings screen activates: refreshes the
    /// printers, reloads the layouts when they can be saved, then redraws the
    /// previews.</summary>
    public async Task ActivateAsync()
    {
        Printers.Refresh();

        if (CanSave)
        {
            try
            {
                Fill(await _api.LabelSettingsAsync());
            }
            catch (ApiException failure)
            {
                _notify(failure.Message, failure.Status >= 500 ? ToastKind.Error : ToastKind.Warning, failure.Code);
            }
            catch (StoreUnreachableException)
            {
                _notify("The store server is not answering. The label layouts shown are the last it sent.", ToastKind.Warning, null!);
            }
        }

        await RefreshPreviewsAsync();
    }

    [RelayCommand]
    private void AddSheet() => Add(new LabelLayoutDto(string.Empty, string.Empty, "sheet", 70, 37, 3, 8, 0, 0, true, false, true, true, "auto", null));

    [RelayCommand]
    private void AddRoll() => Add(new LabelLayoutDto(string.Empty, string.Empty, "roll", 50, 30, 1, 1, 0, 0, true, false, true, true, "auto", null));

    private void Add(LabelLayoutDto layout)
    {
        if (Layouts.Count >= 20)
        {
            Error = $"Keep at most {20} label layouts.";
            return;
        }
        // The first layout becomes the default — there is always one.
        Layouts.Add(new LabelLayoutRow(layout, isDefault: Layouts.Count == 0, MadeDefault));
    }

    [RelayCommand]
    private void Remove(LabelLayoutRow? row)
    {
        if (row is null) return;
        if (Layouts.Count <= 1) { Error = "Keep at least one label layout."; return; }
        Layouts.Remove(row);
        if (row.IsDefault) Layouts[0].IsDefault = true;
    }

    /// <summary>Radios across the cards: ticking one clears the rest.</summary>
    private void MadeDefault(LabelLayoutRow chosen)
    {
        foreach (var other in Layouts.Where(l => !ReferenceEquals(l, chosen)))
            other.IsDefault = false;
    }

    [RelayCommand]
    private Task SaveAsync() => SaveLayoutsAsync(quiet: false);

    /// <summary>
    /// Save every card; <paramref name="quiet"/> for the designer's own save,
    /// which shows its own toast.
    /// </summary>
    public async Task<bool> SaveLayoutsAsync(bool quiet)
    {
        Error = null;

        var dtos = new List<LabelLayoutDto>();
        var validated = true;
        foreach (var row in Layouts)
        {
            // A new layout's id derives from its name once, on first save — then
            // stays, so the default-layout reference holds across renaming.
            if (string.IsNullOrEmpty(row.Id))
                row.Id = NewId(row.Name, Layouts.Select(l => l.Id).Where(id => !string.IsNullOrEmpty(id)).ToList());

            var dto = row.ToDto();
            if (dto is not null) dtos.Add(dto);
            else validated = false;
        }
        if (!validated)
        {
            Error = "Please correct the highlighted fields. Nothing was saved.";
            return false;
        }

        var chosen = Layouts.FirstOrDefault(l => l.IsDefault) ?? Layouts.FirstOrDefault();
        try
        {
            IsBusy = true;
            var saved = await _api.SaveLabelSettingsAsync(new SaveLabelSettingsRequest(dtos, chosen?.Id ?? string.Empty, _version));
            Fill(saved);
            _session.Store = _session.Store! with { Labels = saved };
            Printers.LayoutsChanged();
            if (!quiet) _notify("Label layouts saved. Every PC's label dialog uses them from now on.", ToastKind.Success, null!);
            // Re-render so the sketches show what the store server now holds.
            _ = RefreshPreviewsAsync();
            return true;
        }
        catch (ApiException failure) when (failure.Code == "validation.failed"
                                            && failure.Error.Details.Count > 0)
        {
            // `layouts.3.gap_mm: ...` lands under card 3; any other key goes to
            // the banner.
            var byCard = new Dictionary<int, Dictionary<string, string>>();
            foreach (var (key, value) in failure.Error.Details)
            {
                var match = LayoutField.Match(key);
                if (match.Success)
                {
                    var card = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (!byCard.TryGetValue(card, out var fields))
                        byCard[card] = fields = [];
                    fields[match.Groups[2].Value] = value?.ToString() ?? string.Empty;
                }
                else
                {
                    Error = value?.ToString();
                }
            }
            foreach (var (card, fields) in byCard.Where(p => p.Key < Layouts.Count))
                Layouts[card].Errors = new ErrorBag(fields);

            Error ??= "Please correct the highlighted fields. Nothing was saved.";
            return false;
        }
        catch (ApiException failure)
        {
            Error = failure.Message;
            return false;
        }
        catch (StoreUnreachableException)
        {
            Error = "The store server is not answering. Nothing was saved.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static readonly Regex LayoutField = new(@"^layouts\.(\d+)\.([\w.]+)$", RegexOptions.CultureInvariant);

    /// <summary>An id from a layout name: lower-case letters and digits, every
    /// other character folded into single hyphens, at most 34 characters,
    /// "layout" when nothing is left, and a -2, -3 … suffix until it is not
    /// taken.</summary>
    public static string NewId(string? name, IReadOnlyCollection<string> taken)
    {
        var ascii = new string((name ?? string.Empty).Trim().ToLowerInvariant()
            .Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '-').ToArray());
        ascii = Regex.Replace(ascii, "-+", "-").Trim('-');
        if (ascii.Length == 0) ascii = "layout";
        ascii = ascii.Length > 34 ? ascii[..34].Trim('-') : ascii;

        var candidate = ascii;
        var suffix = 2;
        while (taken.Contains(candidate))
        {
            candidate = $"{ascii}-{suffix}";
            suffix++;
        }
        return candidate;
    }

    private void Fill(LabelSettingsDto settings)
    {
        Current = settings;
        _version = settings.Version;
        Layouts.Clear();
        foreach (var layout in settings.Layouts)
            Layouts.Add(new LabelLayoutRow(layout, isDefault: layout.Id == settings.DefaultLayout.Id, MadeDefault));
        Error = null;
    }
}

/// <summary>An expandable card on the settings screen holding a titled list
/// of sections.</summary>
public sealed partial class SettingsGroup : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Chevron))]
    private bool _isExpanded;

    private Action<SettingsGroup> _toggled = null!;

    /// <summary>The chevron beside the header: down while expanded, right
    /// while collapsed.</summary>
    public string Chevron => IsExpanded ? "bi-chevron-down" : "bi-chevron-right";

    public string Title { get; }
    public IReadOnlyList<SettingsSection> Sections { get; }

    /// <summary>The card's header once collapsed: the sections' labels,
    /// comma-separated.</summary>
    public string Summary => string.Join(", ", Sections.Select(section => section.Label));

    public SettingsGroup(string title, IReadOnlyList<SettingsSection> sections, Action<SettingsGroup> toggled)
    {
        Title = title;
        Sections = sections;
        _toggled = toggled;
        _isExpanded = true; // Assigned directly — the ObservablePropertyAttribute's
                            // generated setter raises INotifyPropertyChanged, which
                            // nothing is subscribed to during construction.
    }

    /// <summary>Whether the user opened the card by clicking its header.</summary>
    public bool OpenedByHand { get; set; }

    [RelayCommand]
    private void Toggle() => _toggled(this);
}

/// <summary>The result of one section's "print test page" button, shown under
/// that section's controls.</summary>
public sealed record PrintTestResult(bool Sent, string Message)
{
    public string Tone => Sent ? "success" : "danger";
    public string Icon => Sent ? "bi-check-circle" : "bi-exclamation-triangle";
}
