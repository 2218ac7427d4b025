/*
 * Turns a receipt document into a single ESC/POS byte job for a receipt printer. Encode renders
 * the receipt to text lines, emits reset, code-page and margin commands, and then writes each line
 * as either a raster image or ASCII text wrapped in bold and size commands. It ends the job with a
 * feed, an optional cut and an optional drawer kick. EncodeCopies calls Encode for the original
 * and for the repeated copies, and joins them into one job.
 */
namespace PriveLio.Printing;

public static class EscPosEncoder
{
    static readonly byte[] Init = [0x1B, 0x40];
    static readonly byte[] CodePage437 = [0x1B, 0x74, 0x00];
    static readonly byte[] BoldOn = [0x1B, 0x45, 0x01];
    static readonly byte[] BoldOff = [0x1B, 0x45, 0x00];
    static readonly byte[] DoubleHeight = [0x1D, 0x21, 0x01];
    static readonly byte[] NormalSize = [0x1D, 0x21, 0x00];
    static readonly byte[] PartialCut = [0x1D, 0x56, 0x42, 0x00];
    static readonly byte[] KickDrawer = [0x1B, 0x70, 0x00, 0x19, 0xFA];

    public static byte[] Margins(PrinterProfile profile)
    {
        // With no positive margin, no margin commands are sent and the printer keeps its own.
        if (profile.LeftMarginDots <= 0 && profile.RightMarginDots <= 0) return [];
        var left = Math.Max(0, profile.LeftMarginDots);
        // The print-area width is what remains after both margins, but never below 144 dots.
        var right = Math.Max(144, PrinterProfile.PaperDots(profile.Width) - left - Math.Max(0, profile.RightMarginDots));
        // Each value goes low byte first, so a left margin of 300 becomes 0x2C, 0x01.
        return [0x1D, 0x4C, (byte)(left & 0xFF), (byte)(left >> 8),
                0x1D, 0x57, (byte)(right & 0xFF), (byte)(right >> 8)];
    }

    public static EscPosJob Encode(ReceiptDocument doc, PrinterProfile profile)
    {
        var lines = TextReceiptRenderer.Render(doc, profile.Columns);
        var bytes = new List<byte>(4096);
        // Right-to-left documents are flagged as unsupported from the start.
        var unsupported = doc.RightToLeft;
        bytes.AddRange(Init);
        bytes.AddRange(CodePage437);
        bytes.AddRange(Margins(profile));

        foreach (var rendered in lines)
        {
            if (rendered.Graphic is { } graphic)
            {
                // Graphic lines are skipped entirely on Mm76 paper.
                if (profile.Width != PaperWidth.Mm76)
                    EscPosRaster.AppendImage(bytes, graphic.Render(EscPosRaster.DotsWidth(profile)));
                continue;
            }

            var large = rendered.Emphasis == Emphasis.Large || rendered.Tall;
            if (rendered.Emphasis != Emphasis.None) bytes.AddRange(BoldOn);
            if (large) bytes.AddRange(DoubleHeight);
            foreach (var ch in rendered.Text)
            {
                // Only printable ASCII passes through; any other character prints as '?' and flags
                // the job.
                if (ch is >= ' ' and <= '~')
                {
                    bytes.Add((byte)ch);
                }
                else
                {
                    bytes.Add((byte)'?');
                    unsupported = true;
                }
            }
            bytes.Add(0x0A);
            // Size and bold are reset after the line feed, so the next line starts plain.
            if (large) bytes.AddRange(NormalSize);
            if (rendered.Emphasis != Emphasis.None) bytes.AddRange(BoldOff);
        }

        bytes.AddRange([0x1B, 0x64, (byte)profile.FeedLinesBeforeCut]);
        if (profile.HasCutter) bytes.AddRange(PartialCut);
        if (profile.HasDrawer && doc.OpenDrawer) bytes.AddRange(KickDrawer);

        return new EscPosJob(bytes.ToArray(), unsupported);
    }

    /// <summary>Prints 1–3 physical copies. The cash drawer opens once, on the original.</summary>
    public static EscPosJob EncodeCopies(ReceiptDocument doc, PrinterProfile profile)
    {
        // A document marked as a copy prints once; otherwise Copies 0 gives 1 and 5 gives 3.
        var copies = doc.IsCopy ? 1 : Math.Clamp(doc.Copies, 1, 3);
        var first = Encode(doc, profile);
        if (copies == 1) return first;

        // Repeat copies are encoded once without the drawer kick and appended copies − 1 times.
        var extra = Encode(doc with { OpenDrawer = false }, profile).Bytes;
        var bytes = new List<byte>(first.Bytes.Length + extra.Length * (copies - 1));
        bytes.AddRange(first.Bytes);
        for (var i = 1; i < copies; i++) bytes.AddRange(extra);
        return new EscPosJob(bytes.ToArray(), first.HasUnsupportedCharacters);
    }
}
