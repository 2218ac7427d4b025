/*
 * Renders a fixed sample sale and a generated report through the printing library and checks the
 * raw output: PDF markers, page images, ESC/POS receipt bytes and label printer commands. Store
 * and Sale are built once with fixed dates, so each test sees the same input.
 */
using System.Text;
using PriveLio.Contracts.V1;
using PriveLio.Printing;
using Xunit;

namespace PriveLio.Tests;

public class PrintingTests
{
    private static readonly StoreInfoDto Store = new(Guid.NewGuid(), "Al-Madina Store", Guid.NewGuid(), "LHR", "Main branch",
        "12 Mall Road, Lahore", "042-111-222", Guid.NewGuid(), [], 1, new DateOnly(2026, 3, 4), "", "", null!, null!);

    private static readonly SaleDto Sale = ReceiptBuilder.SampleSale(Store, new DateTime(2026, 3, 4, 9, 30, 0, DateTimeKind.Utc));

    [Fact]
    public void A_sale_invoice_renders_to_a_pdf_with_its_pages()
    {
        var pdf = Pdf.SaleInvoice(Sale, Store, copyNumber: 0);
        // Latin1 maps each byte to one character, so PDF markers can be searched for in the
        // binary.
        var text = Encoding.Latin1.GetString(pdf);

        Assert.StartsWith("%PDF-", text);
        Assert.Contains("/Type /Page", text);
        Assert.Contains("/Type /Font", text);
    }

    [Fact]
    public void A_long_report_breaks_onto_more_pages_and_each_page_is_an_image()
    {
        // 120 rows of a name and a quantity, which must spill onto at least three pages.
        var rows = Enumerable.Range(1, 120).Select(i => (IReadOnlyList<object>)[$"Item {i}", (decimal)i]).ToList();
        var report = new ReportDocument("Stock", null, [], [new ReportTable("Items", [new ReportColumn("Item"), new ReportColumn("Qty", ColumnKind.Qty)], rows)]);

        var pages = Pdf.ReportPages(report, Store, PageOffset.None);

        Assert.True(pages.Count >= 3);
        Assert.All(pages, png => Assert.True(PriveLio.Contracts.Png.IsPng(png)));
        Assert.Equal(2481, PriveLio.Contracts.Png.Decode(pages[0]).Width);    // A4 at 300 dpi
    }

    [Fact]
    public void A_receipt_encodes_to_esc_pos_bytes()
    {
        var receipt = ReceiptBuilder.ForSale(Sale, Store, copyNumber: 0);

        var job = EscPosEncoder.Encode(receipt, PrinterProfile.Default80("Counter 1"));

        Assert.Equal(new byte[] { 0x1B, 0x40 }, job.Bytes[..2]);
        Assert.Contains("Cream biscuits", Encoding.ASCII.GetString(job.Bytes));
        // The two slices, the first four of the last nine bytes and the last five bytes, together
        // cover the final nine bytes of the job.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00, 0x1B, 0x70, 0x00, 0x19, 0xFA }, job.Bytes[^9..][..4].Concat(job.Bytes[^5..]).ToArray());
    }

    [Fact]
    public void A_receipt_in_urdu_is_flagged_for_printing_as_a_picture()
    {
        var receipt = ReceiptBuilder.ForSale(Sale, Store, copyNumber: 0) with { RightToLeft = true };

        // A right-to-left receipt on the Default58 profile reports characters the printer cannot
        // encode.
        Assert.True(EscPosEncoder.Encode(receipt, PrinterProfile.Default58("Counter 1")).HasUnsupportedCharacters);
    }

    [Fact]
    public void Label_commands_are_built_in_zpl_and_tspl()
    {
        var job = LabelCommands.TestJob(LabelLayoutDto.Roll50x30, 0m, 0m, "Al-Madina Store");

        var zpl = Encoding.ASCII.GetString(LabelCommands.Build(job, new LabelPrinterSetup("zpl")));
        // The same job is built in zpl and in tspl at 300 dpi; an unknown language such as epl
        // throws ArgumentException.
        var tspl = Encoding.ASCII.GetString(LabelCommands.Build(job, new LabelPrinterSetup("tspl", Dpi: 300)));

        Assert.StartsWith("^XA", zpl);
        Assert.Contains("^XZ", zpl);
        Assert.Contains("SIZE 50", tspl);
        Assert.Contains("PRINT", tspl);
        Assert.Throws<ArgumentException>(() => LabelCommands.Build(job, new LabelPrinterSetup("epl")));
    }
}
