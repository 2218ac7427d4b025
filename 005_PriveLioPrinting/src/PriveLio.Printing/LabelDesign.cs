using System.Globalization;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
///     What a label layout draws, and the words each of its elements prints.
/// </summary>
public static class LabelDesign
{
    /// <summary>One PostScript point: 25.4 / 72</summary>
    public const double MmPerPoint = 25.4 / 72;

    /// <summary>Line spacing of a Latin font, relative to its point size</summary>
    public const double InterLine = 1.5 * 0.806640625;

    /// <summary>Line spacing of Nastaliq: the vowel signs climb a full size above the line they sit in</summary>
    public const double NastaliqLine = 2.5;

    /// <summary>The code a test print carries</summary>
    public const string TestCode = "PRIVELIO-TEST";

    /// <summary>The alignments an element takes besides the start, as <see cref="LabelElementDto"/> spells them.</summary>
    public const string Center = LabelElementDto.Center, Right = LabelElementDto.Right;

    /// <summary>Height of one line, in millimetres</summary>
    public static double LineMm(decimal pt, bool urdu = false) =>
        (double)pt * MmPerPoint * (urdu ? NastaliqLine : InterLine);

    /// <summary>
    ///     What a layout draws, whichever way it came to exist. A layout with a real design on it
    ///     prints that design; one without is the named classic one, mapped onto positions.
    /// </summary>
    public static IReadOnlyList<LabelElementDto> ElementsOf(LabelLayoutDto layout) =>
        layout.IsDesigned ? layout.Elements : FromClassic(layout);

    /// <summary>
    ///     The classic layouts as one, so there is a single label builder and a single editor: their
    ///     padding, sizes and barcode bands are the named layout's own, kept whole and scaled to fit
    ///     a paper that is shorter than they were drawn for.
    /// </summary>
    public static IReadOnlyList<LabelElementDto> FromClassic(LabelLayoutDto layout)
    {
        var compact = LabelGeometry.Compact(layout);
        var (padX, padY) = LabelGeometry.Padding(layout);
        // The strip the content must fit inside: the paper less its padding.
        var (width, height) = ((double)layout.WidthMm - 2 * padX, (double)layout.HeightMm - 2 * padY);

        // Nominal sizes in points, scaled together if the paper is shorter than the text needs.
        var (name, price, detail, code) = (compact ? 7m : 8.5m, compact ? 8m : 10m, compact ? 5.5m : 6.5m, compact ? 6m : 7m);
        var urdu = compact ? 6.5m : 8m;
        var barcode = layout.Barcode != "none";
        var (nameMm, detailMm, urduMm, gapMm, barsMm, codeMm) = (
            !layout.ShowName && !layout.ShowPrice ? 0 : Math.Max(layout.ShowName ? LineMm(name) : 0, layout.ShowPrice ? LineMm(price) : 0),
            layout.ShowName ? LineMm(detail) : 0,
            layout.ShowUrduName ? LineMm(urdu, true) : 0,
            barcode ? (compact ? 1.0 : 2.0) : 0,
            barcode ? LabelGeometry.BarsHeightMm(layout) : 0,
            layout.ShowCode ? LineMm(code) : 0);
        var natural = nameMm + detailMm + urduMm + gapMm + barsMm + codeMm;
        var grow = natural > height && natural > 0 ? height / natural : 1;

        var elements = new List<LabelElementDto>();
        var at = (double)padY;

        // A gap beside the price column, so the name can never run under it; the barcode is
        // centred across the full width.
        var (priceColumn, priceBand) = (0.42, 1);
        if (layout.ShowName)
            elements.Add(new("name", Mm(padX), Mm(at), Mm(layout.ShowPrice ? width * (1 - priceColumn) - priceBand : width), Mm(Math.Max(LineMm(name) * grow, 1)), L(name), true));
        if (layout.ShowPrice)
            elements.Add(new("price", Mm(padX + width * (1 - priceColumn)), Mm(at), Mm(width * priceColumn), Mm(Math.Max(LineMm(price) * grow, 1)), L(price), true, "right"));
        at += nameMm * grow;
        if (layout.ShowName) { elements.Add(new("detail", Mm(padX), Mm(at), Mm(width), Mm(Math.Max(detailMm * grow, 1)), L(detail), false)); at += detailMm * grow; }
        if (layout.ShowUrduName) { elements.Add(new("urdu", Mm(padX), Mm(at), Mm(width), Mm(Math.Max(urduMm * grow, 1)), L(urdu), false, "right")); at += urduMm * grow; }

        if (barcode)
        {
            at += gapMm * grow;
            var barsWidth = Math.Min(LabelGeometry.BarsWidthMm(layout), width);
            elements.Add(new("barcode", Mm(padX + (width - barsWidth) / 2), Mm(at), Mm(barsWidth), Mm(Math.Max(barsMm * grow, 1)), L(code), false,
                "center", 0, null, true, layout.Barcode == "code128" ? "code128" : "auto", false));
            at += barsMm * grow;
        }

        if (layout.ShowCode)
            elements.Add(new("code", Mm(padX), Mm(at), Mm(width), Mm(Math.Max(codeMm * grow, 1)), L(code), false, "center"));

        return elements.Select(e => Inside(e, layout)).ToList();

        static decimal Mm(double mm) => Math.Round((decimal)mm, 1, MidpointRounding.AwayFromZero);

        decimal L(decimal pt) => Math.Round(pt * (decimal)grow * 2, MidpointRounding.AwayFromZero) / 2;
    }

    /// <summary>
    ///     Clamps an element inside the printable area, so a stale X/Y (an edit to a paper or a
    ///     rotation since it was saved) cannot drag it off the label.
    /// </summary>
    public static LabelElementDto Inside(LabelElementDto e, LabelLayoutDto layout)
    {
        var width = Math.Clamp(e.WidthMm, 0.1m, layout.WidthMm);
        var height = Math.Clamp(e.HeightMm, 0.1m, layout.HeightMm);
        var x = Math.Clamp(e.XMm, 0, layout.WidthMm - width);
        var y = Math.Clamp(e.YMm, 0, layout.HeightMm - height);
        return e with { XMm = x, YMm = y, WidthMm = width, HeightMm = height };
    }

    /// <summary>The words an element prints for one label, or <c>null</c> if it prints nothing</summary>
    public static string? Value(LabelElementDto e, LabelDto label, string shopName)
    {
        var data = e.Kind switch
        {
            "name"      => label.Title,
            "detail"    => Join(label.Detail, label.UnitName),
            "urdu"      => label.UrduName,
            "price"     => label.Price is { } p ? Price(p, e.Rupees) : null,
            "wholesale" => label.WholesalePrice is { } w ? Price(w, e.Rupees) : null,
            "unit"      => label.UnitLabel ?? label.UnitName,
            "sku"       => label.Sku,
            "code"      => label.Caption,
            "shop"      => shopName,
            "text"      => e.Text,
            "date"      => DateOf(e, label) is { } d ? Day(d) : null,
            _           => null
        };

        return string.IsNullOrWhiteSpace(data) ? null
            : e.Kind is "text" || string.IsNullOrWhiteSpace(e.Text) ? data.Trim()
            : $"{e.Text.Trim()} {data.Trim()}";
    }

    /// <summary>The date an element prints; the others print nothing when it has none</summary>
    public static DateOnly? DateOf(LabelElementDto e, LabelDto label) => e.Date switch
    {
        "packed" => label.PackedOn,
        "expiry" => label.ExpiryDate ?? (e.ExpiryDays > 0 && label.PackedOn is { } packed ? packed.AddDays(e.ExpiryDays) : null),
        _        => null
    };

    public static string Price(decimal amount, bool rupees) =>
        (rupees ? "Rs " : string.Empty) + amount.ToString("#,##0.##", CultureInfo.InvariantCulture);

    /// <summary>A calendar date in the one spelling a printed label uses, <c>dd-MM-yyyy</c></summary>
    public static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    ///     Does the text carry right-to-left letters? Hebrew, Arabic and Urdu, with their
    ///     presentation forms.
    /// </summary>
    public static bool HasRightToLeft(string text) => text.Any(c =>
        c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF');

    private static string? Join(string? a, string? b) =>
        string.Join(" · ", new[] { a, b }.Where(x => !string.IsNullOrWhiteSpace(x))) is { Length: > 0 } s ? s : null;

    /// <summary>The GTIN of a product wearing a given <b>number</b>, with its own check digit</summary>
    private static string Gtin(string body) => body + Barcodes.GtinCheckDigit(body.AsSpan());

    /// <summary>
    ///     The stock product a test print is made of. Stable catalogue numbers, but each symbology
    ///     is given a number of its own length.
    /// </summary>
    public static LabelDto Sample(DateOnly? today = null)
    {
        var packed = today ?? new DateOnly(2026, 10, 5);

        const string number = TestCode;
        var (ean13, ean8) = (Gtin("200000000001"), Gtin("2000001"));

        return new LabelDto(
            Title: @"Sample item (test)",
            Detail: "1 kg pack · Test label",
            UnitName: null,
            Price: 250m,
            Caption: number,
            Symbology: "code128",
            Code: number,
            Copies: 1,
            UrduName: @"نمونہ لیبل",
            Sku: "IT-TEST-000001",
            WholesalePrice: 230m,
            UnitLabel: @"Pack",
            ExpiryDate: packed.AddDays(180),
            PackedOn: packed,
            // One code per symbology the designer can choose.
            Codes: new Dictionary<string, LabelCodeDto>
            {
                ["auto"]    = new(number, "code128"),
                ["ean13"]   = new(ean13, "ean13"),
                ["ean8"]    = new(ean8, "ean8"),
                ["upca"]    = new(Gtin("02000000001"), "upca"),
                ["code128"] = new(number, "code128"),
                ["code39"]  = new(number, "code39"),
                ["itf14"]   = new("0" + ean13, "itf14"),
                ["qr"]      = new(number, "qr")
            });
    }
}
