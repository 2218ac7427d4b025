using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One saved label's size and contents, in the form fields the cashier types into: the
/// label's name, whether it is an A4 sheet of labels or a roll of one image a page, the
/// label size in mm, how many across and down an A4 sheet and the gap between them, and
/// which of the name, the Urdu line, the price and the catalogue code to print.
/// </summary>
public sealed partial class LabelLayoutRow : ObservableObject
{
    private readonly Action<LabelLayoutRow> _madeDefault;

    /// <param name="layout">The row to edit, already normalised.</param>
    /// <param name="isDefault">Whether this layout is one the whole shop prints on.</param>
    /// <param name="madeDefault">
    /// Called when this layout is marked as the shop's default, so the list can unmark the
    /// others: a layout is one the shop prints on or it is not.
    /// </param>
    public LabelLayoutRow(LabelLayoutDto layout, bool isDefault, Action<LabelLayoutRow> madeDefault)
    {
        _madeDefault = madeDefault;
        Id = layout.Id;
        _name = layout.Name;
        _kind = Kinds.FirstOrDefault(k => k.Value == layout.Kind) ?? Kinds[0];
        _width = Text(layout.WidthMm);
        _height = Text(layout.HeightMm);
        _columns = layout.Columns.ToString(CultureInfo.InvariantCulture);
        _rows = layout.Rows.ToString(CultureInfo.InvariantCulture);
        _gapX = Text(layout.GapXMm);
        _gapY = Text(layout.GapYMm);
        _showName = layout.ShowName;
        _showUrduName = layout.ShowUrduName;
        _showPrice = layout.ShowPrice;
        _showCode = layout.ShowCode;
        _barcode = Barcodes.FirstOrDefault(b => b.Value == layout.Barcode) ?? Barcodes[0];
        _isDefault = isDefault;
        _elements = layout.IsDesigned ? layout.Elements : null;
    }

    /// <summary>The kinds of label layout: an A4 sheet or a roll.</summary>
    public static readonly IReadOnlyList<ChoiceOption> Kinds =
    [
        new("sheet", "A4 sheet of labels"),
        new("roll", "Roll (one label per page)"),
    ];

    /// <summary>Which barcode goes on a label.</summary>
    public static readonly IReadOnlyList<ChoiceOption> Barcodes =
    [
        new("auto", "Automatic: EAN-13 for a valid EAN or UPC, otherwise Code 128 of the SKU"),
        new("code128", "Always Code 128 of the SKU"),
        new("none", "No barcode (a shelf label)"),
    ];

    /// <summary>The layout's id, or an empty string for a new layout.</summary>
    public string Id { get; set; }

    /// <summary>The painting of each label, or <see langword="null"/> when it is read from the fields below.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDesigned), nameof(IsFields), nameof(DesignSummary))]
    private IReadOnlyList<LabelElementDto> _elements;

    /// <summary>Whether the label is painted by the designer rather than read from the fields below.</summary>
    public bool IsDesigned
    {
        get
        {
            var elements = Elements;
            return elements is { Count: > 0 };
        }
    }

    /// <summary>Whether the fields below say what is on the label.</summary>
    public bool IsFields => !IsDesigned;

    /// <summary>What the fields section says about the label, depending on whether it is designed.</summary>
    public string DesignSummary
    {
        get
        {
            if (!IsDesigned)
            {
                return "The fields below say what is on the label. Open the designer to place them " +
                       "yourself, add a line, a date or other barcode types.";
            }
            var count = Elements.Count;
            return $"Designed: {count} thing{(count == 1 ? string.Empty : "s")} placed on the label. " +
                   "Open the designer to change it.";
        }
    }

    /// <summary>Renders a preview of this label from its current values, with sample contents, also for a layout the cashier has not yet saved.</summary>
    /// <param name="shopName">The shop's name, printed on the sample label.</param>
    public async Task RefreshPreviewAsync(string shopName)
    {
        // Read from the open fields, so the preview follows what is typed, saved or not.
        var layout = Peek();
        var png = await Task.Run(() => Pdf.LabelPreview(layout, LabelDesign.Sample(default), shopName, 150, false));
        PreviewPng = png;
    }

    /// <summary>The rendered preview of the label.</summary>
    [ObservableProperty]
    private byte[] _previewPng;

    /// <summary>Whether this row is the A4 sheet kind, which takes columns, rows and the gaps between them.</summary>
    public bool IsSheet => Kind.Value == "sheet";

    /// <summary>The label's name, trimmed, for the expander's header.</summary>
    public string Heading => string.IsNullOrWhiteSpace(Name) ? "New layout" : Name.Trim();

    /// <summary>
    /// What the layout comes to, for the expander's header: how much of a sheet or roll it
    /// fills, or what is amiss with the sizes. Reads the fields as they are typed, so the
    /// header always matches the open editor.
    /// </summary>
    public string Summary
    {
        get
        {
            var layout = Read(out _);
            if (layout is null)
            {
                return "Enter the label's size in mm.";
            }
            if (!layout.IsSheet)
            {
                return $"One {layout.WidthMm:0.#} × {layout.HeightMm:0.#} mm label per page. " +
                       "Set the same label size in the label printer's Windows driver.";
            }
            return layout.SheetMarginLeftMm < 0 || layout.SheetMarginTopMm < 0
                ? "These labels do not fit an A4 sheet (210 × 297 mm)."
                : $"{layout.PerPage} labels per A4 sheet, {layout.SheetMarginLeftMm:0.##} mm from " +
                  $"the left and right edges and {layout.SheetMarginTopMm:0.##} mm from the top and bottom.";
        }
    }

    /// <summary>The layout built from the open fields, for the preview; the same call as ToDto without showing the errors.</summary>
    public LabelLayoutDto Peek() => Read(out _);

    /// <summary>
    /// Builds the layout to save, or <see langword="null"/> when a size was left out or
    /// mistyped. What is wrong is shown under the offending fields.
    /// </summary>
    public LabelLayoutDto ToDto()
    {
        var layout = Read(out var errors);
        Errors = new ErrorBag(errors);
        return layout;
    }

    private LabelLayoutDto Read(out Dictionary<string, string> errors)
    {
        errors = [];
        var bad = errors;
        var name = (Name ?? string.Empty).Trim();
        var sheet = IsSheet;
        var layout = new LabelLayoutDto(
            Id,
            name,
            Kind.Value,
            Mm(Width, "widthMm"),
            Mm(Height, "heightMm"),
            // Columns, rows and gaps belong to the sheet; a roll stores one label with no gaps.
            sheet ? Whole(Columns, "columns") : 1,
            sheet ? Whole(Rows, "rows") : 1,
            sheet ? Mm(GapX, "gapXMm") : 0,
            sheet ? Mm(GapY, "gapYMm") : 0,
            ShowName,
            ShowUrduName,
            ShowPrice,
            ShowCode,
            Barcode.Value,
            IsDesigned ? Elements : null);

        return errors.Count > 0 ? null : layout;

        decimal Mm(string typed, string field)
        {
            if (decimal.TryParse((typed ?? string.Empty).Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                    out var v))
            {
                return v;
            }
            bad[field] = "Enter a number of mm.";
            return 0;
        }

        int Whole(string typed, string field)
        {
            if (int.TryParse((typed ?? string.Empty).Trim(),
                    System.Globalization.NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var v))
            {
                return v;
            }
            bad[field] = "Enter a whole number.";
            return 0;
        }
    }

    private static string Text(decimal mm) => mm.ToString("0.##", CultureInfo.InvariantCulture);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading))]
    private string _name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSheet), nameof(Summary))]
    private ChoiceOption _kind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _width;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _height;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _columns;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _rows;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _gapX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _gapY;

    [ObservableProperty]
    private bool _showName;

    [ObservableProperty]
    private bool _showUrduName;

    [ObservableProperty]
    private bool _showPrice;

    [ObservableProperty]
    private bool _showCode;

    [ObservableProperty]
    private ChoiceOption _barcode;

    [ObservableProperty]
    private bool _isDefault;

    partial void OnIsDefaultChanged(bool value)
    {
        if (value)
        {
            _madeDefault(this);
        }
    }

    [ObservableProperty]
    private ErrorBag _errors = ErrorBag.Empty;
}
