/*
 * Shows, checks and saves this PC's printer setup: the receipt printer, the label printer and the
 * A4 printer, with test prints for each. The constructor puts the saved terminal settings into the
 * form through Fill, but the printer choice lists stay empty until Refresh asks Windows for its
 * printers and builds them. Refresh, Fill and FormDevice read the saved settings in `_terminal`,
 * and only Save writes them back. Save runs Target, then LabelTarget, then FormDevice, and stops
 * at the first that fails, so nothing is written unless the whole form is valid. Each test command
 * builds settings from the unsaved form in the same way, so a test print shows what Save would
 * keep.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>This PC's printers, kept on this PC only: the receipt printer, the label printer and the A4 printer, with this PC's receipt, label and A4 settings and a test print for each.</summary>
public sealed partial class PrinterSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The value of the "type an address" entry in the receipt and label lists; Save never stores
    /// it, because Target and LabelTarget turn it into the typed address.
    /// </summary>
    private const string NetworkChoice = "network";
    /// <summary>
    /// The value of the "as the shop has it" entry; FormDevice turns it into 0, or null for
    /// characters per line, so the shop's value applies.
    /// </summary>
    private const string ShopChoice = "shop";

    /// <summary>
    /// This PC's saved settings: Fill, Refresh and FormDevice's fallbacks read them, and only Save
    /// changes and writes them.
    /// </summary>
    private readonly TerminalSettings _terminal;
    /// <summary>
    /// Every Windows call goes through this, the Windows implementation when none is passed in, so
    /// a caller can pass another.
    /// </summary>
    private readonly PrinterAccess _access;
    /// <summary>
    /// Called each time it is needed rather than copied, so summaries and tests follow the shop's
    /// current receipt settings.
    /// </summary>
    private readonly Func<ReceiptSettingsDto> _shopReceipt;
    private readonly Func<LabelSettingsDto> _labels;
    /// <summary>
    /// Shows a message with its kind and an optional second line, which Save uses for its detail.
    /// </summary>
    private readonly Action<string, ToastKind, string?> _notify;
    private readonly Func<RgbImage>? _logo;
    private readonly Func<string?>? _shopName;

    /// <summary>
    /// Unlike the other settings, the receipt printer's choice and the printer lists are not filled
    /// here; they wait for Refresh.
    /// </summary>
    public PrinterSettingsViewModel(TerminalSettings terminal, Func<ReceiptSettingsDto> shopReceipt, Func<LabelSettingsDto> labels,
        Action<string, ToastKind, string?> notify, PrinterAccess? access = null, Func<RgbImage>? logo = null, Func<string?>? shopName = null)
    {
        _shopName = shopName;
        _logo = logo;
        _terminal = terminal;
        _access = access ?? PrinterAccess.Windows;
        _shopReceipt = shopReceipt;
        _labels = labels;
        _notify = notify;
        // Set through the backing fields, so no change handlers run before Fill. A saved mode
        // whose name is neither listed value, such as PreviewOnly, falls back to the first entry,
        // ESC/POS.
        _printMode = PrintModes.FirstOrDefault(m => m.Value == terminal.PrintMode.ToString()) ?? PrintModes[0];
        _copies = CopyChoices[0];
        _paper = PaperChoices[0];
        _chars = CharsChoices[0];
        // `_terminal` must already be set: Fill's label language change rebuilds the label choices
        // from its saved label printer.
        Fill();
    }

    /// <summary>Every printer found on this PC, for picking by name, with the driver's reported paper size where there is one.</summary>
    public ObservableCollection<PrinterInfo> Detected { get; } = [];

    /// <summary>
    /// Detected is edited in place, so Refresh and Hide raise this property's change by hand after
    /// each edit.
    /// </summary>
    public bool HasDetected => Detected.Count > 0;

    [ObservableProperty]
    private string _detectedSummary = string.Empty;

    [ObservableProperty]
    private string? _detectionHint;

    [RelayCommand]
    private void DetectPrinters()
    {
        // When Windows gave no list, Refresh has already shown a warning, so only a successful
        // listing gets the count.
        if (Refresh())
        {
            var found = Detected.Count(p => p.IsReceipt);
            _notify(found > 0
                ? $"{Detected.Count} printers found, {found} of them receipt printers."
                : $"{Detected.Count} printers found; none looks like a receipt printer. Install its driver, or choose it by name.",
                ToastKind.Info, null);
        }
    }

    /// <summary>Lists this PC's printers into the form: the receipt printer's choices, the label and A4 printers' ones, and each chosen printer kept, by name, even when this PC cannot see it. Returns whether Windows gave its list.</summary>
    public bool Refresh()
    {
        // `fetched` stays true unless one of the listed exception types is caught; any other
        // exception passes out of Refresh.
        IReadOnlyList<PrinterInfo> found;
        var fetched = true;
        try
        {
            found = _access.Detect();
        }
        catch (Exception e) when (e is PrintSystemException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _notify($"Could not list this PC's printers: {PrintErrors.Describe(e)}", ToastKind.Warning, null);
            // An empty list still leaves "none", the saved printers and the network entry to
            // choose from, so the form stays usable.
            found = [];
            fetched = false;
        }

        // The collection is get-only and bound, so it is cleared and refilled rather than
        // replaced.
        Detected.Clear();
        foreach (var printer in found)
            Detected.Add(printer);
        OnPropertyChanged(nameof(HasDetected));

        var receiptPrinters = found.Count(p => p.IsReceipt);
        // With three printers, one of them a receipt printer, this reads "3 printers on this PC, 1
        // of them a receipt printer."
        DetectedSummary = fetched
            ? found.Count is 0 ? "Windows has no printer installed on this PC." : $"{found.Count} printer{(found.Count == 1 ? string.Empty : "s")} on this PC" + (receiptPrinters > 0 ? $", {receiptPrinters} of them a receipt printer." : ".")
            : "Windows did not give its list of printers.";

        var current = _terminal.PrinterName ?? string.Empty;
        var choices = new List<ChoiceOption> { new(string.Empty, "No printer: show receipts on screen") };
        choices.AddRange(found.Select(p => new ChoiceOption(p.Name, p.Describe())));
        // The saved name comes back as "not found" when Windows no longer lists it. A saved
        // network address is left out, because the network entry added next stands for it.
        if (current.Length > 0 && !PrinterTarget.IsNetwork(current) && choices.All(c => c.Value != current))
            choices.Add(new ChoiceOption(current, current + " (not found on this PC)"));
        choices.Add(new ChoiceOption(NetworkChoice, "Network printer (IP address)…"));
        PrinterChoices = choices;
        // Reset from the saved mode, so a refresh drops any unsaved change to the print mode.
        PrintMode = PrintModes.FirstOrDefault(m => m.Value == _terminal.PrintMode.ToString()) ?? PrintModes[0];
        if (PrinterTarget.IsNetwork(current))
        {
            PrinterChoice = choices[^1];
            PrinterAddress = current["tcp://".Length..];
        }
        else
        {
            PrinterChoice = choices.FirstOrDefault(c => c.Value == current) ?? choices[0];
        }

        // Kept so a later change of label language can rebuild the label choices without asking
        // Windows again.
        _found = found;
        var savedLabel = _terminal.Printing.LabelPrinterName ?? string.Empty;
        LabelPrinterChoices = LabelChoices(found);
        // LabelChoices adds the network entry only for a printer language. With the driver chosen,
        // a saved network label printer matches no entry, because LabelChoices leaves it out of
        // the "not found" entry, so the choice falls to "none".
        if (PrinterTarget.IsNetwork(savedLabel) && LabelPrinterChoices.FirstOrDefault(c => c.Value == NetworkChoice) is { } network)
        {
            LabelPrinterChoice = network;
            LabelAddress = savedLabel["tcp://".Length..];
        }
        else
        {
            LabelPrinterChoice = LabelPrinterChoices.FirstOrDefault(c => c.Value == savedLabel) ?? LabelPrinterChoices[0];
        }

        A4PrinterChoices = WindowsChoices(found, _terminal.Printing.A4PrinterName, "Windows' default printer (through its PDF program)");
        // This never throws: an empty or null saved name matches the "none" entry, and any other
        // name is either a listed printer or the added "not found" entry.
        A4PrinterChoice = A4PrinterChoices.First(c => c.Value == (_terminal.Printing.A4PrinterName ?? string.Empty));

        DetectionHint = null;
        // The guess is made only when no receipt printer is saved, so a saved choice is never
        // overridden. The guessed printer comes from `found`, so `First` finds it.
        if (current.Length == 0 && PrinterDetection.SingleReceiptPrinter(found) is { } only)
        {
            PrinterChoice = choices.First(c => c.Value == only.Name);
            DetectionHint = "Found " + only.Name + ": it looks like your receipt printer. Print a test page, then save.";
            // A driver that reports 58 mm paper while this PC's receipts come out at 80 mm gets
            // the extra sentence. A width of 0 means the driver reported none.
            if (only.WidthMm > 0 && only.WidthMm != EffectiveReceipt().PaperWidthMm)
                DetectionHint += $" Its paper is probably {only.WidthMm} mm: set this PC's paper below to match.";
        }

        return fetched;
    }

    /// <summary>A printer choice's list: none, every fetched printer, and the saved one when the list no longer has it.</summary>
    private static List<ChoiceOption> WindowsChoices(IReadOnlyList<PrinterInfo> found, string? current, string none)
    {
        // The empty-valued "none" entry is always first, which callers rely on when they fall back
        // to index 0.
        var choices = new List<ChoiceOption> { new(string.Empty, none) };
        choices.AddRange(found.Select(p => new ChoiceOption(p.Name, p.Describe())));
        // Added only when missing, so the saved name never appears twice; null or empty adds
        // nothing.
        if (!string.IsNullOrEmpty(current) && choices.All(c => c.Value != current))
            choices.Add(new ChoiceOption(current, current + " (not found on this PC)"));
        return choices;
    }

    /// <summary>Drops the printers that match from the detected list and from every choice, and recounts the summary from what is left.</summary>
    public void Hide(Func<PrinterInfo, bool> which)
    {
        // Collected by name first, so every detected printer with a matching name goes. The same
        // names are dropped from the three choice lists by value, which leaves the "none" and
        // network entries in place.
        var hidden = Detected.Where(which).Select(p => p.Name).ToHashSet();
        // Copied with ToList because Detected cannot be changed while it is being enumerated.
        foreach (var printer in Detected.Where(p => hidden.Contains(p.Name)).ToList())
            Detected.Remove(printer);
        PrinterChoices = PrinterChoices.Where(c => !hidden.Contains(c.Value)).ToList();
        LabelPrinterChoices = LabelPrinterChoices.Where(c => !hidden.Contains(c.Value)).ToList();
        A4PrinterChoices = A4PrinterChoices.Where(c => !hidden.Contains(c.Value)).ToList();
        OnPropertyChanged(nameof(HasDetected));
        // The same wording as Refresh, counted from what is left; there is no "did not give its
        // list" case, because Hide works on a list already fetched.
        var receiptPrinters = Detected.Count(p => p.IsReceipt);
        DetectedSummary = Detected.Count is 0
            ? "Windows has no printer installed on this PC."
            : $"{Detected.Count} printer{(Detected.Count == 1 ? string.Empty : "s")} on this PC" + (receiptPrinters > 0 ? $", {receiptPrinters} of them a receipt printer." : ".");
    }

    [RelayCommand]
    private void UseDetected(PrinterInfo? printer)
    {
        // The command may be run with no printer bound, and that does nothing.
        if (printer is null)
            return;
        // A name missing from the receipt list, for example after Hide, keeps the current choice
        // while the hint still names the printer.
        PrinterChoice = PrinterChoices.FirstOrDefault(c => c.Value == printer.Name) ?? PrinterChoice;
        DetectionHint = printer.Name + " chosen. Print a test page, then save.";
        if (printer.WidthMm > 0 && printer.WidthMm != EffectiveReceipt().PaperWidthMm)
            DetectionHint += $" Its paper is probably {printer.WidthMm} mm: set this PC's paper below to match.";
    }

    /// <summary>
    /// The values must match the PrintMode enum's names, because ModeFor parses them with
    /// Enum.Parse.
    /// </summary>
    public IReadOnlyList<ChoiceOption> PrintModes { get; } = new[] { new ChoiceOption("EscPosRaw", "ESC/POS (fast; Urdu goes as an image)"), new ChoiceOption("WindowsDriver", "The printer's Windows driver") };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetworkPrinter), nameof(IsWindowsPrinter))]
    private ChoiceOption? _printerChoice;

    /// <summary>The network printer's address, for when its choice is the network one: an IP address and a port.</summary>
    [ObservableProperty]
    private string _printerAddress = string.Empty;

    /// <summary>Whether the choice is printing directly to a network printer's port, which the form has to ask an address for.</summary>
    public bool IsNetworkPrinter => PrinterChoice?.Value == NetworkChoice;

    /// <summary>Whether the choice is one of this PC's printers.</summary>
    public bool IsWindowsPrinter => PrinterChoice?.Value is { Length: > 0 } && !IsNetworkPrinter;

    /// <summary>
    /// Replaced as a whole list, never edited, so a binding sees each new set of choices.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ChoiceOption> _printerChoices = [];

    [ObservableProperty]
    private ChoiceOption? _printMode;

    [ObservableProperty]
    private bool _testDrawer;

    /// <summary>
    /// Keyed by field name ("printer", "labelAddress", "receiptLeftMargin" and so on); the label
    /// and A4 tests filter these keys by their prefix.
    /// </summary>
    [ObservableProperty]
    private ErrorBag _errors = ErrorBag.Empty;

    [ObservableProperty]
    private PrintTestResult? _receiptTest;

    /// <summary>
    /// True while a test print is running; each test clears it in `finally`, whatever the outcome.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    // This PC's receipt settings, each either the shop's or its own.
    public IReadOnlyList<ChoiceOption> CopyChoices { get; } = new[]
    {
        new ChoiceOption(ShopChoice, "As the shop has it"), new ChoiceOption("1", "1 copy on this PC"), new ChoiceOption("2", "2 copies on this PC"), new ChoiceOption("3", "3 copies on this PC"),
    };

    /// <summary>
    /// The values are millimetres as text, which FormDevice parses into the saved paper width.
    /// </summary>
    public IReadOnlyList<ChoiceOption> PaperChoices { get; } = new[]
    {
        new ChoiceOption(ShopChoice, "As the shop has it"), new ChoiceOption("80", "80 mm thermal"), new ChoiceOption("58", "58 mm thermal"), new ChoiceOption("76", "76 mm (dot-matrix)"),
    };

    /// <summary>The line width, as a choice: the shop's, automatic from the paper, or 32, 40, 42 or 48 characters.</summary>
    public IReadOnlyList<ChoiceOption> CharsChoices { get; } = new[]
    {
        new ChoiceOption(ShopChoice, "As the shop has it"), new ChoiceOption("0", "Automatic (from the paper)"), new ChoiceOption("32", "32 (58 mm)"),
        new ChoiceOption("40", "40 (76 mm)"), new ChoiceOption("42", "42 (some 80 mm printers)"), new ChoiceOption("48", "48 (80 mm)"),
    };

    /// <summary>What this PC's receipts come out as, beside what the shop has.</summary>
    public string ReceiptSummary
    {
        get
        {
            static string Words(int paper, int columns, int copies) =>
                $"{paper} mm · {columns} characters per line · {copies} {(copies == 1 ? "copy" : "copies")}";

            // Computed on each read. FormDevice's errors are ignored here, so a refused field
            // counts as its saved value.
            var shop = _shopReceipt();
            var device = FormDevice(out _);
            var receipt = device.Apply(shop);
            var profile = PrinterProfile.For(receipt, "p", device.ReceiptLeftMarginMm, device.ReceiptRightMarginMm);
            var here = Words(receipt.PaperWidthMm, profile.Columns, receipt.Copies);
            // The shop's copies are clamped to 1–3, so a shop value outside that range still reads
            // as a number of copies this PC could have.
            var theirs = Words(shop.PaperWidthMm, ReceiptLayout.Columns(shop), Math.Clamp(shop.Copies, 1, 3));
            // Either part of the line can differ. With the shop at 80 mm and this PC set to 58 mm,
            // both are shown; when every part matches, only this PC's line is shown.
            return here != theirs
                ? $"Receipts on this PC: {here}. The shop has {theirs}."
                : "Receipts on this PC: " + here + ", as the shop has it.";
        }
    }

    /// <summary>The shop's receipt settings with this PC's form applied.</summary>
    public ReceiptSettingsDto EffectiveReceipt() => FormDevice(out _).Apply(_shopReceipt());

    /// <summary>
    /// The summary reads the shop's settings lazily, so the owner must call this whenever they
    /// change.
    /// </summary>
    public void ShopReceiptChanged() => OnPropertyChanged(nameof(ReceiptSummary));

    /// <summary>
    /// Each of these receipt fields notifies ReceiptSummary, so the summary follows every edit
    /// before Save.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiptSummary))]
    private ChoiceOption? _copies;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiptSummary))]
    private ChoiceOption? _paper;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiptSummary))]
    private ChoiceOption? _chars;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiptSummary))]
    private string _receiptLeftMargin = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiptSummary))]
    private string _receiptRightMargin = "0";

    [ObservableProperty]
    private IReadOnlyList<ChoiceOption> _labelPrinterChoices = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLabelPrinter))]
    private ChoiceOption? _labelPrinterChoice;

    /// <summary>
    /// Offsets and gaps are kept as typed text; FormDevice parses and range-checks them.
    /// </summary>
    [ObservableProperty]
    private string _labelOffsetX = "0";

    [ObservableProperty]
    private string _labelOffsetY = "0";

    [ObservableProperty]
    private string _labelGap = "0";

    [ObservableProperty]
    private PrintTestResult? _labelTest;

    [ObservableProperty]
    private IReadOnlyList<LabelLayoutDto> _testLayouts = [];

    /// <summary>
    /// OnLabelLanguageChanged rebuilds the label printer list, so the network entry appears or goes
    /// with the language.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLabelRaw), nameof(IsLabelDriver), nameof(LabelLanguageNote), nameof(LabelPrinterChoices))]
    private ChoiceOption? _labelLanguage;

    [ObservableProperty]
    private string _labelAddress = string.Empty;

    [ObservableProperty]
    private ChoiceOption? _labelDpi;

    [ObservableProperty]
    private ChoiceOption? _labelMediaChoice;

    /// <summary>
    /// The text that Fill overwrites with the saved gap or mark.
    /// </summary>
    [ObservableProperty]
    private string _labelMediaGap = "2";

    [ObservableProperty]
    private ChoiceOption? _labelDarkness;

    [ObservableProperty]
    private ChoiceOption? _labelSpeed;

    [ObservableProperty]
    private bool _labelUpsideDown;

    /// <summary>
    /// Empty means no stock size for this printer; Fill shows a saved zero as empty.
    /// </summary>
    [ObservableProperty]
    private string _labelStockWidth = string.Empty;

    [ObservableProperty]
    private string _labelStockHeight = string.Empty;

    /// <summary>
    /// LayoutsChanged keeps this layout across layout edits while its id still exists.
    /// </summary>
    [ObservableProperty]
    private LabelLayoutDto? _testLayout;

    [ObservableProperty]
    private IReadOnlyList<ChoiceOption> _a4PrinterChoices = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasA4Printer))]
    private ChoiceOption? _a4PrinterChoice;

    [ObservableProperty]
    private string _a4OffsetX = "0";

    [ObservableProperty]
    private string _a4OffsetY = "0";

    [ObservableProperty]
    private PrintTestResult? _a4Test;

    /// <summary>
    /// "None" here means Windows' default printer through its PDF program, not that A4 printing is
    /// off.
    /// </summary>
    public bool HasA4Printer => A4PrinterChoice?.Value is { Length: > 0 };

    /// <summary>Raised once this PC's printer settings are saved.</summary>
    public event Action? Saved;

    [RelayCommand]
    private void Save()
    {
        // Target clears Errors first, and on a bad address it fills them and returns null.
        var target = Target();
        if (target is null)
            return;
        // Target has succeeded at this point, so the error bag holds only this label address
        // error.
        if (LabelTarget(out var labelAddressError) is null)
        {
            // LabelTarget returns null only after TryNormalizeNetwork fails, which gives the error
            // text.
            Errors = new ErrorBag(new Dictionary<string, string> { ["labelAddress"] = labelAddressError! });
            _notify("Please correct the highlighted fields. Nothing was saved.", ToastKind.Warning, null);
            return;
        }

        // Every range problem is gathered in one pass, so the form can highlight all the fields at
        // once.
        var device = FormDevice(out var errors);
        if (errors.Count > 0)
        {
            Errors = new ErrorBag(errors);
            _notify("Please correct the highlighted fields. Nothing was saved.", ToastKind.Warning, null);
            return;
        }

        // This PC's file only; the shop's settings are not touched.
        _terminal.PrinterName = target.Length == 0 ? null : target;
        // ModeFor is applied after the printer is known, so a network or empty target overrides
        // the listed mode.
        _terminal.PrintMode = ModeFor(target);
        // The whole device object is replaced, so every label, A4 and receipt setting comes from
        // the form.
        _terminal.Printing = device;
        // Writes the settings only after every check above has passed.
        _terminal.Save();
        DetectionHint = null;
        OnPropertyChanged(nameof(ReceiptSummary));
        Saved?.Invoke();
        // An empty target is saved as null, which the message explains as receipts shown on
        // screen.
        _notify(target.Length == 0 ? "Saved for this PC. It has no receipt printer: receipts are shown on screen." : "Printers saved for this PC.",
            ToastKind.Success, "Kept on this PC only. The shop's settings never change them.");
    }

    /// <summary>The print mode a choice of printer gets: a direct port cannot speak anything but the receipt printer's own language, and no printer at all is a preview, whatever the list had.</summary>
    private PrintMode ModeFor(string target) => target.Length == 0
        ? PriveLio.Desktop.Services.PrintMode.PreviewOnly
        : PrinterTarget.IsNetwork(target) ? PriveLio.Desktop.Services.PrintMode.EscPosRaw : Enum.Parse<PriveLio.Desktop.Services.PrintMode>(PrintMode!.Value);

    /// <summary>The form as this PC's own settings, the receipt printer aside: every number checked against its range, to a tenth of a millimetre, with the saved value kept where one is refused. Every problem is named, so the whole form shows them at once.</summary>
    private DevicePrintSettings FormDevice(out Dictionary<string, string> errors)
    {
        // The same dictionary is handed out as `errors`, so the margin check further down adds to
        // it.
        var bad = new Dictionary<string, string>();

        // A typed number of millimetres: empty is zero; otherwise within the range and to a tenth, or the saved value with the field flagged.
        decimal Mm(string? typed, string field, decimal min, decimal max, decimal fallback, string what)
        {
            // A comma becomes a point, so "2,5" reads as 2.5 in any culture. Only a sign and a
            // decimal point are allowed, so thousand separators and exponents are refused.
            var text = (typed ?? string.Empty).Trim().Replace(',', '.');
            if (text.Length == 0)
                return 0;

            // Rounding to one place must leave the value unchanged: 1.25 rounds to 1.2, so it is
            // refused, while 1.2 passes. A margin of "-1" fails its 0 minimum.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) || value < min || value > max || decimal.Round(value, 1) != value)
            {
                bad[field] = $"{what}: {min:0.#} to {max:0.#} mm, to a tenth of a mm.";
                // The saved value is kept, so a refused field leaves the setting as it was. An
                // empty field returns 0 instead, so clearing a field resets it.
                return fallback;
            }

            return value;
        }

        // A stock's width or height: empty or zero means none, else at least 10 mm.
        decimal Stock(string? typed, string field, decimal max, decimal fallback, string what) =>
            string.IsNullOrWhiteSpace(typed) || typed.Trim() == "0"
                ? (decimal)0 : Mm(typed, field, 10, max, fallback, what);

        // Any refused field shows up in `bad` once the settings below are built, because each Mm
        // call writes into it.
        errors = bad;

        // The saved settings give the fallbacks for refused fields and the label printer kept when
        // the address is invalid.
        var device = _terminal.Printing;
        // The address error is ignored here; Save checks LabelTarget on its own. A valid target is
        // saved, a null one keeps the saved printer, and an empty one saves none.
        var uriTarget = LabelTarget(out _);
        var d = new DevicePrintSettings
        {
            LabelPrinterName = uriTarget is { Length: > 0 } ? uriTarget : uriTarget is null ? device.LabelPrinterName : null,
            A4PrinterName = A4PrinterChoice is { Value.Length: > 0 } chosen ? chosen.Value : null,
            ReceiptCopies = Copies!.Value == ShopChoice ? 0 : int.Parse(Copies.Value, CultureInfo.InvariantCulture),
            ReceiptPaperWidthMm = Paper!.Value == ShopChoice ? 0 : int.Parse(Paper.Value, CultureInfo.InvariantCulture),
            ReceiptCharsPerLine = Chars!.Value == ShopChoice ? null : int.Parse(Chars.Value, CultureInfo.InvariantCulture),
            ReceiptLeftMarginMm = Mm(ReceiptLeftMargin, "receiptLeftMargin", 0, 15, device.ReceiptLeftMarginMm, "The left margin"),
            ReceiptRightMarginMm = Mm(ReceiptRightMargin, "receiptRightMargin", 0, 15, device.ReceiptRightMarginMm, "The right margin"),
            A4OffsetXMm = Mm(A4OffsetX, "a4OffsetX", -10, 10, device.A4OffsetXMm, "The A4 offset to the right"),
            A4OffsetYMm = Mm(A4OffsetY, "a4OffsetY", -10, 10, device.A4OffsetYMm, "The A4 offset down"),
            LabelOffsetXMm = Mm(LabelOffsetX, "labelOffsetX", -15, 15, device.LabelOffsetXMm, "The label offset to the right"),
            LabelOffsetYMm = Mm(LabelOffsetY, "labelOffsetY", -15, 15, device.LabelOffsetYMm, "The label offset down"),
            LabelGapMm = Mm(LabelGap, "labelGap", 0, 15, device.LabelGapMm, "The gap between labels"),
            LabelLanguage = LabelLanguage!.Value == "driver" ? null : LabelLanguage.Value,
            LabelDpi = int.Parse(LabelDpi!.Value, CultureInfo.InvariantCulture),
            LabelMedia = LabelMediaChoice!.Value == "gap" ? null : LabelMediaChoice.Value,
            LabelMediaGapMm = Mm(LabelMediaGap, "labelMediaGap", 0, 15, device.LabelMediaGapMm, "The gap or mark between labels"),
            LabelDarkness = LabelDarkness!.Value.Length == 0 ? null : int.Parse(LabelDarkness.Value, CultureInfo.InvariantCulture),
            LabelSpeed = LabelSpeed!.Value.Length == 0 ? null : int.Parse(LabelSpeed.Value, CultureInfo.InvariantCulture),
            LabelUpsideDown = LabelUpsideDown,
            LabelStockWidthMm = Stock(LabelStockWidth, "labelStockWidth", 210, device.LabelStockWidthMm, "The labels' width on this printer"),
            LabelStockHeightMm = Stock(LabelStockHeight, "labelStockHeight", 297, device.LabelStockHeightMm, "The labels' height on this printer"),
        };

        // Both margins together may take only what leaves the paper 24 characters a line; a field already refused above is not flagged twice, and the saved margins stay.
        var paper = d.Apply(_shopReceipt()).PaperWidthMm;
        // The printable width is the paper's dots less 288, divided by 8 to give millimetres;
        // widths other than 58 and 76 count as 80 mm. For a paper of 576 dots that allows (576 −
        // 288) / 8 = 36 mm of margins.
        var printable = (decimal)(PrinterProfile.PaperDots(paper == 58 ? PaperWidth.Mm58 : paper == 76 ? PaperWidth.Mm76 : PaperWidth.Mm80) - 288) / 8;
        // Checked only when both margins passed their own range checks, so a field is never
        // flagged twice.
        if (!errors.ContainsKey("receiptLeftMargin") && !errors.ContainsKey("receiptRightMargin") && (d.ReceiptLeftMarginMm + d.ReceiptRightMarginMm) > printable)
        {
            // The error is put on the right margin field, since both margins count toward it.
            errors["receiptRightMargin"] = $"The two margins together may take {printable:0.#} mm of {paper} mm paper: less would leave under 24 characters per line.";
            // Both saved margins come back together, so the returned settings still leave room for
            // the line.
            d.ReceiptLeftMarginMm = device.ReceiptLeftMarginMm;
            d.ReceiptRightMarginMm = device.ReceiptRightMarginMm;
        }

        return d;
    }

    /// <summary>The chosen label printer as it is saved: empty for none, a Windows printer's name, or the network address in URI form; null when the typed address is not valid, with the reason.</summary>
    private string LabelTarget(out string? error)
    {
        // For a Windows printer or none, the choice's value is returned, empty when nothing is
        // chosen.
        error = null;
        if (!IsLabelNetwork)
            return LabelPrinterChoice?.Value ?? string.Empty;
        // On an invalid address this returns null even though the return type says otherwise; its
        // callers test for null.
        if (!PrinterTarget.TryNormalizeNetwork(LabelAddress, out var normalized, out error))
            return null!;
        return normalized;
    }

    /// <summary>The receipt printer as it is saved: the chosen printer's name, empty for none (receipts shown on screen), or the network address in URI form; null when the typed address is not valid, with the error shown.</summary>
    private string? Target()
    {
        // Cleared on every call, so Save and the receipt test start with only this check's errors.
        Errors = ErrorBag.Empty;
        if (!IsNetworkPrinter)
            return PrinterChoice?.Value ?? string.Empty;
        if (!PrinterTarget.TryNormalizeNetwork(PrinterAddress, out var normalized, out var error))
        {
            Errors = new ErrorBag(new Dictionary<string, string> { ["printer"] = error! });
            return null;
        }

        PrinterAddress = normalized["tcp://".Length..];
        return normalized;
    }

    /// <summary>Puts this PC's saved settings into the form.</summary>
    private void Fill()
    {
        // At most one decimal, culture-free: 2.50 becomes "2.5" and 0 becomes "0", which Mm reads
        // back.
        static string Text(decimal mm) => mm.ToString("0.#", CultureInfo.InvariantCulture);

        var d = _terminal.Printing;
        // Only 1 to 3 copies match an entry; a saved 0, meaning the shop's copies, falls back to
        // the shop entry.
        Copies = CopyChoices.FirstOrDefault(c => c.Value == d.ReceiptCopies.ToString(CultureInfo.InvariantCulture) && d.ReceiptCopies is >= 1 and <= 3) ?? CopyChoices[0];
        Paper = PaperChoices.FirstOrDefault(c => c.Value == d.ReceiptPaperWidthMm.ToString(CultureInfo.InvariantCulture)) ?? PaperChoices[0];
        // A null width falls back to the shop entry, while a saved 0 matches "Automatic", so the
        // two stay apart.
        Chars = d.ReceiptCharsPerLine is { } chars
            ? CharsChoices.FirstOrDefault(c => c.Value == chars.ToString(CultureInfo.InvariantCulture)) ?? CharsChoices[0]
            : CharsChoices[0];
        ReceiptLeftMargin = Text(d.ReceiptLeftMarginMm);
        ReceiptRightMargin = Text(d.ReceiptRightMarginMm);
        A4OffsetX = Text(d.A4OffsetXMm);
        A4OffsetY = Text(d.A4OffsetYMm);
        LabelOffsetX = Text(d.LabelOffsetXMm);
        LabelOffsetY = Text(d.LabelOffsetYMm);
        LabelGap = Text(d.LabelGapMm);
        // A null language, which FormDevice saves for the driver, matches no value and falls to
        // the driver entry at index 0.
        LabelLanguage = LabelLanguages.FirstOrDefault(c => c.Value == d.LabelLanguage) ?? LabelLanguages[0];
        LabelDpi = LabelDpis.FirstOrDefault(c => c.Value == d.LabelDpi.ToString(CultureInfo.InvariantCulture)) ?? LabelDpis[0];
        LabelMediaChoice = LabelMedias.FirstOrDefault(c => c.Value == d.LabelMedia) ?? LabelMedias[0];
        LabelMediaGap = Text(d.LabelMediaGapMm);
        // A null darkness makes the test fail for every entry, so it falls back to "as the printer
        // is set".
        LabelDarkness = LabelDarknesses.FirstOrDefault(c => d.LabelDarkness is { } n && c.Value == n.ToString(CultureInfo.InvariantCulture)) ?? LabelDarknesses[0];
        LabelSpeed = LabelSpeeds.FirstOrDefault(c => d.LabelSpeed is { } n && c.Value == n.ToString(CultureInfo.InvariantCulture)) ?? LabelSpeeds[0];
        LabelUpsideDown = d.LabelUpsideDown;
        // A zero size shows as an empty field, which Stock turns back into 0 when the form is
        // read.
        LabelStockWidth = d.LabelStockWidthMm > 0 ? Text(d.LabelStockWidthMm) : string.Empty;
        LabelStockHeight = d.LabelStockHeightMm > 0 ? Text(d.LabelStockHeightMm) : string.Empty;
        // Fills the test layouts, which also keeps the form's test layout in step with the shop's.
        LayoutsChanged();
    }

    /// <summary>The test receipt on the chosen printer, through the same path as a sale's receipt: a ruler, a cut, a barcode and a QR code, or an Urdu line.</summary>
    [RelayCommand]
    private async Task PrintTestAsync(string? kind)
    {
        // The previous result is cleared so a stale message never shows beside a new attempt.
        ReceiptTest = null;
        var target = Target();
        if (target is not { Length: > 0 })
        {
            // A bad address has already put its error under "printer"; otherwise the empty target
            // means no printer was chosen.
            if (Errors["printer"] is null)
                ReceiptTest = new PrintTestResult(false, "Choose the receipt printer first.");
            return;
        }

        // Any form error blocks the test, since the receipt's layout depends on the paper and
        // margins.
        var device = FormDevice(out var errors);
        if (errors.Count > 0)
        {
            Errors = new ErrorBag(errors);
            ReceiptTest = new PrintTestResult(false, "Correct the margins first.");
            return;
        }

        var receipt = device.Apply(_shopReceipt());
        var profile = PrinterProfile.For(receipt, target, device.ReceiptLeftMarginMm, device.ReceiptRightMarginMm);
        // Built like a sale's receipt with this PC's columns, so the ruler shows whether the
        // margins and width fit.
        var request = ReceiptBuilder.TestPage(target, receipt, TestDrawer, kind == "urdu", profile.Columns) with { Logo = _logo?.Invoke() };
        try
        {
            IsBusy = true;
            // The mode comes from the form, not the saved file, so an unsaved mode can be tried
            // before it is saved.
            await _access.PrintReceipt(request, target, ModeFor(target), profile);
            ReceiptTest = new PrintTestResult(true, (PrinterTarget.IsNetwork(target)
                ? "Sent to the printer at " + target["tcp://".Length..] + ". "
                : "Sent to Windows' queue of " + target + ". ") + (kind == "urdu"
                    ? "Check that the Urdu line reads correctly."
                    : "The ruler should fill one line; check the cut, the barcode and the QR code."));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any failure except running out of memory becomes a message on the form instead of an
            // exception.
            ReceiptTest = new PrintTestResult(false, "Not sent: " + $"{PrintErrors.Describe(e, target)}.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>A calibration print on the chosen label printer: in the printer's own language when one is set, otherwise as pages through its Windows driver.</summary>
    [RelayCommand]
    private async Task PrintTestLabelAsync()
    {
        LabelTest = null;
        // The label test clears the error bag itself, since it does not call Target.
        Errors = ErrorBag.Empty;
        // The network entry has a non-empty value, so it passes here and its address is checked
        // further down.
        if (LabelPrinterChoice is not { Value.Length: > 0 } printer)
        {
            LabelTest = new PrintTestResult(false, "Choose the label printer first.");
            return;
        }

        var device = FormDevice(out var errors);
        // Only "label…" keys block this test; a bad receipt margin or A4 offset does not.
        if (errors.Keys.Any(k => k.StartsWith("label", StringComparison.Ordinal)))
        {
            Errors = new ErrorBag(errors);
            LabelTest = new PrintTestResult(false, "Correct the label offsets first.");
            return;
        }

        // With no test layout picked, the shop's default layout is used.
        var layout = TestLayout ?? _labels().DefaultLayout;
        var setup = device.LabelSetup();
        // When the settings give a label setup, the test goes as raw commands; otherwise it goes
        // as pages through the driver.
        if (setup is not null)
        {
            var target = LabelTarget(out var addressError);
            // A Windows printer's name is non-empty here, so this catches a null from a bad
            // network address; the fallback text covers a missing reason.
            if (target is not { Length: > 0 })
            {
                Errors = new ErrorBag(new Dictionary<string, string> { ["labelAddress"] = addressError ?? "Enter the label printer's IP address, like 192.168.1.60." });
                LabelTest = new PrintTestResult(false, "Correct the label printer's address first.");
                return;
            }
            // Any language other than "zpl" is named TSPL in the message.
            var words = setup.Language == "zpl" ? "ZPL" : "TSPL";
            var where = PrinterTarget.IsNetwork(target)
                ? "the label printer at " + target["tcp://".Length..]
                : "Windows' queue of " + target;

            try
            {
                IsBusy = true;
                // The commands are built off the UI thread, so the form stays responsive during
                // the build.
                var payload = await Task.Run(() => LabelCommands.Build(LabelCommands.TestJob(layout, device.LabelOffsetXMm, device.LabelOffsetYMm, _shopName?.Invoke()), setup));
                await _access.Raw(target, payload, "PriveLio label test");
                LabelTest = new PrintTestResult(true, $"Sent to {where} in {words} ({setup.Dpi} dpi): {layout.Name}. The frame should sit on each label's edge and the cross in its middle.");
            }
            catch (InvalidOperationException e)
            {
                LabelTest = new PrintTestResult(false, "Not sent: " + e.Message);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                LabelTest = new PrintTestResult(false, "Not sent: " + $"{PrintErrors.Describe(e, target)}.");
            }
            finally
            {
                IsBusy = false;
            }
            return;
        }

        try
        {
            IsBusy = true;
            // Rendered off the UI thread at the layout's page size for this PC's gap; PrintPages
            // then runs on the calling thread.
            var pages = await Task.Run(() => LabelPages(Pdf.LabelCalibrationPages(layout, device.LabelOffsetXMm, device.LabelOffsetYMm, device.LabelGapMm, _shopName?.Invoke()),
                layout, device.LabelGapMm));
            _access.PrintPages(printer.Value, pages, "PriveLio label test");
            LabelTest = new PrintTestResult(true, $"Sent to Windows' queue of {printer.Value}: {layout.Name}. The frame should sit on each label's edge and the cross in its middle.");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LabelTest = new PrintTestResult(false, "Not sent: " + $"{PrintErrors.Describe(e, printer.Value)}.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Pictures of A4 pages as print pages, in portrait or, when asked, landscape.</summary>
    public static IReadOnlyList<PrintPage> A4Pages(IReadOnlyList<byte[]> pictures, bool landscape = false) => pictures.Select(p => landscape
        ? new PrintPage(p, 297d, 210d)
        : new PrintPage(p, 210d, 297d)).ToList();

    /// <summary>Pictures of label pages as print pages, at the layout's page size for the given gap.</summary>
    public static IReadOnlyList<PrintPage> LabelPages(IReadOnlyList<byte[]> pictures, LabelLayoutDto layout, decimal gapMm)
    {
        // The layout decides the page size, in millimetres, from the gap given.
        var (width, height) = layout.Page(gapMm);
        return pictures.Select(p => new PrintPage(p, (double)width, (double)height)).ToList();
    }

    [RelayCommand]
    private async Task PrintTestA4Async()
    {
        A4Test = null;
        if (A4PrinterChoice is not { Value.Length: > 0 } printer)
        {
            A4Test = new PrintTestResult(false, "Choose the A4 printer first.");
            return;
        }

        var device = FormDevice(out var errors);
        // Only "a4…" keys block this test, so receipt and label errors do not stop it.
        if (errors.Keys.Any(k => k.StartsWith("a4", StringComparison.Ordinal)))
        {
            Errors = new ErrorBag(errors);
            A4Test = new PrintTestResult(false, "Correct the A4 offsets first.");
            return;
        }

        try
        {
            IsBusy = true;
            // The test page is drawn off the UI thread with this PC's unsaved A4 offset.
            var pages = await Task.Run(() => A4Pages(Pdf.A4TestPagePages(printer.Value, device.A4Offset), false));
            _access.PrintPages(printer.Value, pages, "PriveLio A4 test page");
            A4Test = new PrintTestResult(true, "Sent to Windows' queue of " + printer.Value + ". The frame should be 10 mm from every edge of the sheet.");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            A4Test = new PrintTestResult(false, "Not sent: " + $"{PrintErrors.Describe(e, printer.Value)}.");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
