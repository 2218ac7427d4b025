using PriveLio.Printing;
using PriveLio.Contracts.V1;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>What the dialog offers: the filter that lets the user choose
/// every language a bilingual register's headings come in, the filter
/// position that means each of them, and the matching content version codes,
/// in the same order — so the file is written in whichever one was chosen.</summary>
public sealed record SheetChoice(
    string Filter, int Start, IReadOnlyList<string> Languages)
{
    /// <summary>The version code for a filter position — clamped, so a
    /// stale or unset value never indexes past either end.</summary>
    public string LanguageAt(int filterIndex) =>
        Languages[Math.Clamp(filterIndex, 1, Languages.Count) - 1];
}

public static class ReportFiles
{
    /// <summary>A name that is safe on Windows. Both report kinds use this so
    /// the dialog defaults and the file names agree.</summary>
    public static string FileName(string stem)
    {
        var bad = Path.GetInvalidFileNameChars();
        var clean = new string(stem.Select(c => bad.Contains(c) || c == ' ' ? '-' : c).ToArray());
        while (clean.Contains("--", StringComparison.Ordinal))
            clean = clean.Replace("--", "-", StringComparison.Ordinal);
        return clean.Trim('-');
    }

    /// <summary>CSV bytes with the UTF-8 preamble first, so Excel reads the
    /// text as UTF-8.</summary>
    public static byte[] CsvBytes(ReportDocument doc)
    {
        var preamble = System.Text.Encoding.UTF8.GetPreamble();
        var data = System.Text.Encoding.UTF8.GetBytes(ReportCsv.Write(doc));
        var all = new byte[preamble.Length + data.Length];
        var at = 0;
        foreach (var part in new[] { preamble, data })
        {
            Buffer.BlockCopy(part, 0, all, at, part.Length);
            at += part.Length;
        }
        return all;
    }

    /// <summary>One filter entry per workbook language, the start position on
    /// the language the file itself is in — or one entry when the estate is
    /// not bilingual, where a dialog that asks is worse than none. A name says
    /// which language (<c>headings…</c>), so the choice is never on faith.</summary>
    public static SheetChoice SheetChoice(string documentLanguage, bool hasUrdu, bool csv)
    {
        var kind = csv ? "CSV for Excel" : "Excel workbook";
        var extension = csv ? "*.csv" : "*.xlsx";
        if (!hasUrdu)
            return new SheetChoice($"{kind}|{extension}", 1, new[] { "en" });
        // English, Urdu, then English and Urdu.
        var all = new[] { "en", "ur", "both" };
        var labels = new[]
        {
            "headings in English", "headings in Urdu", "headings in English and Urdu",
        };
        var filter = string.Join('|', labels.Select(n => $"{kind}, {n}|{extension}"));
        var start = Array.IndexOf(all, documentLanguage ?? "en");
        return new SheetChoice(filter, start < 0 ? 1 : start + 1, all);
    }

    // ---------------------------------------------------------------- save

    /// <summary>True when the user saved; false on cancel, which is not an
    /// error — the page then says nothing at all.</summary>
    public static async Task<bool> SavePdfAsync(
        ReportDocument doc, StoreInfoDto store, string stem)
    {
        var dialog = new SaveFileDialog
        {
            FileName = FileName(stem) + ".pdf",
            Filter = "PDF document|*.pdf",
        };
        if (dialog.ShowDialog() != true) return false;

        var pdf = await Task.Run(() => Pdf.Report(doc, store));
        await File.WriteAllBytesAsync(dialog.FileName, pdf);
        // Show it, so "saved" is not something the user has to take on faith.
        System.Diagnostics.Process.Start(
            new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        return true;
    }

    /// <summary>Sends the report to the A4 printer chosen under
    /// Settings › Printers on this PC, through
    /// <see cref="PagePrinter.Print"/>. Without one it writes a copy to the
    /// temp directory and asks Windows to print that.</summary>
    public static async Task<(bool Handled, string Message)> PrintAsync(
        ReportDocument doc, StoreInfoDto store, string stem, DevicePrintSettings device,
        // Test seam only — null in the app, which prints for real.
        Action<string, IReadOnlyList<PrintPage>, string>? print = null)
    {
        var printer = device?.A4PrinterName;
        if (!string.IsNullOrEmpty(printer))
            try
            {
                // This report's own pages; wide tables stay wide.
                var pages = await Task.Run(() => PrinterSettingsViewModel.A4Pages(
                    Pdf.ReportPages(doc, store, device!.A4Offset),
                    ReportPdf.IsWide(doc)));
                (print ?? PagePrinter.Print)(printer, pages, FileName(stem));
                return (true, $"Sent to {printer}: {pages.Count} page{(pages.Count == 1 ? "" : "s")}.");
            }
            // Only printing failures are caught, each with the save-as-PDF
            // fallback; anything else surfaces.
            catch (Exception ex) when (ex is System.Printing.PrintSystemException
                or System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
            {
                return (false, "Not printed: " + PrintErrors.Describe(ex, printer)
                    + ". Nothing was changed; save it as a PDF instead, or choose the A4 printer "
                    + "again under Settings › Printers on this PC.");
            }

        await PrintPdfAsync(doc, store, stem);
        return (true, "Sent to the printer. If a PDF opened instead, print it from there.");
    }

    /// <summary>Prints a sale invoice on this PC's A4 printer, with the
    /// caller's <paramref name="logoPng"/> when the receipt settings print a
    /// logo. Without a printer it only says so.</summary>
    public static async Task<(bool Handled, string Message)> PrintInvoiceAsync(
        SaleDto sale, StoreInfoDto store, byte[] logoPng, DevicePrintSettings device,
        Action<string, IReadOnlyList<PrintPage>, string>? print = null)
    {
        var printer = device?.A4PrinterName;
        if (string.IsNullOrEmpty(printer))
            return (false, "Choose this PC's A4 printer under Settings › Printers on this PC first, "
                + "or save the invoice as a PDF.");
        try
        {
            var logo = store.Receipt is { PrintsLogo: true } ? logoPng : null;
            var pages = await Task.Run(() => PrinterSettingsViewModel.A4Pages(
                Pdf.SaleInvoicePages(sale, store, 0, logo, device!.A4Offset), false));
            (print ?? PagePrinter.Print)(printer, pages, FileName(sale.Number));
            return (true, $"{sale.Number}: the A4 invoice was sent to {printer} ({pages.Count} page{(pages.Count == 1 ? "" : "s")}).");
        }
        // Printing failures only; the message points to the PDF fallback.
        catch (Exception ex) when (ex is System.Printing.PrintSystemException
            or System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return (false, "Not printed: " + PrintErrors.Describe(ex, printer)
                + ". Save the invoice as a PDF instead, or choose the A4 printer again under Settings › Printers on this PC.");
        }
    }

    /// <summary>Writes the PDF to a temporary file and asks Windows to print
    /// it; where no handler takes the print verb, the file opens instead so
    /// it can be printed from there.</summary>
    private static async Task PrintPdfAsync(
        ReportDocument doc, StoreInfoDto store, string stem)
    {
        var folder = Path.Combine(Path.GetTempPath(), "PriveLio", "print");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{FileName(stem)}-{DateTime.Now:HHmmss}.pdf");
        var pdf = await Task.Run(() => Pdf.Report(doc, store));
        await File.WriteAllBytesAsync(path, pdf);
        try { System.Diagnostics.Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" }); }
        catch (System.ComponentModel.Win32Exception) // no handler for the verb — open it for the user
        { System.Diagnostics.Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
    }
}
