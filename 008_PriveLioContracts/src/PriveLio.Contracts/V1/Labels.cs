using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One element on a label. Sizes are metric (millimetres) and text sizes are points.
/// </summary>
/// <param name="Kind">
/// What to print: one of <see cref="Kinds"/>.
/// </param>
/// <param name="XMm">Left edge, in millimetres from the label's left edge.</param>
/// <param name="YMm">Top edge, in millimetres from the label's top edge.</param>
/// <param name="WidthMm">Box width in millimetres.</param>
/// <param name="HeightMm">Box height in millimetres.</param>
/// <param name="FontPt">Text size in points.</param>
/// <param name="Bold">Heavier weight.</param>
/// <param name="Align">Horizontal alignment within the element: <see cref="Left"/>, <see cref="Center"/> or <see cref="Right"/>.</param>
/// <param name="Rotation">
/// Clockwise degrees — one of <see cref="Rotations"/>. At 90 or 270 the element
/// is <see cref="Sideways"/>.
/// </param>
/// <param name="Text">Fixed text for a <see cref="FreeText"/> element.</param>
/// <param name="Rupees">A <see cref="Price"/> element prefixes the rupee sign.</param>
/// <param name="Symbology">
/// A <see cref="Barcode"/> element's symbology — one of <see cref="LabelSymbology"/>'s,
/// <see cref="LabelSymbology.Auto"/> by default. Meaningless on any other kind.
/// </param>
/// <param name="HumanReadable">A <see cref="Barcode"/> element prints its digits beneath the bars.</param>
/// <param name="Date">
/// A <see cref="DateKind"/> element's date — one of <see cref="Dates"/>.
/// Meaningless on any other kind.
/// </param>
/// <param name="ExpiryDays">
/// A <see cref="DateKind"/> element's expiry: packed-on plus this many days.
/// Meaningless on any other kind.
/// </param>
/// <param name="LineMm">
/// A <see cref="Line"/> element's stroke width in millimetres. Meaningless on any
/// other kind.
/// </param>
public sealed record LabelElementDto(
    string Kind,
    decimal XMm,
    decimal YMm,
    decimal WidthMm,
    decimal HeightMm,
    decimal FontPt = 8,
    bool Bold = false,
    string Align = LabelElementDto.Left,
    int Rotation = 0,
    string? Text = null,
    bool Rupees = true,
    string Symbology = LabelSymbology.Auto,
    bool HumanReadable = true,
    string? Date = null,
    int ExpiryDays = 0,
    decimal LineMm = 0.3m)
{
    public const string Name = "name";
    public const string Detail = "detail";
    public const string Urdu = "urdu";
    public const string Price = "price";
    public const string Wholesale = "wholesale";
    public const string Unit = "unit";
    public const string Sku = "sku";
    public const string Code = "code";
    public const string Barcode = "barcode";
    public const string Shop = "shop";
    public const string FreeText = "text";
    public const string DateKind = "date";
    public const string Line = "line";
    public const string Box = "box";

    public const string Left = "left";
    public const string Center = "center";
    public const string Right = "right";

    public const string Packed = "packed";
    public const string Expiry = "expiry";

    public const int MaxText = 40;

    /// <summary>
    /// Text kinds — everything that is <i>said</i> rather than drawn.
    /// Barcodes, rules and boxes are drawn.
    /// </summary>
    public static bool IsText(string kind) =>
        kind != Barcode && kind != Line && kind != Box;

    [JsonIgnore]
    public bool Sideways => Rotation is 90 or 270;

    public static IReadOnlyList<string> Kinds { get; } =
        [Name, Detail, Urdu, Price, Wholesale, Unit, Sku, Code, Barcode, Shop, FreeText, DateKind, Line, Box];

    public static IReadOnlyList<string> Aligns { get; } = [Left, Center, Right];

    public static IReadOnlyList<int> Rotations { get; } = [0, 90, 180, 270];

    public static IReadOnlyList<string> Dates { get; } = [Packed, Expiry];
}

/// <summary>
/// How a <see cref="LabelElementDto"/> Barcode element encodes its data.
/// </summary>
public static class LabelSymbology
{
    /// <summary>The element's default.</summary>
    public const string Auto = "auto";
    public const string Ean13 = "ean13";
    public const string Ean8 = "ean8";
    public const string UpcA = "upca";
    public const string Code128 = "code128";
    public const string Code39 = "code39";
    public const string Itf14 = "itf14";
    public const string Qr = "qr";

    public const string None = "none";

    /// <summary>A display name for a symbology.</summary>
    public static string Words(string symbology) => symbology switch
    {
        Auto => "Automatic",
        Ean13 => "EAN-13",
        Ean8 => "EAN-8",
        UpcA => "UPC-A",
        Code128 => "Code 128",
        Code39 => "Code 39",
        Itf14 => "ITF-14",
        Qr => "QR code",
        _ => symbology,
    };

    public static IReadOnlyList<string> All { get; } =
        [Auto, Ean13, Ean8, UpcA, Code128, Code39, Itf14, Qr];
}

/// <summary>A printed code and its symbology.</summary>
public sealed record LabelCodeDto(
    string Code,
    string Symbology);

/// <summary>The command language a label printer is driven with.</summary>
public static class LabelPrinterLanguage
{
    public const string Driver = "driver";
    public const string Zpl = "zpl";
    public const string Tspl = "tspl";

    /// <summary>Whether the language is sent to the printer as raw commands.</summary>
    public static bool IsRaw(string language) =>
        language == Zpl || language == Tspl;

    public static IReadOnlyList<string> All { get; } = [Driver, Zpl, Tspl];
}

/// <summary>The kind of label stock loaded in the printer.</summary>
public static class LabelMedia
{
    public const string Gap = "gap";
    public const string Mark = "mark";
    public const string Continuous = "continuous";

    public static IReadOnlyList<string> All { get; } = [Gap, Mark, Continuous];
}

/// <summary>A request to preview one product's label with a given layout.</summary>
public sealed record LabelPreviewRequest(
    Guid ProductId,
    Guid? UnitId,
    LabelLayoutDto Layout,
    DateOnly? PackedOn = null);

/// <summary>One product to print labels for, and how many copies.</summary>
public sealed record LabelItemInput(
    Guid ProductId,
    Guid? UnitId,
    int Copies,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? ExpiryDate = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BatchNo = null);
