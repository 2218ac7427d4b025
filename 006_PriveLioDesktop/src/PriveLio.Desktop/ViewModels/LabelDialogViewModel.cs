using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Prints barcode labels for the chosen items. Staff search the catalogue and set the
/// copies, then pick a layout and whether it shows the price. The labels go to this
/// PC's label printer, or are saved as a PDF. It can be opened seeded with lines, or
/// opened empty.
/// </summary>
public sealed partial class LabelDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly DevicePrintSettings? _device;
    private readonly Action<string, IReadOnlyList<PrintPage>, string> _print;
    private readonly Func<string, byte[], string, Task> _sendRaw;

    public override string Title => "Print barcode labels";
    public override double Width => 860;

    public ObservableCollection<LabelRow> Lines { get; } = [];
    public ObservableCollection<ProductSummaryDto> Results { get; } = [];
    public ObservableCollection<LabelRefreshRow> Refresh { get; } = [];

    public LabelDialogViewModel(
        StoreApi api,
        IEnumerable<(ProductSummaryDto Product, int Copies)>? start = null,
        LabelSettingsDto? settings = null,
        DevicePrintSettings? device = null,
        Action<string, IReadOnlyList<PrintPage>, string>? print = null,
        Func<string, byte[], string, Task>? sendRaw = null)
    {
        _api = api;
        _device = device;
        _print = print ?? PagePrinter.Print;
        _sendRaw = sendRaw ?? RawLabels.SendAsync;

        // Falls back to the default layouts when no settings were loaded.
        var saved = settings ?? LabelSettingsDto.Default;
        Layouts = saved.Layouts.Select(LayoutOption.From).ToList();
        _layout = Layouts.FirstOrDefault(l => l.Code == saved.DefaultLayout.Id) ?? Layouts[0];
        _showPrice = _layout.Layout?.ShowPrice ?? true;

        foreach (var (product, copies) in start ?? [])
            Lines.Add(new LabelRow(product, copies));
    }

    public IReadOnlyList<LayoutOption> Layouts { get; }

    /// <summary>Whether this PC has a label printer set to send the job to.</summary>
    public bool HasLabelPrinter => _device?.LabelPrinterName is { Length: > 0 };

    /// <summary>The button's caption, saying which printer it will use.</summary>
    public string PrintLabel
    {
        get
        {
            if (!HasLabelPrinter) return "Print";

            var setup = _device!.LabelSetup();
            return setup is null
                ? $"Print on {PrinterName}"
                : $"Print on {PrinterName} ({(setup.Language == "zpl" ? "ZPL" : "TSPL")})";
        }
    }

    /// <summary>The printer name, without the tcp:// prefix a network printer carries.</summary>
    private string PrinterName
    {
        get
        {
            var name = _device?.LabelPrinterName;
            return name is not null && PrinterTarget.IsNetwork(name)
                ? name["tcp://".Length..]
                : _device?.LabelPrinterName ?? string.Empty;
        }
    }

    /// <summary>
    /// The note saying this PC's label calibration is applied, or null when there is none.
    /// </summary>
    public string? CalibrationNote
    {
        get
        {
            var d = _device;
            if (d is null || (d.LabelOffsetXMm == 0 && d.LabelOffsetYMm == 0 && d.LabelGapMm == 0))
                return null;

            var centring = $"{d.LabelOffsetXMm:+0.#;-0.#;0} mm across, {d.LabelOffsetYMm:+0.#;-0.#;0} mm down";
            return $"This PC's calibration is applied: {centring}" +
                (d.LabelGapMm != 0 ? $", {d.LabelGapMm:0.#} mm gap on a roll." : ".");
        }
    }

    /// <summary>Whether <see cref="Outcome"/> says it went to a printer rather than a PDF.</summary>
    public bool Printed { get; private set; }

    public string Outcome => Printed
        ? $"{LabelCount} label(s) sent to {PrinterName}."
        : $"{LabelCount} label(s) saved to {Path.GetFileName(SavedTo)}.";

    public bool HasRefresh => Refresh.Count > 0;

    /// <summary>The button's caption, naming what is out of date.</summary>
    public string RefreshTitle => Refresh.Count == 1
        ? "1 shelf label shows an old price"
        : $"{Refresh.Count} shelf labels show an old price";

    /// <summary>Whether the last print carried the item's price.</summary>
    public bool PrintedWithPrice { get; private set; }

    /// <summary>
    /// Loads the shelf labels that show an old price. Best-effort: when the shop cannot
    /// be reached, none are shown.
    /// </summary>
    public async Task LoadRefreshAsync()
    {
        try
        {
            var dto = await _api.LabelRefreshAsync();

            Refresh.Clear();
            foreach (var r in dto.Rows.OrderBy(r => r.Title, StringComparer.OrdinalIgnoreCase))
                Refresh.Add(new LabelRefreshRow(r));
        }
        catch (Exception e) when (e is ApiException or StoreUnreachableException)
        {
            Refresh.Clear();
        }

        OnPropertyChanged(nameof(HasRefresh));
        OnPropertyChanged(nameof(RefreshTitle));
    }

    [RelayCommand]
    private async Task AddAllRefreshAsync()
    {
        var added = 0;
        await TryAsync(async () =>
        {
            // Fetched once per product: its units say which line each row reprints.
            var products = new Dictionary<Guid, ProductDetailDto>();

            foreach (var r in Refresh.Select(x => x.R))
            {
                if (Lines.Any(l => l.Product.Id == r.ProductId && l.Unit.Id == r.UnitId))
                    continue;

                if (!products.TryGetValue(r.ProductId, out var p))
                    products[r.ProductId] = p = await _api.ProductAsync(r.ProductId);

                // The unit the shelf label is for; skipped when the product no longer has it.
                var unit = p.Units.FirstOrDefault(u => u.Id == r.UnitId);
                if (unit is null) continue;

                var summary = ProductDtos.ToSummary(p, p.Units.Single(u => u.IsBase).RetailPrice);
                Lines.Add(new LabelRow(summary, 1) { Unit = unit });
                added++;
            }
        });

        // A reprinted shelf label carries its new price.
        ShowPrice = true;

        if (added > 0)
            Error = null;
    }

    // ── what is printed ──────────────────────────────────────────

    /// <summary>Whether the chosen layout is a sheet, on which labels already used can be skipped.</summary>
    public bool IsSheet => Layout.Layout?.IsSheet ?? Layout.Code == "a4_3x8";

    public int PerSheet => Layout.Layout?.PerPage ?? 24;

    /// <summary>Where the PDF was written, for the confirmation afterwards.</summary>
    public string? SavedTo { get; private set; }
    public int LabelCount { get; private set; }

    [ObservableProperty]
    private LayoutOption _layout;

    /// <summary>How many labels are already used on the first sheet, so a partly used sheet is not wasted.</summary>
    [ObservableProperty]
    private string _skip = "0";

    [ObservableProperty]
    private string _query = string.Empty;

    /// <summary>
    /// The day every label is stamped with, as the shopkeeper types it.
    /// </summary>
    [ObservableProperty]
    private string _packedOn = DateTime.Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    [ObservableProperty]
    private bool _showPrice = true;
    partial void OnLayoutChanged(LayoutOption value)
    {
        OnPropertyChanged(nameof(IsSheet));
        OnPropertyChanged(nameof(PerSheet));
        OnPropertyChanged(nameof(HasPackedDate));
        OnPropertyChanged(nameof(HasExpiryDate));

        // A layout's own price setting applies when it is chosen; without one, the
        // current choice stands.
        ShowPrice = value.Layout?.ShowPrice ?? ShowPrice;
    }

    /// <summary>
    /// Whether the layout carries a packed date at all; the toggle is greyed when it
    /// cannot print one, since switching it on would have no effect.
    /// </summary>
    public bool HasPackedDate =>
        Layout.Layout?.Elements?.Any(e => e.Kind == "date" && e.Date == "packed") == true;

    /// <summary>Whether the layout carries an expiry date.</summary>
    public bool HasExpiryDate =>
        Layout.Layout?.Elements?.Any(e => e.Kind == "date" && e.Date == "expiry") == true;

    partial void OnQueryChanged(string value) => SearchAsync(value);
    private async Task SearchAsync(string q)
    {
        if (q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }

        await TryAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 8);

            // The query may have moved on while this was in flight.
            if (q != Query) return;

            Results.Clear();
            foreach (var p in page.Items)
                Results.Add(p);
        });
    }

    [RelayCommand]
    private void AddProduct(ProductSummaryDto product)
    {
        if (product is null) return;
        Lines.Add(new LabelRow(product, 1));
        Query = string.Empty;
        Results.Clear();
    }

    [RelayCommand]
    private void RemoveLine(LabelRow row) => Lines.Remove(row);

    /// <summary>The request as the shopkeeper has filled it in, or null after explaining what is missing.</summary>
    private LabelRequest? Request()
    {
        var items = new List<LabelItemInput>();
        foreach (var l in Lines)
        {
            // Printers print in whole labels, up to 500 of an item.
            if (!int.TryParse(l.Copies, out var copies) || copies is < 1 or > 500)
            {
                Error = $"Print 1 to 500 labels of {l.DisplayTitle}.";
                return null;
            }
            items.Add(new LabelItemInput(
                l.Product.Id,
                l.Unit.IsBase ? null : l.Unit.Id,
                copies));
        }

        if (items.Count == 0)
        {
            Error = "Add at least one item.";
            return null;
        }

        // Skipped labels take up the sheet's first positions. Not asked of a roll,
        // which has no positions to skip.
        var skip = 0;
        if (IsSheet)
        {
            if (!int.TryParse(Skip, out skip) || skip < 0 || skip > PerSheet - 1)
            {
                Error = $"A sheet has {PerSheet} labels: enter how many are already used (0 to {PerSheet - 1}).";
                return null;
            }
        }

        // The shopkeeper's day, as day-month-year (05-10-2026 is the fifth of October).
        DateOnly? packedOn = null;
        if (HasPackedDate)
        {
            if (!DateOnly.TryParseExact((PackedOn ?? string.Empty).Trim(),
                    ["dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                Error = "Enter the packed date as day-month-year, like 05-10-2026.";
                return null;
            }
            packedOn = d;
        }

        return new LabelRequest(items, Layout.Code, ShowPrice, IsSheet ? skip : 0,
            // This PC's print corrections travel with the job; they are never part of
            // the layout itself.
            _device?.LabelOffsetXMm ?? 0, _device?.LabelOffsetYMm ?? 0, _device?.LabelGapMm ?? 0,
            packedOn);
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var request = Request();
        if (request is null) return;

        // Where the PDF goes, asked before it is made.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"labels-{DateTime.Now:yyyyMMdd-HHmm}.pdf",
            Filter = "PDF document|*.pdf",
        };
        if (dialog.ShowDialog() != true) return;

        if (await TryAsync(async () =>
        {
            var pdf = await _api.LabelsPdfAsync(request);
            await File.WriteAllBytesAsync(dialog.FileName, pdf);
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }))
        {
            SavedTo = dialog.FileName;
            LabelCount = request.Items.Sum(i => i.Copies);
            PrintedWithPrice = ShowPrice;
            Complete();
        }
    }

    /// <summary>
    /// Prints the labels on this PC's label printer. When the printer's language is set,
    /// the job goes as printer commands; otherwise the label pages go through its driver.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        var printer = _device?.LabelPrinterName;
        if (printer is not { Length: > 0 })
        {
            Error = "This PC has no label printer. Choose one under Settings › Printers on this PC, or make a PDF.";
            return;
        }
        var request = Request();
        if (request is null) return;

        LabelJobDto? job = null;
        if (!await TryAsync(async () => job = await _api.LabelJobAsync(request)) || job is null)
            return;

        try
        {
            var setup = _device!.LabelSetup();
            if (setup is not null)
            {
                // The printer commands are built off the UI thread, then sent raw.
                var commands = await Task.Run(() => LabelCommands.Build(job, setup));
                await _sendRaw(printer, commands, $"PriveLio labels {DateTime.Now:yyyyMMdd-HHmm}");
            }
            else
            {
                // A plain print: the label pages go through the printer's driver.
                var pages = await Task.Run(() => PrinterSettingsViewModel.LabelPages(Pdf.LabelPages(job), job.Layout, job.GapMm));
                _print(printer, pages, $"PriveLio labels {DateTime.Now:yyyyMMdd-HHmm}");
            }
        }
        // A sheet layout sent to a label printer set up for commands: say what was wrong.
        catch (InvalidOperationException e) when (_device.LabelSetup() is not null && job.Layout.IsSheet)
        {
            Error = "The labels were not printed: " + e.Message;
            return;
        }
        // Offline, no driver, the spooler is down, or the system refused the job.
        catch (Exception e) when (e is System.Printing.PrintSystemException
                                     or System.ComponentModel.Win32Exception
                                     or IOException
                                     or InvalidOperationException)
        {
            Error = "The labels were not printed: " + PrintErrors.Describe(e, printer) +
                    ". Make a PDF instead, or choose the label printer again under Settings › Printers on this PC.";
            return;
        }

        SavedTo = null;
        Printed = true;
        LabelCount = request.Items.Sum(i => i.Copies);
        PrintedWithPrice = ShowPrice;
        Complete();
    }
}
