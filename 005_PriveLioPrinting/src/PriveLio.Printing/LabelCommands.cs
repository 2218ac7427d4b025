using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// Turns a label job into the commands a label printer takes: <b>ZPL</b> or <b>TSPL</b>. Each language
/// gets the same layouts and the same marks.
///
/// <para>The commands are plain bytes, so a layout, a label and a setup become output that can be checked
/// without a printer: ZPL's ^XA/^XZ framing and TSPL's CLS/PRINT framing.</para>
///
/// <para>Text a printer font can draw goes out as printer text. Anything else, Urdu among it, is drawn
/// into a bitmap and sent to the printer as an image.</para>
///
/// <para><c>^LH</c> stays 0,0 and every position is an absolute <c>^FO</c> from the label's corner
/// (TSPL's <c>REFERENCE 0,0</c>). Offsets move every mark and are clamped at the label's edge. A ZPL text
/// line is a <c>^FB</c> block as wide as its slot, so it aligns within the slot and not across the
/// label.</para>
/// </summary>
public static class LabelCommands
{
    /// <summary>Builds the command block for one job: repeated per label and per copy.</summary>
    public static byte[] Build(LabelJobDto job, LabelPrinterSetup setup) => setup.Language switch
    {
        "zpl" => Zpl(job, setup),
        "tspl" => Tspl(job, setup),
        _ => throw new ArgumentException(
            $"'{setup.Language}' is not a label printer language (ZPL or TSPL).", nameof(setup)),
    };

    /// <summary>
    /// A test print: the layout with a frame around the whole label and a 6 mm cross at its centre, on a
    /// sample label printed twice, so the label's position and the offsets can be checked.
    /// </summary>
    public static LabelJobDto TestJob(
        LabelLayoutDto layout, decimal offsetXMm, decimal offsetYMm, string shopName)
    {
        var width = layout.WidthMm;
        var height = layout.HeightMm;
        var frame = new LabelElementDto(
            "box", 0m, 0m, width, height, 8m, false, "left", 0, null, true, "auto", true, null, 0, 0.3m);
        var crossX = new LabelElementDto(
            "line", Math.Round(width / 2 - 3, 1), Math.Round(height / 2 - 0.15m, 1), 6m, 0.3m, 8m,
            false, "left", 0, null, true, "auto", true, null, 0, 0.3m);
        var crossY = new LabelElementDto(
            "line", Math.Round(width / 2 - 0.15m, 1), Math.Round(height / 2 - 3, 1), 0.3m, 6m, 8m,
            false, "left", 0, null, true, "auto", true, null, 0, 0.3m);
        var test = layout with
        {
            Elements = [frame, crossX, crossY, ..LabelDesign.ElementsOf(layout)],
        };
        var sample = LabelDesign.Sample() with { Copies = 2 };
        return new LabelJobDto(test, [sample], 0, offsetXMm, offsetYMm, 0m, shopName);
    }

    /// <summary>
    /// What a layout puts on one label, in dots and in the layout's own order, with the offsets applied
    /// and clamped at the label's edge. Both printer languages are written from these marks.
    /// </summary>
    public static IReadOnlyList<Mark> Marks(
        LabelLayoutDto layout, LabelDto label, string shopName, LabelPrinterSetup setup,
        decimal offsetXMm = 0m, decimal offsetYMm = 0m)
    {
        var dx = setup.Dots(offsetXMm);
        var dy = setup.Dots(offsetYMm);
        var marks = new List<Mark>();
        foreach (var e in LabelDesign.ElementsOf(layout))
        {
            var x = Math.Max(0, setup.Dots(e.XMm) + dx);
            var y = Math.Max(0, setup.Dots(e.YMm) + dy);
            var w = Math.Max(1, setup.Dots(e.WidthMm));
            var h = Math.Max(1, setup.Dots(e.HeightMm));
            switch (e.Kind)
            {
                case "line":
                    marks.Add(new BarMark(x, y, w, h));
                    break;
                case "box":
                    var line = Math.Clamp(setup.Dots(e.LineMm), 1, Math.Max(1, Math.Min(w, h) / 2));
                    marks.Add(new FrameMark(x, y, w, h, line));
                    break;
                case "barcode":
                    var code = label.CodeFor(e.Symbology);
                    if (code is not null) marks.Add(BarcodeOf(e, code, x, y, w, h, setup));
                    break;
                default:
                    var text = LabelDesign.Value(e, label, shopName);
                    if (text is null) break;
                    var printable = PrinterText(text);
                    var point = setup.PointDots(e.FontPt);
                    var lines = e.Rotation != 0 ? 1 : Math.Max(1, h / point);
                    if (e.Kind != "urdu" && printable is not null)
                        marks.Add(new TextMark(x, y, e.Sideways ? h : w, e.Sideways ? w : h,
                            e.Rotation, point, printable, e.Align, e.Bold, lines));
                    else
                    {
                        // The text is drawn into its slot with a pad on every side; whatever of the pad
                        // falls left of or above the label's edge is cut off, so the glyphs stay where
                        // the slot puts them.
                        var pad = setup.Dots(3);
                        var drawn = LabelBitmaps.Text(
                            text, e, setup.Dpi, w, h, pad);
                        var shiftX = x - pad;
                        var shiftY = y - pad;
                        var cutX = Math.Max(0, -shiftX);
                        var cutY = Math.Max(0, -shiftY);
                        if (cutX > 0 || cutY > 0)
                        {
                            var clipped = drawn;
                            drawn = MonochromeImage.Pack(
                                w + 2 * pad - cutX, h + 2 * pad - cutY,
                                (px, py) => clipped.IsBlack(px + cutX, py + cutY));
                        }
                        marks.Add(new BitmapMark(Math.Max(0, shiftX), Math.Max(0, shiftY), w + 2 * pad - cutX, drawn));
                    }
                    break;
            }
        }
        return marks;
    }

    private static Mark BarcodeOf(
        LabelElementDto e, LabelCodeDto code, int x, int y, int w, int h, LabelPrinterSetup setup)
    {
        var readout = e.HumanReadable
            ? Math.Max(1, setup.Dots((decimal)LabelDesign.LineMm(e.FontPt)))
            : 0;
        if (code.Symbology == "qr")
        {
            // QR grows in both directions at once; fit the short side of the box.
            var qr = QrCode.Encode(code.Code);
            var module = Math.Clamp(Math.Max(1, Math.Min(w, h - readout)) / qr.Size, 1, 10);
            var side = module * qr.Size;
            var along = e.Align switch { "center" => (w - side) / 2, "right" => w - side, _ => 0 };
            return new QrMark(x + Math.Max(0, along), y, module, code.Code, qr.Size);
        }
        var bars = Barcodes.Bars(Barcodes.Linear(code.Code, code.Symbology)).Length;
        var along2 = e.Sideways ? h : w;
        var across = e.Sideways ? w : h;
        var narrow = Math.Clamp(along2 / bars, 1, 10);
        var length = bars * narrow;
        var high = Math.Max(1, across - readout);
        var offset = e.Align switch { "center" => (along2 - length) / 2, "right" => along2 - length, _ => 0 };
        offset = Math.Max(0, offset);
        // The first pair is the code's top-left corner once rotated (ZPL's ^FO); the second is the
        // corner TSPL's BARCODE turns around for the same rotation.
        var (x1, y1) = e.Rotation switch
        {
            90 => (x + w - high - readout, y + offset),
            180 => (x + w - offset - length, y + h - high - readout),
            270 => (x, y + h - offset - length),
            _ => (x + offset, y),
        };
        var (ax, ay) = e.Rotation switch
        {
            90 => (x + w, y + offset),
            180 => (x + w - offset, y + h),
            270 => (x, y + h - offset),
            _ => (x + offset, y),
        };
        return new BarcodeMark(x1, y1, e.Rotation, code.Symbology, code.Code, narrow, high,
            e.HumanReadable, length, readout, ax, ay);
    }

    // MARK: - text for a printer

    /// <summary>
    /// Text a printer font can draw: printable ASCII as it is, and common typographic characters folded
    /// to their ASCII look-alike (dashes, bullets, the middle dot and the minus sign to <c>-</c>, the
    /// multiplication sign to <c>x</c>, curly quotes and primes to straight ones, the special spaces to a
    /// space and the ellipsis to three dots).
    ///
    /// <para><c>null</c> for anything else (Urdu, emoji, CJK, accented letters, control characters), so
    /// the element stays on the bitmap path.</para>
    /// </summary>
    public static string? PrinterText(string text)
    {
        var clean = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c >= ' ' && c <= '~') clean.Append(c);
            else
            {
                var folded = c switch
                {
                    '\u00B7' or '\u2010' or '\u2013' or '\u2014' or '\u2022' or '\u2212' => "-",
                    '\u00D7' => "x",
                    '\u2018' or '\u2019' or '\u2032' => "'",
                    '\u201C' or '\u201D' or '\u2033' => "\"",
                    '\u00A0' or '\u2009' or '\u202F' => " ",
                    '\u2026' => "...",
                    _ => null,
                };
                if (folded is null) return null;
                clean.Append(folded);
            }
        }
        return clean.ToString();
    }

    // MARK: - ZPL

    public static byte[] Zpl(LabelJobDto job, LabelPrinterSetup setup)
    {
        var layout = RollOnly(job.Layout, "ZPL");
        var sb = new System.Text.StringBuilder();
        if (setup.Darkness is { } darkness)
            sb.Append(System.FormattableString.Invariant($"~SD{Math.Clamp(darkness, 0, 15) * 2:00}\n"));
        foreach (var label in job.Labels.Where(l => l.Copies > 0))
        {
            sb.Append("^XA\n");
            sb.Append("^CI0\n");
            sb.Append(System.FormattableString.Invariant($"^PW{setup.Dots(WidthMm(layout, setup))}\n"));
            sb.Append(System.FormattableString.Invariant($"^LL{setup.Dots(LengthMm(layout, setup))}\n"));
            sb.Append("^LH0,0\n");                                    // label home at the corner
            sb.Append(setup.UpsideDown ? "^POI\n" : "^PON\n");
            sb.Append(setup.Media switch
            {
                "mark" => "^MNM\n", // the sensor tracks a black mark.
                "continuous" => "^MNN\n", // continuous media: nothing to sense.
                _ => "^MNY\n", // the sensor tracks the gap.
            });
            if (setup.Speed is { } speed)
                sb.Append(System.FormattableString.Invariant($"^PR{Math.Clamp(speed, 2, 6)}\n"));
            foreach (var mark in Marks(layout, label, job.ShopName, setup, job.OffsetXMm, job.OffsetYMm))
                ZplMark(sb, mark);
            sb.Append(System.FormattableString.Invariant($"^PQ{label.Copies}\n"));
            sb.Append("^XZ\n");
        }
        return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
    }

    private static void ZplMark(System.Text.StringBuilder sb, Mark mark)
    {
        var f = System.Globalization.CultureInfo.InvariantCulture;
        switch (mark)
        {
            case TextMark t:
                var orientation = Orientation(t.Rotation);
                var alignment = t.Align switch { "center" => 'C', "right" => 'R', _ => 'L' };
                var (x, y) = t.Rotation switch
                {
                    90 => (t.X + t.Across - t.Height, t.Y),
                    180 => (t.X, t.Y + t.Across - t.Height),
                    _ => (t.X, t.Y),
                };
                // Bold is the same line printed a second time, one dot over.
                foreach (var (dx, dy) in t.Bold ? new[] { (0, 0), Nudge(t.Rotation) } : new[] { (0, 0) })
                    sb.Append(f, $"^FO{x + dx},{y + dy}^A0{orientation},{t.Height},{t.Height}" +
                                 $"^FB{t.Along},{t.Lines},0,{alignment},0" +
                                 $"^FH\\^FD{ZplData(t.Text)}^FS\n");
                break;
            case BitmapMark b:
                // ^GFA takes the image inline as hexadecimal, row after row.
                var bytes = b.Image.BytesPerRow * b.Image.Height;
                sb.Append(f, $"^FO{b.X},{b.Y}^GFA,{bytes},{bytes},{b.Image.BytesPerRow},{System.Convert.ToHexString(b.Image.Bits)}^FS\n");
                break;
            case BarMark l:
                sb.Append(f, $"^FO{l.X},{l.Y}^GB{l.Width},{l.Height},{Math.Min(l.Width, l.Height)}^FS\n");
                break;
            case FrameMark fr:
                sb.Append(f, $"^FO{fr.X},{fr.Y}^GB{fr.Width},{fr.Height},{fr.Thickness}^FS\n");
                break;
            case QrMark q:
                sb.Append(f, $"^FO{q.X},{q.Y}^BQN,2,{q.Module}^FH\\^FDMA,{ZplData(q.Data)}^FS\n");
                break;
            case BarcodeMark k:
                // The rotation goes in each barcode's orientation; upside-down is done for the whole
                // label with ^POI above.
                var orient = Orientation(k.Rotation);
                var human = k.Readable ? 'Y' : 'N';
                var (symbol, data, wide) = k.Symbology switch
                {
                    "ean13" => ($"^BE{orient},{k.Height},{human},N", k.Code[..12], "2.0"),
                    "ean8" => ($"^B8{orient},{k.Height},{human},N", k.Code[..7], "2.0"),
                    "upca" => ($"^BU{orient},{k.Height},{human},N,Y", k.Code[..11], "2.0"),
                    "code39" => ($"^B3{orient},N,{k.Height},{human},N", k.Code, "3.0"),
                    "itf14" => ($"^B2{orient},{k.Height},{human},N,N", k.Code, "3.0"),
                    _ => ($"^BC{orient},{k.Height},{human},N,N,A", k.Code, "2.0"),
                };
                sb.Append(f, $"^BY{k.Module},{wide},{k.Height}^FO{k.X},{k.Y}{symbol}^FH\\^FD{ZplData(data)}^FS\n");
                break;
        }
    }

    /// <summary>
    /// Text for a ZPL field sent after <c>^FH\</c>: the caret, the tilde and the backslash are written as
    /// their hexadecimal escapes (<c>\5E</c>, <c>\7E</c>, <c>\5C</c>), so no value can end the field or
    /// start a command.
    /// </summary>
    public static string ZplData(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length + 8);
        foreach (var ch in text)
            sb.Append(ch is '^' or '~' or '\\' ? $"\\{(int)ch:X2}" : ch.ToString());
        return sb.ToString();
    }

    private static char Orientation(int rotation) => rotation switch
    {
        90 => 'R',
        180 => 'I',
        270 => 'B',
        _ => 'N',
    };

    private static (int, int) Nudge(int rotation) => rotation switch
    {
        90 => (0, 1),
        180 => (-1, 0),
        270 => (0, -1),
        _ => (1, 0),
    };

    // MARK: - TSPL

    public static byte[] Tspl(LabelJobDto job, LabelPrinterSetup setup)
    {
        var layout = RollOnly(job.Layout, "TSPL");
        var f = System.Globalization.CultureInfo.InvariantCulture;
        using var output = new System.IO.MemoryStream();

        void Line(string command)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(command + "\r\n");
            output.Write(bytes);
        }
        string Mm(decimal mm) => mm.ToString("0.##", f);

        Line($"SIZE {Mm(WidthMm(layout, setup))} mm,{Mm(LengthMm(layout, setup))} mm");
        Line(setup.Media switch
        {
            "mark" => $"BLINE {Mm(setup.MediaGapMm)} mm,0 mm", // the sensor tracks a black mark
            "continuous" => "GAP 0 mm,0 mm", // continuous media: no gap.
            _ => $"GAP {Mm(setup.MediaGapMm)} mm,0 mm",
        });
        Line(setup.UpsideDown ? "DIRECTION 1,0" : "DIRECTION 0,0");
        Line("REFERENCE 0,0");
        if (setup.Speed is { } speed) Line(System.FormattableString.Invariant($"SPEED {Math.Clamp(speed, 2, 6)}"));
        if (setup.Darkness is { } darkness)
            Line(System.FormattableString.Invariant($"DENSITY {Math.Clamp(darkness, 0, 15)}"));

        foreach (var label in job.Labels.Where(l => l.Copies > 0))
        {
            Line("CLS");
            foreach (var mark in Marks(layout, label, job.ShopName, setup, job.OffsetXMm, job.OffsetYMm))
            {
                switch (mark)
                {
                    case TextMark t:
                        // Font "0" is sized in points, so the height in dots is turned into points,
                        // never below 4.
                        var dots = Math.Max(4, (int)Math.Round(t.Height * 72d / setup.Dpi, System.MidpointRounding.AwayFromZero));
                        var (tx, ty) = t.Rotation switch
                        {
                            // TEXT turns around its anchor, so a rotated line is anchored at the far
                            // side of its slot.
                            90 => (t.X + t.Across, t.Y),
                            180 => (t.X + t.Along, t.Y + t.Across),
                            270 => (t.X, t.Y + t.Along),
                            _ => (t.X, t.Y),
                        };
                        // Only an unrotated line is aligned: the anchor goes to the middle or the end of
                        // the slot, and TEXT's alignment (2 centre, 3 right) is set to match.
                        var align = t.Rotation == 0 ? t.Align : "left";
                        if (t.Rotation == 0 && align == "center") tx = t.X + t.Along / 2;
                        else if (t.Rotation == 0 && align == "right") tx = t.X + t.Along;
                        var anchor = align switch { "center" => ",2", "right" => ",3", _ => string.Empty };
                        foreach (var (dx, dy) in t.Bold ? new[] { (0, 0), Nudge(t.Rotation) } : new[] { (0, 0) })
                            Line(System.FormattableString.Invariant(
                                $"TEXT {tx + dx},{ty + dy},\"0\",{t.Rotation},{dots},{dots}{anchor},\"{TsplText(t.Text)}\""));
                        break;
                    case BitmapMark b:
                        // BITMAP prints a 0 bit black, so the image's bits go down inverted.
                        var rows = b.Image.Bits.Select(x => (byte)~x).ToArray();
                        output.Write(System.Text.Encoding.ASCII.GetBytes(
                            System.FormattableString.Invariant($"BITMAP {b.X},{b.Y},{b.Image.BytesPerRow},{b.Image.Height},0,")));
                        output.Write(rows);
                        output.Write("\r\n"u8.ToArray());
                        break;
                    case BarMark l:
                        Line(System.FormattableString.Invariant($"BAR {l.X},{l.Y},{l.Width},{l.Height}"));
                        break;
                    case FrameMark fr:
                        Line(System.FormattableString.Invariant(
                            $"BOX {fr.X},{fr.Y},{fr.X + fr.Width},{fr.Y + fr.Height},{fr.Thickness}"));
                        break;
                    case QrMark q:
                        Line(System.FormattableString.Invariant(
                            $"QRCODE {q.X},{q.Y},M,{q.Module},A,0,\"{TsplText(q.Data)}\""));
                        break;
                    case BarcodeMark k:
                        // Narrow bar first, then the wide one: three times the narrow for Code 39 and ITF-14.
                        var (symbol, data, wide) = k.Symbology switch
                        {
                            "ean13" => ("EAN13", k.Code[..12], k.Module),
                            "ean8" => ("EAN8", k.Code[..7], k.Module),
                            "upca" => ("UPCA", k.Code[..11], k.Module),
                            "code39" => ("39", k.Code, k.Module * 3),
                            "itf14" => ("ITF14", k.Code[..13], k.Module * 3),
                            _ => ("128", k.Code, k.Module),
                        };
                        Line(System.FormattableString.Invariant(
                            $"BARCODE {k.TsplX},{k.TsplY},\"{symbol}\",{k.Height},{(k.Readable ? 1 : 0)},{k.Rotation},{k.Module},{wide},\"{TsplText(data)}\""));
                        break;
                }
            }
            Line(System.FormattableString.Invariant($"PRINT 1,{label.Copies}"));
        }
        return output.ToArray();
    }

    /// <summary>
    /// TSPL quotes a string as <c>"text"</c>; a double quote inside it is written <c>\["]</c>.
    /// </summary>
    public static string TsplText(string text) => text.Replace("\"", "\\[\"]", StringComparison.Ordinal);

    // MARK: - Geometry

    /// <summary>The printed width: the stock's when the setup declares one, else the layout's own.</summary>
    private static decimal WidthMm(LabelLayoutDto layout, LabelPrinterSetup setup) =>
        setup.StockWidthMm > 0 ? setup.StockWidthMm : layout.WidthMm;

    /// <summary>
    /// The label length the job is sized for: the stock's height when the setup declares one, else the
    /// layout's own, plus the media gap on continuous media.
    /// </summary>
    private static decimal LengthMm(LabelLayoutDto layout, LabelPrinterSetup setup) =>
        (setup.StockHeightMm > 0 ? setup.StockHeightMm : layout.HeightMm)
        + (setup.Media == "continuous" ? Math.Max(0m, setup.MediaGapMm) : 0m);

    /// <summary>
    /// A sheet layout prints on A4 sheets, never through the label printer's own language, so it is
    /// refused here.
    /// </summary>
    private static LabelLayoutDto RollOnly(LabelLayoutDto layout, string language) =>
        layout.IsSheet
            ? throw new InvalidOperationException(
                $"'{layout.Name}' is a layout for A4 sheets. This PC's label printer takes {language}: " +
                $"choose a roll layout, or make a PDF for the sheets.")
            : layout;

    // MARK: - Marks

    /// <summary>One thing printed on a label, placed in dots from the label's corner.</summary>
    public abstract record Mark(int X, int Y);

    /// <summary>A line of printer text in a slot <c>Along</c> by <c>Across</c> dots.</summary>
    public sealed record TextMark(
        int X, int Y, int Along, int Across, int Rotation, int Height, string Text, string Align, bool Bold, int Lines)
        : Mark(X, Y);

    /// <summary>Text drawn into an image.</summary>
    public sealed record BitmapMark(int X, int Y, int Width, MonochromeImage Image) : Mark(X, Y);

    /// <summary>A filled bar.</summary>
    public sealed record BarMark(int X, int Y, int Width, int Height) : Mark(X, Y);

    /// <summary>A box outline.</summary>
    public sealed record FrameMark(int X, int Y, int Width, int Height, int Thickness) : Mark(X, Y);

    /// <summary>A linear barcode, with the anchor TSPL turns it around.</summary>
    public sealed record BarcodeMark(
        int X, int Y, int Rotation, string Symbology, string Code, int Module, int Height, bool Readable,
        int Length, int Readout, int TsplX, int TsplY)
        : Mark(X, Y);

    /// <summary>A QR code.</summary>
    public sealed record QrMark(int X, int Y, int Module, string Data, int Size) : Mark(X, Y);
}
