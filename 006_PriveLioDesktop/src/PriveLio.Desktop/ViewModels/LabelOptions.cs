namespace PriveLio.Desktop.ViewModels;

using System.Globalization;
using System.Windows.Controls;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

/// <summary>The label printer's settings: the printer itself, the language it is sent, and its roll and print options.</summary>
public sealed partial class PrinterSettingsViewModel
{
    public bool HasLabelPrinter => LabelPrinterChoice?.Value is { Length: > 0 };

    /// <summary>How labels reach the printer: as page pictures through its Windows driver, or in the printer's own language, ZPL or TSPL.</summary>
    public IReadOnlyList<ChoiceOption> LabelLanguages { get; } = new[]
    {
        new ChoiceOption("driver", "Through its Windows driver (page pictures)"),
        new ChoiceOption("zpl", "ZPL: Zebra and compatible printers"),
        new ChoiceOption("tspl", "TSPL: TSC, Xprinter and many others"),
    };

    /// <summary>How many dots a millimetre the printer has.</summary>
    public IReadOnlyList<ChoiceOption> LabelDpis { get; } = [new( "203","203 dpi (8 dots a mm)"), new("300", "300 dpi (12 dots a mm)")];

    /// <summary>How a roll's labels are separated: a gap between them, a black mark, or nothing at all.</summary>
    public IReadOnlyList<ChoiceOption> LabelMedias { get; } = new[]
    {
        new ChoiceOption("gap", "A gap between labels"), new ChoiceOption("mark", "A black mark on the back"),
        new ChoiceOption("continuous", "Continuous paper (no gap)"),
    };

    /// <summary>The print darkness, 1 to 15, or as the printer is set.</summary>
    public IReadOnlyList<ChoiceOption> LabelDarknesses { get; } =
        new[] { new ChoiceOption(string.Empty, "As the printer is set") }
            .Concat(from n in Enumerable.Range(1, 15)
                    select new ChoiceOption(n.ToString(CultureInfo.InvariantCulture), $"{n} of 15")).ToList();

    /// <summary>The print speed, 2 to 6 inches a second, or as the printer is set.</summary>
    public IReadOnlyList<ChoiceOption> LabelSpeeds { get; } =
        new[] { new ChoiceOption(string.Empty, "As the printer is set") }
            .Concat(from n in Enumerable.Range(2, 5)
                    select new ChoiceOption(n.ToString(CultureInfo.InvariantCulture), $"{n} inches a second")).ToList();

    public bool IsLabelRaw => LabelPrinterLanguage.IsRaw(LabelLanguage?.Value);

    public bool IsLabelDriver => !IsLabelRaw;

    /// <summary>Sending straight to the printer's port means typing its address.</summary>
    public bool IsLabelNetwork => IsLabelRaw && LabelPrinterChoice?.Value == NetworkChoice;

    /// <summary>What the chosen language decides, in one line.</summary>
    public string LabelLanguageNote => LabelLanguage?.Value switch
    {
        "zpl" or "tspl" =>
            "PriveLio sends the label in the printer's own language: text in the printer's font, Urdu as a picture, barcodes made by the printer. Roll layouts only; A4 sheets go through the Windows driver or as a PDF.",
        _ => "Barcode labels print here through the printer's Windows driver, as pictures of the page. Without a label printer, the label dialog makes a PDF for any printer.",
    };

    /// <summary>The printers fetched when the tab was built, which a RAW choice is built from too.</summary>
    private IReadOnlyList<PrinterInfo> _found = [];

    /// <summary>Sets the printers the label choices are built from, without asking Windows.</summary>
    internal void SampleLabelPrinters(IReadOnlyList<PrinterInfo> printers) => _found = printers;

    /// <summary>A label printer's choices: none, this PC's printers, the saved one even when this PC cannot see it, and, for a printer's own language, a network printer.</summary>
    private List<ChoiceOption> LabelChoices(IReadOnlyList<PrinterInfo> found)
    {
        var saved = _terminal.Printing.LabelPrinterName;
        var choices = WindowsChoices(found, PrinterTarget.IsNetwork(saved) ? null : saved, "No label printer: labels are made as a PDF");
        if (IsLabelRaw)
            choices.Add(new ChoiceOption(NetworkChoice, "Network label printer (IP address)…"));
        return choices;
    }

    /// <summary>Offers the shop's current label layouts for the test print, keeping the chosen one where it still exists.</summary>
    public void LayoutsChanged()
    {
        var labels = _labels();
        var id = TestLayout?.Id;
        TestLayouts = labels.Layouts;
        TestLayout = labels.Find(id) ?? labels.DefaultLayout;
    }

    /// <summary>The choices follow the language, keeping the chosen printer where it is still offered.</summary>
    partial void OnLabelLanguageChanged(ChoiceOption value)
    {
        LabelPrinterChoices = LabelChoices(_found);
        var chosen = LabelPrinterChoice;
        if (chosen is not null)
            LabelPrinterChoice = LabelPrinterChoices.FirstOrDefault(c => c.Value == chosen.Value) ?? LabelPrinterChoices[0];
        OnPropertyChanged(nameof(IsLabelNetwork));
    }

    /// <summary>Whether the label printer is reached by its address depends on the choice.</summary>
    partial void OnLabelPrinterChoiceChanged(ChoiceOption value) => OnPropertyChanged(nameof(IsLabelNetwork));
}
