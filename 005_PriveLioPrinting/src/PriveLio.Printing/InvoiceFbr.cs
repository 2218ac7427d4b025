namespace PriveLio.Printing;

using System.Globalization;
using PriveLio.Contracts.V1;

/// <summary>The FBR block a receipt carries: the bill number once FBR has it,
/// otherwise a note that it has not been reported yet.</summary>
public sealed record InvoiceFbrBlock(
    string Heading,
    IReadOnlyList<ReportFact> Facts,
    string? Number,
    string? QrText,
    IReadOnlyList<string> Notes);

/// <summary>What a receipt shows of FBR.</summary>
public static class InvoiceFbr
{
    /// <summary>Null when FBR is switched off: the receipt then simply has no block.</summary>
    public static InvoiceFbrBlock? For(FbrReceiptDto? fbr, bool creditNote = false)
    {
        if (fbr is null)
        {
            return null;
        }

        var facts = new List<ReportFact>();
        if (!string.IsNullOrWhiteSpace(fbr.PosId))
        {
            facts.Add(new("FBR POS ID", fbr.PosId));
        }

        if (!string.IsNullOrWhiteSpace(fbr.Ntn))
        {
            facts.Add(new("NTN", fbr.Ntn));
        }

        if (!string.IsNullOrWhiteSpace(fbr.Strn))
        {
            facts.Add(new("STRN", fbr.Strn));
        }

        if (fbr.Environment == "sandbox")
        {
            facts.Add(new("FBR environment", "Sandbox"));
        }

        if (FbrText.HasNumber(fbr))
        {
            return new(
                creditNote ? "FBR Credit Note No." : "FBR Invoice No.",
                facts,
                fbr.InvoiceNumber,
                fbr.InvoiceNumber,
                ["Verify this invoice through FBR Tax Asaan Mobile App or SMS at 9966 and win exciting prizes in draw"]);
        }

        var block = fbr.Status switch
        {
            "rejected" or "correction_required"
                => new InvoiceFbrBlock("NOT YET ACCEPTED BY FBR", facts, null, null, ["The shop corrects it and reports it to FBR again."]),
            "cancelled"
                => new InvoiceFbrBlock("NOT REPORTED TO FBR", facts, null, null, ["The bill was voided before FBR had it, so it was never sent."]),
            _ => new InvoiceFbrBlock("OFFLINE INVOICE", facts, null, null, ["Not yet reported to FBR. It is reported automatically when FBR can be reached."])
        };

        return block;
    }

    /// <summary>Dark modules as a crisp SVG of rects: sharp at any size, with
    /// no raster to embed in the document.</summary>
    public static string QrSvg(string text)
    {
        var qr = QrCode.Encode(text);
        const int quiet = 4;
        var size = qr.Size + (quiet * 2);
        var sb = new System.Text.StringBuilder()
            .Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {size} {size}\" shape-rendering=\"crispEdges\"><rect width=\"{size}\" height=\"{size}\" fill=\"#fff\"/>");

        // Merge runs horizontally: rects, not one per module.
        for (var y = 0; y < qr.Size; y++)
        {
            var x = 0;
            while (x < qr.Size)
            {
                if (!qr.IsDark(x, y))
                {
                    x++;
                    continue;
                }

                var start = x;
                while (x < qr.Size && qr.IsDark(x, y))
                {
                    x++;
                }

                sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{start + quiet}\" y=\"{y + quiet}\" width=\"{x - start}\" height=\"1\" fill=\"#000\"/>");
            }
        }

        return sb.Append("</svg>").ToString();
    }
}
