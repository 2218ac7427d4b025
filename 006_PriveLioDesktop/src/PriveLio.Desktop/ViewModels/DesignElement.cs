/*
 * Holds one element of a label while it is edited in the designer: it is built from a
 * LabelElementDto and turned back into one by ToDto. Millimetre values and the chosen options are
 * observable properties, and the pixel properties are worked out from them and the owner's Zoom on
 * each read. Changes to position, size and the look properties listed in OnPropertyChanged are
 * passed on to the owner through ElementChanged.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One placed thing on the sheet. X, Y, Width and Height are in millimetres; the screen pixels are
/// worked out from these and the designer's zoom when they are asked for.
/// </summary>
public sealed partial class DesignElement : ObservableObject
{
    /// <summary>
    /// The owner supplies Zoom for the pixel properties and is told through ElementChanged whenever
    /// the element changes.
    /// </summary>
    private readonly LabelDesignerViewModel _owner;

    public DesignElement(LabelDesignerViewModel owner, LabelElementDto e)
    {
        _owner = owner;
        Kind = e.Kind;
        _x = e.XMm;
        _y = e.YMm;
        _width = e.WidthMm;
        _height = e.HeightMm;
        _fontPt = e.FontPt;
        _bold = e.Bold;
        // A value that is not in the option list falls back to the first option, so the property
        // is never null.
        _align = LabelDesignerViewModel.Aligns.FirstOrDefault(a => a.Value == e.Align)
                 ?? LabelDesignerViewModel.Aligns[0];
        // The options hold rotation as text, so the number is formatted with the invariant culture
        // to match, for example 90 becomes "90".
        _rotation = LabelDesignerViewModel.Rotations.FirstOrDefault(r => r.Value == e.Rotation.ToString(CultureInfo.InvariantCulture))
                    ?? LabelDesignerViewModel.Rotations[0];
        _text = e.Text ?? string.Empty;
        _rupees = e.Rupees;
        _symbology = LabelDesignerViewModel.Symbologies.FirstOrDefault(s => s.Value == e.Symbology)
                     ?? LabelDesignerViewModel.Symbologies[0];
        _humanReadable = e.HumanReadable;
        // Unlike the other lists, an unknown date falls back to the second option, Dates[1].
        _date = LabelDesignerViewModel.Dates.FirstOrDefault(d => d.Value == e.Date)
                ?? LabelDesignerViewModel.Dates[1];
        // Expiry days are kept as text for editing and parsed back in ToDto.
        _expiryDays = e.ExpiryDays.ToString(CultureInfo.InvariantCulture);
        _lineMm = e.LineMm;
    }

    public string Kind { get; }
    public string Title => LabelDesignerViewModel.Words(Kind);
    /// <summary>
    /// A kind that is not in the palette gets the "bi-square" icon.
    /// </summary>
    public string Icon => LabelDesignerViewModel.Palette.FirstOrDefault(p => p.Kind == Kind)?.Icon ?? "bi-square";

    public bool IsText => LabelElementDto.IsText(Kind);
    public bool IsBarcode => Kind == "barcode";
    public bool IsDate => Kind == "date";
    public bool IsBox => Kind == "box";
    public bool IsPrice => Kind is "price" or "wholesale";
    public bool IsFreeText => Kind == "text";
    public bool HasFont => IsText || IsBarcode;
    public string TextLabel => IsFreeText ? "Words" : "Words before it (optional)";

    // the screen position, in pixels
    public double Left => (double)X * _owner.Zoom;
    public double Top => (double)Y * _owner.Zoom;
    /// <summary>
    /// The pixel size never drops below 2, so an element 0 mm wide is still drawn 2 px wide.
    /// </summary>
    public double PxWidth => Math.Max(2, (double)Width * _owner.Zoom);
    public double PxHeight => Math.Max(2, (double)Height * _owner.Zoom);
    public string Where => $"{Width:0.#} × {Height:0.#} mm at {X:0.#}, {Y:0.#}";

    /// <summary>
    /// When only the zoom changes, the millimetre values stay the same and their setters never run,
    /// so this raises the four pixel notifications by hand.
    /// </summary>
    public void Rezoom()
    {
        OnPropertyChanged(nameof(Left));
        OnPropertyChanged(nameof(Top));
        OnPropertyChanged(nameof(PxWidth));
        OnPropertyChanged(nameof(PxHeight));
    }

    /// <summary>
    /// This raises the changed pixel property and the Where text, then reports the element to the
    /// owner.
    /// </summary>
    private void Moved(string screen)
    {
        OnPropertyChanged(screen);
        OnPropertyChanged(nameof(Where));
        _owner.ElementChanged(this);
    }

    [ObservableProperty] private decimal _x;
    [ObservableProperty] private decimal _y;
    [ObservableProperty] private decimal _width;
    [ObservableProperty] private decimal _height;
    [ObservableProperty] private decimal _fontPt;
    [ObservableProperty] private bool _bold;
    [ObservableProperty] private ChoiceOption _align;
    [ObservableProperty] private ChoiceOption _rotation;
    [ObservableProperty] private string _text;
    [ObservableProperty] private bool _rupees;
    [ObservableProperty] private ChoiceOption _symbology;
    [ObservableProperty] private bool _humanReadable;
    [ObservableProperty] private ChoiceOption _date;
    [ObservableProperty] private string _expiryDays;
    [ObservableProperty] private decimal _lineMm;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private ErrorBag _errors = ErrorBag.Empty;

    /// <summary>
    /// Each coordinate refreshes only its own pixel property, for example X refreshes Left.
    /// </summary>
    partial void OnXChanged(decimal value) => Moved(nameof(Left));
    partial void OnYChanged(decimal value) => Moved(nameof(Top));
    partial void OnWidthChanged(decimal value) => Moved(nameof(PxWidth));
    partial void OnHeightChanged(decimal value) => Moved(nameof(PxHeight));

    /// <summary>
    /// Position and size are not in this list because Moved already reports them, so they reach the
    /// owner once. IsSelected and Errors are not reported.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // anything that changes how it looks is reported to the designer
        switch (e.PropertyName)
        {
            case nameof(Text) or nameof(FontPt) or nameof(Bold) or nameof(Align) or nameof(Rotation)
                or nameof(Rupees) or nameof(Date) or nameof(ExpiryDays) or nameof(Symbology) or nameof(HumanReadable)
                or nameof(LineMm):
                _owner.ElementChanged(this);
                break;
        }
    }

    /// <summary>
    /// Millimetres are rounded to 0.1 and the font to the nearest half point: 9.3 becomes 18.6,
    /// then 19, then 9.5. Fields that don't fit the kind get fixed values: Text is null, Symbology
    /// is "auto", Date is null, ExpiryDays is 0 and LineMm is 0.3. Blank text also becomes null,
    /// and expiry days that don't parse become 0.
    /// </summary>
    public LabelElementDto ToDto() => new(
        Kind,
        XMm: Math.Round(X, 1),
        YMm: Math.Round(Y, 1),
        WidthMm: Math.Round(Width, 1),
        HeightMm: Math.Round(Height, 1),
        FontPt: Math.Round(FontPt * 2, MidpointRounding.AwayFromZero) / 2,
        Bold: Bold,
        Align: Align.Value,
        Rotation: int.Parse(Rotation.Value, CultureInfo.InvariantCulture),
        Text: IsText ? (string.IsNullOrWhiteSpace(Text) ? null : Text.Trim()) : null,
        Rupees: Rupees,
        Symbology: IsBarcode ? Symbology.Value : "auto",
        HumanReadable: HumanReadable,
        Date: IsDate ? Date.Value : null,
        ExpiryDays: IsDate && Date.Value == "expiry" && int.TryParse(ExpiryDays, out var d) ? d : 0,
        LineMm: IsBox ? Math.Round(LineMm, 1) : 0.3m);
}
