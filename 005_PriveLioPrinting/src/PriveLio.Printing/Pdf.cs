using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PriveLio.Printing;

/// <summary>
/// Builds the QuestPDF documents of PriveLio and renders them as PDF or as PNG page images.
///  
/// <para>
/// Sales invoices, the daily-sales report and the other reports print on A4; shelf labels print on
/// label rolls or sheets; the scale-key sheet is a landscape A4 of stickers to cut out for a weighing
/// scale's keys; and an A4 test page checks the printer's offsets.
/// </para>
///  
/// <para>
/// The documents carry their own fonts: Sora for headings, Inter for the text, and Noto Nastaliq Urdu
/// where Urdu is printed. Reports and invoices use the brand palette; shelf labels and the scale-key
/// sheet stay black on white.
/// </para>
///  
/// </summary>
public static class Pdf
{
    /// <summary>
    ///  Brand palette (plan §3e.SCREENS). 
    /// </summary>
    private const string Navy900 = "#0E2A47";
    private const string Brand600 = "#1F4C78";
    private const string Accent400 = "#F5A623";
    private const string Ink500 = "#667085";
    private const string Ink200 = "#E3E7EE";
    private const string Ink50 = "#F7F8FB";

    /// <summary>
    ///  The resolutions page images are rendered at: A4 documents, and shelf labels at
    ///  <see cref="LabelDpi"/>.
    /// </summary>
    public const int A4Dpi = 300;
    public const int LabelDpi = 406;

    private const float PageMargin  = 36f;  // 0.5 inch

    /// <summary> Points per millimetre (72 pt per inch). </summary>
    private const float PointsPerMm = 72f / 25.4f;

    /// <summary>
    ///  Height of one key on the scale-key sheet: 22 mm.
    /// </summary>
    public const float ScaleKeyHeightMm = 22f;

    private static readonly Lazy<bool> Setup = new(() =>
    {
        QuestPDF.Settings.License = LicenseType.Professional;

        // System fonts are used on Windows only; the embedded faces (Sora, Inter and Noto Nastaliq
        // Urdu) are registered everywhere, so the documents do not depend on what is installed.
        QuestPDF.Settings.UseSystemFonts = OperatingSystem.IsWindows();

        var assembly = typeof(Pdf).Assembly;
        string[] faces = ["fonts.Inter-400.ttf", "fonts.Inter-600.ttf", "fonts.Sora-600.ttf",
                          "fonts.NotoNastaliqUrdu-Regular.ttf"];
        foreach (var resource in faces)
        {
            using var stream = assembly.GetManifestResourceStream(resource)
                               ?? throw new InvalidOperationException($"Missing font resource {resource}.");
            FontManager.RegisterFontFromStream(stream);
        }

        return true;
    });

    private static readonly string[] Fonts = ["Inter", "Noto Nastaliq Urdu", "Segoe UI"];
    private static readonly string[] LatinFonts = ["Inter", "Noto Nastaliq Urdu", "Segoe UI"];
    private static readonly string[] UrduFonts = ["Noto Nastaliq Urdu", "Segoe UI"];

    #region Sale invoice

    public static byte[] SaleInvoice(SaleDto sale, StoreInfoDto store, int copyNumber, byte[]? logoPng = null) =>
        SaleInvoiceDocument(sale, store, copyNumber, logoPng, PageOffset.None).GeneratePdf();

    public static IReadOnlyList<byte[]> SaleInvoicePages(SaleDto sale, StoreInfoDto store, int copyNumber, byte[]? logoPng, PageOffset offset) =>
        Images(SaleInvoiceDocument(sale, store, copyNumber, logoPng, offset), A4Dpi);

    /// <summary>
    /// The sales invoice at <paramref name="copyNumber"/> (0 = no copy caption).
    /// </summary>
    private static Document SaleInvoiceDocument(SaleDto sale, StoreInfoDto store, int copyNumber, byte[]? logoPng, PageOffset offset)
    {
        _ = Setup.Value;
        var w = DocumentWords.For(store);
        var rtl = w.IsRightToLeft;
        return Document.Create(doc => doc.Page(page =>
        {
            // The banner names the sale's state and the copy, in the same language as the rest of
            // the document; a voided copy prints both, voided first.
            var copy = sale.Void is not null && copyNumber > 0
                           ? w.IsDefault ? $"Voided · duplicate copy {copyNumber}" : $"{w[ReceiptText.Voided]} · {w[ReceiptText.DuplicateCopy]} {copyNumber}"
                       : sale.Void is not null ? (w.IsDefault ? "Voided" : w[ReceiptText.Voided])
                       : copyNumber > 0 ? (w.IsDefault ? $"Duplicate copy {copyNumber}" : $"{w[ReceiptText.DuplicateCopy]} {copyNumber}")
                       : null;
            Page(page, store, copy, logoPng, offset, w);

            page.Content().PaddingTop(18).Column(col =>
            {
                col.Spacing(14);

                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text(w.Print(w[DocumentText.SalesInvoice]))
                            .FontFamily(Heading(w)).FontSize(18).SemiBold().FontColor(Navy900);
                        c.Item().Text(w.Print(sale.Number)).FontSize(11).FontColor(Brand600);
                    });

                    row.RelativeItem().End(rtl).Column(c =>
                    {
                        Meta(c, w, w[ReceiptText.Date], w.LocalTime(sale.PostedAtUtc));
                        Meta(c, w, w[ReceiptText.Customer], sale.CustomerId is null ? sale.BuyerName is { Length: > 0 } ? sale.BuyerName : sale.CustomerName : sale.CustomerName);
                        if (sale.CustomerId is null && WalkInBuyer.MaskPhone(sale.BuyerPhone) is { } buyerPhone)
                            Meta(c, w, w[ReceiptText.Mobile], buyerPhone);
                        if (sale.PriceTier == PriceTierDto.Wholesale)
                            Meta(c, w, w[ReceiptText.Prices], w[ReceiptText.Wholesale]);
                        Meta(c, w, w[ReceiptText.Cashier], $"{sale.StaffName} ({sale.CounterCode})");
                    });
                });

                var taxed = sale.Lines.Any(l => l.Tax != 0m || l.TaxRate != 0m);
                var inclusive = sale.PricesIncludeTax;
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(24);
                        c.RelativeColumn(5);
                        c.RelativeColumn(2);
                        c.RelativeColumn(2);
                        c.RelativeColumn(2);
                        if (taxed) c.RelativeColumn(2);
                        c.RelativeColumn(2);
                    });

                    t.Header(h =>
                    {
                        (string Label, bool Right)[] headers =
                        [
                            ("#", false),
                            (w[DocumentText.Item], false),
                            (w[ReceiptText.Qty], true),
                            (w[DocumentText.UnitPrice], true),
                            (w[ReceiptText.Discount], true),
                        ];
                        if (taxed) headers = [.. headers, (w[ReceiptText.Tax], true)];
                        headers = [.. headers, (w[DocumentText.Amount], true)];

                        foreach (var (label, right) in headers)
                        {
                            var cell = h.Cell().Background(Ink50).BorderBottom(1).BorderColor(Ink200)
                                        .PaddingVertical(6).PaddingHorizontal(6);
                            (right ? cell.End(rtl) : cell).Text(w.Print(label.ToUpperInvariant())).FontSize(7.5f).SemiBold().FontColor(Ink500);
                        }
                    });

                    foreach (var line in sale.Lines)
                    {
                        Cell(t).Text(w.Print(line.LineNo.ToString())).FontColor(Ink500);
                        Cell(t).Column(c =>
                        {
                            c.Item().Text(w.Print(line.Description));
                            // The Urdu-Hindi name is drawn in full: never cut off, only wrapped.
                            if (w.HasUrdu && !string.IsNullOrWhiteSpace(line.UrduName))
                                c.Item().Text(w.Print(line.UrduName.Trim()));
                            c.Item().Text(w.Print(line.Sku + " · " + line.UnitName)).FontSize(7.5f).FontColor(Ink500);
                        });
                        Cell(t).End(rtl).Text(w.Print(w.Qty(line.Qty) + " " + line.UnitCode));
                        Cell(t).End(rtl).Text(w.Print(w.Money(line.UnitPrice)));
                        var discount = inclusive ? TaxInclusive.Line(line).Discount : line.Discount;
                        Cell(t).End(rtl).Text(w.Print(discount > 0m ? w.Money(discount) : "—"));
                        if (taxed)
                            Cell(t).End(rtl).Column(c =>
                                {
                                    c.Item().End(rtl).Text(w.Print(w.Money(line.Tax)));
                                    c.Item().End(rtl).Text(w.Print(Fmt.Rate(line.TaxRate))).FontSize(7.5f).FontColor(Ink500);
                                });
                        Cell(t).End(rtl).Text(w.Print(w.Money(taxed && !inclusive ? line.Net : line.Total)));
                    }
                });

                col.Item().End(rtl).Width(240).Column(c =>
                {
                    void Total(string label, string value) => Pdf.Total(c, w, label, value);
                    if (inclusive)
                    {
                        var (inclusiveMerchandise, inclusiveDiscount) = TaxInclusive.Totals(sale);
                        Total(w[ReceiptText.Subtotal], w.Money(inclusiveMerchandise));
                        if (inclusiveDiscount > 0m) Total(w[ReceiptText.Discount], "-" + w.Money(inclusiveDiscount));
                        if (sale.TaxTotal > 0m) Total(w[ReceiptText.TaxIncluded], w.Money(sale.TaxTotal));
                    }
                    else
                    {
                        Total(w[ReceiptText.Subtotal], w.Money(sale.GrossTotal));
                        if (sale.DiscountTotal > 0m) Total(w[ReceiptText.Discount], "-" + w.Money(sale.DiscountTotal));
                        if (sale.TaxTotal > 0m) Total(w[ReceiptText.Tax], w.Money(sale.TaxTotal));
                    }
                    if (sale.Rounding != 0m) Total(w[ReceiptText.Rounding], w.Money(sale.Rounding));
                    if (sale.PosFee > 0m) Total(w[ReceiptText.PosFee], w.Money(sale.PosFee));
                    c.Item().PaddingTop(6).BorderTop(1).BorderColor(Navy900).Row(r =>
                    {
                        r.RelativeItem().Text(w.Print(w[DocumentText.Total])).FontFamily(Heading(w))
                            .FontSize(12).SemiBold().FontColor(Navy900);
                        r.AutoItem().Text(w.Print(w.Rs(sale.Total))).FontFamily(Heading(w))
                            .FontSize(12).SemiBold().FontColor(Navy900);
                    });
                    foreach (var payment in sale.Payments)
                        Total(w.IsDefault ? Fmt.Tender(payment.Tender) : w.Tender(payment.Tender), w.Money(payment.Amount));
                    if (sale.ReturnedTotal > 0m)
                        Total(w[DocumentText.ReturnedSince], "-" + w.Money(sale.ReturnedTotal));
                    if (sale.Void is { } v)
                    {
                        Total(w[DocumentText.Voided], w.IsDefault ? $"{Fmt.LocalTime(v.VoidedAtUtc)} by {v.VoidedBy}" : $"{w.LocalTime(v.VoidedAtUtc)} · {v.VoidedBy}");
                        Total(w[ReceiptText.Reason], v.Reason);
                    }
                });
                var fbr = InvoiceFbr.For(sale.Fbr);
                if (fbr is not null) col.Item().ShowEntire().Element(c => FbrBlock(c, fbr, w));
            });
        }));
    }

    #endregion

    internal static byte[] TextSample(string text, DocumentWords w, string[]? fonts = null, float size = 17f)
    {
        _ = Setup.Value;
        return Images(Document.Create(doc => doc.Page(page =>
            {
                page.Size(150, 30, Unit.Millimetre);
                page.Margin(4, Unit.Millimetre);
                // A page's own direction is what a complex-script text shaper reads; the text
                // direction inside the run was not enough for the native renderer to join the
                // letters.
                if (w.IsRightToLeft) page.ContentFromRightToLeft();
                page.Content().Text(w.Print(text)).FontFamily(fonts ?? Heading(w)).FontSize(size).FontColor("#000000");
            })), A4Dpi)[0];
    }

    internal static IContainer End(this IContainer container, bool rightToLeft) =>
        rightToLeft ? container.AlignLeft() : container.AlignRight();

    /// <summary>
    /// The font that renders a document's headings: Sora, with the Urdu faces under it when the
    /// document carries Urdu.
    /// </summary>
    internal static string[] Heading(DocumentWords w) =>
        w.HasUrdu ? ["Sora", "Noto Nastaliq Urdu", "Segoe UI"] : ["Sora"];

    #region Reports

    /// <summary>
    /// The daily-sales report on A4: the day's totals and the totals by tender.
    /// </summary>
    public static byte[] DailySales(DailySalesDto r, StoreInfoDto store) =>
        DailySalesDocument(r, store).GeneratePdf();

    public static IReadOnlyList<byte[]> DailySalesPages(DailySalesDto r, StoreInfoDto store) =>
        Images(DailySalesDocument(r, store), A4Dpi);

    private static Document DailySalesDocument(DailySalesDto r, StoreInfoDto store)
    {
        _ = Setup.Value;
        var w = DocumentWords.ForReports(store);
        var rtl = w.IsRightToLeft;
        return Document.Create(doc => doc.Page(page =>
        {
            Page(page, store, null, logoPng: null, words: w.HasUrdu ? w : null);

            page.Content().PaddingTop(18).Column(col =>
            {
                col.Spacing(12);
                col.Item().Text(w.Print(w.Phrase(ReportText.DailySalesDash, $"{r.Date:dd MMM yyyy}")))
                    .FontFamily(Heading(w)).FontSize(18).SemiBold().FontColor(Navy900);
                col.Item().Text(w.Print(w.Phrase(ReportText.DailySalesCount, r.SalesCount, r.ReturnsCount, ReportText.Costing(r.CostingBasis, w)))).FontColor(Ink500);

                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(2); });
                    foreach (var (label, value) in ReportText.DailyLines(r))
                    {
                        Cell(t).Text(w.Print(w[label]));
                        Cell(t).End(rtl).Text(w.Print(Fmt.Money(value)));
                    }
                });

                col.Item().PaddingTop(8).Text(w.Print(w[ReportText.ByTender])).FontFamily(Heading(w)).FontSize(12).SemiBold().FontColor(Navy900);
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(2); });
                    foreach (var tn in r.ByTender)
                    {
                        Cell(t).Text(w.Print(w.HasUrdu ? w.Tender(tn.Tender) : Fmt.Tender(tn.Tender)));
                        Cell(t).End(rtl).Text(w.Print(Fmt.Money(tn.Amount)));
                    }
                });
            });
        }));
    }

    /// <summary>An A4 report; a wide one prints on a landscape sheet.</summary>
    public static byte[] Report(ReportDocument doc, StoreInfoDto store) => ReportDocumentOf(doc, store, PageOffset.None).GeneratePdf();

    public static IReadOnlyList<byte[]> ReportPages(ReportDocument doc, StoreInfoDto store, PageOffset offset) =>
        Images(ReportDocumentOf(doc, store, offset), A4Dpi);

    /// <summary>
    /// Every page of a document as a PNG image, at one resolution.
    /// </summary>
    private static IReadOnlyList<byte[]> Images(IDocument document, int dpi) =>
        document.GenerateImages(new() { ImageFormat = ImageFormat.Png, RasterDpi = dpi }).ToList();

    private static Document ReportDocumentOf(ReportDocument doc, StoreInfoDto store, PageOffset? offset)
    {
        _ = Setup.Value;
        return Document.Create(d => d.Page(page =>
        {
            Page(page, store, null, logoPng: null, offset: offset, words: doc.Words);
            if (ReportPdf.IsWide(doc)) page.Size(PageSizes.A4.Landscape());
            page.Content().PaddingTop(18).Column(col => ReportPdf.Content(col, doc));
        }));
    }

    #endregion

    /// <summary>
    /// Letterhead and footer shared by every A4 document: the shop's logo, name, address and
    /// telephone, an optional banner chip, the brand rule under them, and the page numbers.
    /// </summary>
    private static void Page(PageDescriptor page, StoreInfoDto store, string? banner, byte[]? logoPng = null,
                             PageOffset? offset = null, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;
        var dx = (offset ?? PageOffset.None).XPoints(PageMargin);
        var dy = (offset ?? PageOffset.None).YPoints(PageMargin);
        page.Size(PageSizes.A4);
        page.MarginLeft(PageMargin + dx); page.MarginRight(PageMargin - dx);
        page.MarginTop(PageMargin + dy); page.MarginBottom(PageMargin - dy);

        if (w.IsRightToLeft) page.ContentFromRightToLeft();
        page.DefaultTextStyle(x => x.FontFamily(Fonts).FontSize(9.5f).FontColor("#333D4F"));

        page.Header().Column(h =>
        {
            h.Item().Row(row =>
            {
                // The shop's stored logo: a small mark to the left of the name, drawn at its own
                // proportions.
                if (logoPng is not null)
                    if (LogoSize(logoPng) is { } logo)
                    {
                        var logoScale = MathF.Min(45f / logo.Height, 142f / logo.Width);
                        row.ConstantItem(logo.Width * logoScale).AlignMiddle().Height(logo.Height * logoScale)
                            .Image(logoPng).FitArea();
                        row.ConstantItem(10);
                    }
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(w.Print(store.BusinessName)).FontFamily(Heading(w)).FontSize(14).SemiBold().FontColor(Navy900);
                    if (!string.IsNullOrWhiteSpace(store.Address)) c.Item().Text(w.Print(store.Address)).FontColor(Ink500);
                    // The store's telephone under its address.
                    if (!string.IsNullOrWhiteSpace(store.Phone)) c.Item().Text(w.Print(w[ReceiptText.Tel] + " " + store.Phone)).FontColor(Ink500);
                });
                // Accent chip for the banner.
                if (banner is not null)
                {
                    row.AutoItem().AlignMiddle().Background("#FDF0D4")
                        .PaddingVertical(4).PaddingHorizontal(8)
                        .Text(w.Print(banner.ToUpperInvariant())).FontSize(8).SemiBold().FontColor("#7B4214");
                }
            });

            h.Item().PaddingTop(10).Height(2).Row(r =>
            {
                r.RelativeItem(3).Background(Brand600);
                r.RelativeItem(1).Background(Accent400);
            });
        });

        page.Footer().Row(r =>
        {
            r.RelativeItem().Text(w.Print(store.BranchName + " · PriveLio by Fenrelia")).FontSize(7.5f).FontColor(Ink500);
            r.AutoItem().Text(t =>
            {
                t.DefaultTextStyle(x => x.FontSize(7.5f).FontColor(Ink500));
                var urdu = w.IsUrdu;
                t.Span((urdu ? DocumentText.Page.Urdu : DocumentText.Page.English) + " ");
                t.CurrentPageNumber();
                t.Span(" " + (urdu ? DocumentText.Of.Urdu : DocumentText.Of.English) + " ");
                t.TotalPages();
            });
        });
    }

    /// <summary>
    /// The logo PNG's own proportions (the IHDR chunk's width and height), so its box is built to the
    /// aspect the shop drew it at; and null for anything that is not a PNG at all, which then has no
    /// logo in the header.
    /// </summary>
    private static (float Width, float Height)? LogoSize(byte[] png) =>
        !Png.IsPng(png) || png.Length < 24 ? null
            : (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)),
               System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)));

    #region Shelf labels

    /// <summary>Shelf label sheet: one label per printed copy of each item.</summary>
    public static byte[] Labels(IReadOnlyList<LabelDto> labels, string layout, int skipPositions = 0) =>
        Labels(new LabelJobDto(
            layout == LabelLayoutDto.Roll50x30.Id ? LabelLayoutDto.Roll50x30 : LabelLayoutDto.A4Sheet24,
            labels, skipPositions, 0m, 0m, 0m, null));

    public static byte[] Labels(LabelJobDto job) => LabelsDocument(job, outline: false).GeneratePdf();

    /// <summary>
    /// The label sheet, one image per page, at <see cref="LabelDpi"/>.
    /// </summary>
    public static IReadOnlyList<byte[]> LabelPages(LabelJobDto job) => Images(LabelsDocument(job, outline: false), LabelDpi);

    /// <summary>
    /// The printer calibration sheet: the sample label in every position of a sheet (twice on a
    /// roll), each with its outline and a centre cross, at the chosen offsets and gap.
    /// </summary>
    public static byte[] LabelCalibration(LabelLayoutDto layout, decimal offsetXMm, decimal offsetYMm, decimal gapMm, string? shopName = null) =>
        LabelCalibrationDocument(layout, offsetXMm, offsetYMm, gapMm, shopName).GeneratePdf();

    public static IReadOnlyList<byte[]> LabelCalibrationPages(LabelLayoutDto layout, decimal offsetXMm, decimal offsetYMm, decimal gapMm, string? shopName = null) =>
        Images(LabelCalibrationDocument(layout, offsetXMm, offsetYMm, gapMm, shopName), LabelDpi);

    /// <summary>
    /// The sample label for a layout without a design: a test item with a price, and the code in
    /// Code 128 unless the layout prints no barcode.
    /// </summary>
    public static LabelDto SampleLabel(LabelLayoutDto layout) => new(
        "Sample item (test)", "Test label", null, 250m, "PRIVELIO-TEST",
        layout.Barcode == "none" ? "none" : "code128", "PRIVELIO-TEST", 1, "نمونہ لیبل");

    private static Document LabelCalibrationDocument(LabelLayoutDto layout, decimal offsetXMm, decimal offsetYMm, decimal gapMm, string? shopName)
    {
        var sample = layout.IsDesigned ? LabelDesign.Sample(null) : SampleLabel(layout);
        return LabelsDocument(new LabelJobDto(layout,
            [sample with { Copies = layout.IsSheet ? layout.PerPage : 2 }],
            0, offsetXMm, offsetYMm, gapMm, shopName), outline: true);
    }

    private static Document LabelsDocument(LabelJobDto job, bool outline)
    {
        _ = Setup.Value;
        var layout = job.Layout;
        var (pageWidth, pageHeight) = layout.Page(job.GapMm);
        var perPage = layout.PerPage;

        // Expand copies into positions, skipping the ones already used, then page.
        var positioned = job.Labels
            .SelectMany(label => Enumerable.Repeat(label, label.Copies))
            .Select((label, i) => (Label: label, Position: i + job.SkipPositions));
        var pages = positioned.GroupBy(x => x.Position / perPage).OrderBy(g => g.Key).ToList();

        return Document.Create(doc =>
        {
            foreach (var sheet in pages)
            {
                doc.Page(page =>
                {
                    page.Size((float)pageWidth, (float)pageHeight, Unit.Millimetre);
                    page.Margin(0);
                    page.DefaultTextStyle(x => x.FontFamily(Fonts).FontSize(LabelGeometry.Compact(layout) ? 6.5f : 7.5f).FontColor("#000000"));

                    page.Content().Layers(layers =>
                    {
                        layers.PrimaryLayer();
                        foreach (var (label, position) in sheet)
                        {
                            var (px, py) = layout.Origin(position % perPage, job.OffsetXMm, job.OffsetYMm);
                            layers.Layer().OffsetX((float)px, Unit.Millimetre).OffsetY((float)py, Unit.Millimetre)
                                .Width((float)layout.WidthMm, Unit.Millimetre).Height((float)layout.HeightMm, Unit.Millimetre)
                                .Element(c =>
                                {
                                    // A designed layout places its elements; any other is drawn exactly as before.
                                    if (layout.IsDesigned) DesignedCell(c, label, layout, job.ShopName, outline);
                                    else LabelCell(c, label, layout, outline);
                                });
                        }
                    });
                });
            }
        });
    }

    /// <summary>The stock cell layout: the item name, its barcode, and its price.</summary>
    private static void LabelCell(IContainer container, LabelDto label, LabelLayoutDto layout, bool outline)
    {
        var compact = LabelGeometry.Compact(layout);
        var (padX, padY) = LabelGeometry.Padding(layout);

        if (outline)
        {
            // Printer calibration: a 0.4 pt outline and a cross at the centre of the cell, so the
            // calibration sheet shows precisely where the paper sits.
            container.Layers(layers =>
            {
                layers.Layer().Border(0.4f).BorderColor("#000000").Extend();
                layers.Layer().AlignCenter().AlignMiddle().Height(6, Unit.Millimetre).Width(0.3f).Background("#000000");
                layers.Layer().AlignCenter().AlignMiddle().Width(6, Unit.Millimetre).Height(0.3f).Background("#000000");
                layers.PrimaryLayer().PaddingVertical(padY, Unit.Millimetre).PaddingHorizontal(padX, Unit.Millimetre)
                    .ScaleToFit().Element(c => Label(c, label, layout, compact));
            });
            return;
        }

        container.PaddingVertical(padY, Unit.Millimetre).PaddingHorizontal(padX, Unit.Millimetre)
            .ScaleToFit().Element(c => Label(c, label, layout, compact));
    }

    private static void Label(IContainer container, LabelDto label, LabelLayoutDto layout, bool compact)
    {
        container.Column(col =>
        {
            // The name and the price share a row.
            if (layout.ShowName || label.Price is not null)
            {
                col.Item().Row(r =>
                {
                    if (layout.ShowName) r.RelativeItem().Text(label.Title).SemiBold().FontSize(compact ? 7f : 8.5f)
                        .ClampLines(compact ? 1 : 2);
                    else r.RelativeItem();
                    if (label.Price is { } price) r.AutoItem().PaddingLeft(4).Text($"Rs {price:#,##0.##}").SemiBold().FontSize(compact ? 8f : 10f);
                });
            }

            // "Detail · Unit" line under the name.
            var line = string.Join(" · ", new[] { label.Detail, label.UnitName }.Where(s => s is not null));
            if (layout.ShowName && line.Length > 0) col.Item().Text(line).FontSize(compact ? 5.5f : 6.5f).FontColor("#333333").ClampLines(1);

            // Urdu/Hindi name under the English name, right-aligned and right to left.
            if (layout.ShowUrduName && !string.IsNullOrWhiteSpace(label.UrduName))
                col.Item().AlignRight().Text(label.UrduName).FontFamily(UrduFonts).FontSize(compact ? 6.5f : 8f).DirectionFromRightToLeft().ClampLines(1);

            if (label.Symbology != "none" && label.Code.Length > 0)
            {
                // The bars trimmed to their dark extent, at 0.375 or 0.25 mm modules on a compact label
                // and 0.33 mm otherwise, or squeezed to fill the width when none of those fits.
                bool[] codewords = label.Symbology == "ean13" ? Barcodes.Ean13(label.Code) : Barcodes.Code128(label.Code);
                var modules = codewords[Array.IndexOf(codewords, true)..(Array.LastIndexOf(codewords, true) + 1)];
                var widthMm = LabelGeometry.BarsWidthMm(layout);
                var heightMm = LabelGeometry.BarsHeightMm(layout);
                var module = (compact ? new[] { 0.375f, 0.25f } : new[] { 0.33f })
                    .Where(m => modules.Length * m <= widthMm)
                    .DefaultIfEmpty(widthMm / modules.Length)
                    .First();
                var real = modules.Length * module;
                var svg = Barcodes.Svg(modules, Math.Max(1, (int)Math.Round((double)(modules.Length * heightMm / real))));
                col.Item().PaddingTop(compact ? 1 : 2, Unit.Millimetre).AlignCenter().Width(real, Unit.Millimetre).Height(heightMm, Unit.Millimetre)
                    .Svg(svg).FitArea();
            }

            if (layout.ShowCode && label.Caption.Length > 0)
                col.Item().AlignCenter().Text(label.Caption).FontSize(compact ? 6f : 7f).LetterSpacing(0.05f);
        });
    }

    #endregion

    /// <summary>
    /// The A4 printer test page: a frame 10 mm inside every edge, ticks every 10 mm along the top and
    /// the left, and a cross at the centre of the sheet, all shifted by the offsets under test.
    /// </summary>
    public static byte[] A4TestPage(string printer, PageOffset offset) => A4TestDocument(printer, offset).GeneratePdf();

    public static IReadOnlyList<byte[]> A4TestPagePages(string printer, PageOffset offset) =>
        Images(A4TestDocument(printer, offset), A4Dpi);

    private static Document A4TestDocument(string printer, PageOffset offset)
    {
        _ = Setup.Value;
        var dx = offset.XPoints(10f * PointsPerMm) / PointsPerMm;
        var dy = offset.YPoints(10f * PointsPerMm) / PointsPerMm;
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.MarginLeft(10 + dx, Unit.Millimetre); page.MarginRight(10 - dx, Unit.Millimetre);
            page.MarginTop(10 + dy, Unit.Millimetre); page.MarginBottom(10 - dy, Unit.Millimetre);
            page.DefaultTextStyle(x => x.FontFamily(Fonts).FontSize(10f).FontColor("#000000"));

            page.Content().Border(0.6f).BorderColor("#000000").Extend().Layers(layers =>
            {
                // Ticks every 10 mm along the top, a longer one every 50 mm.
                layers.Layer().Row(r =>
                {
                    for (var i = 0; i < 19; i++)
                        r.ConstantItem(10, Unit.Millimetre).Height(i % 5 == 4 ? 5 : 3, Unit.Millimetre)
                            .BorderRight(0.4f).BorderColor("#000000");
                });
                // And along the left.
                layers.Layer().Column(c =>
                {
                    for (var i = 0; i < 27; i++)
                        c.Item().Height(10, Unit.Millimetre).Width(i % 5 == 4 ? 5 : 3, Unit.Millimetre)
                            .BorderBottom(0.4f).BorderColor("#000000");
                });
                // The cross in the middle of the sheet.
                layers.Layer().AlignCenter().AlignMiddle().Width(40, Unit.Millimetre).Height(0.5f).Background("#000000");
                layers.Layer().AlignCenter().AlignMiddle().Width(0.5f).Height(40, Unit.Millimetre).Background("#000000");

                layers.PrimaryLayer().Padding(18, Unit.Millimetre).Column(col =>
                {
                    col.Spacing(8);
                    col.Item().Text("PriveLio A4 test page").FontFamily("Sora").FontSize(20).SemiBold();
                    col.Item().Text("Printer test - not a document of the shop.").FontSize(11);
                    col.Item().PaddingTop(6).Text(t =>
                    {
                        t.Span("Printer: ").SemiBold();
                        t.Span(string.IsNullOrWhiteSpace(printer) ? "(not chosen)" : printer);
                    });
                    col.Item().Text(t =>
                    {
                        t.Span("Offsets on this PC: ").SemiBold();
                        t.Span($"{offset.XMm:0.#} mm to the right, {offset.YMm:0.#} mm down");
                    });
                    col.Item().PaddingTop(6).Text("The frame should be 10 mm from every edge of the paper, and the cross in the middle of the sheet. The ticks along the top and the left are 10 mm apart.");
                    col.Item().Text("If the frame is too far left, raise the A4 offset to the right by the difference (and the other way round). If it is too high, raise the offset down. Then print this page again.");
                    col.Item().PaddingTop(6).Text("Urdu: اردو کی آزمائشی سطر").FontFamily("Noto Nastaliq Urdu", "Segoe UI").FontSize(12);
                    col.Item().PaddingTop(10).Text("PriveLio by Fenrelia").FontSize(9).FontColor(Ink500);
                });
            });
        }));
    }

    /// <summary>A body cell of an A4 table: a rule under it and the standard padding.</summary>
    private static IContainer Cell(TableDescriptor t) =>
        t.Cell().BorderBottom(1).BorderColor(Ink200).PaddingVertical(5).PaddingHorizontal(6);

    /// <summary>One "label  value" line of the invoice's details, aligned to the document's end.</summary>
    private static void Meta(ColumnDescriptor c, DocumentWords w, string label, string value)
    {
        c.Item().End(w.IsRightToLeft).Text(t =>
        {
            t.Span(w.Print(label) + "  ").FontColor(Ink500);
            t.Span(w.Print(value)).FontColor(Navy900);
        });
    }

    /// <summary>One row of the invoice's totals: the label, and the value at the end.</summary>
    private static void Total(ColumnDescriptor c, DocumentWords w, string label, string value)
    {
        c.Item().PaddingVertical(2).Row(r =>
        {
            r.RelativeItem().Text(w.Print(label)).FontColor(Ink500);
            r.AutoItem().Text(w.Print(value));
        });
    }

    /// <summary>The tax authority's block on an invoice: heading, number, facts, notes and its QR code.</summary>
    private static void FbrBlock(IContainer container, InvoiceFbrBlock block, DocumentWords w)
    {
        container.Border(1).BorderColor(Ink200).Background(Ink50).Padding(12).Row(row =>
        {
            row.RelativeItem().Column(c =>
            {
                c.Spacing(3);
                c.Item().Text(w.Print(block.Heading)).FontFamily(Heading(w)).FontSize(11).FontColor(Navy900).SemiBold();
                if (block.Number is { } number)
                    c.Item().Text(w.Print(number)).FontSize(12).FontColor(Brand600).SemiBold();
                foreach (var fact in block.Facts)
                    c.Item().Text(t =>
                    {
                        t.Span(w.Print(fact.Label) + "  ").FontColor(Ink500);
                        t.Span(w.Print(fact.Value)).FontColor(Navy900);
                    });
                foreach (var note in block.Notes)
                    c.Item().PaddingTop(2).Text(w.Print(note)).FontSize(8).FontColor(Ink500);
            });
            if (block.QrText is { } qrText)
                row.ConstantItem(92).End(w.IsRightToLeft).AlignMiddle().Width(84).Height(84)
                    .Svg(InvoiceFbr.QrSvg(qrText)).FitArea();
        });
    }

    /// <summary>
    /// On-screen shelf-label preview: the SAME layout and the SAME element renderer the
    /// printed sheet uses, on a one-label page. The page carries only the label's own size (no margins
    /// and no filler text), so the preview is the sticker itself.
    /// </summary>
    public static byte[] LabelPreview(LabelLayoutDto layout, LabelDto label, string shopName, int dpi = 300, bool outline = false)
    {
        _ = Setup.Value;
        return Images(Document.Create(doc => doc.Page(page =>
        {
            page.Size((float)layout.WidthMm, (float)layout.HeightMm, Unit.Millimetre);
            page.Margin(0);
            page.PageColor("#FFFFFF");
            page.DefaultTextStyle(x => x.FontFamily(Fonts).FontSize(8).FontColor("#000000"));
            page.Content().Element(c =>
            {
                if (layout.IsDesigned) DesignedCell(c, label, layout, shopName, outline);
                else LabelCell(c, label, layout, outline);
            });
        })), dpi)[0];
    }

    /// <summary>One designed label: every element placed at its own box and drawn by kind.</summary>
    private static void DesignedCell(IContainer container, LabelDto label, LabelLayoutDto layout, string? shopName, bool outline)
    {
        container.Layers(layers =>
        {
            layers.PrimaryLayer().Extend();
            if (outline)
            {
                layers.Layer().Border(0.4f).BorderColor("#000000").Extend();
                layers.Layer().AlignCenter().AlignMiddle().Height(6, Unit.Millimetre).Width(0.3f).Background("#000000");
                layers.Layer().AlignCenter().AlignMiddle().Width(6, Unit.Millimetre).Height(0.3f).Background("#000000");
            }
            foreach (var e in layout.Elements ?? [])
            {
                layers.Layer().OffsetX((float)e.XMm, Unit.Millimetre).OffsetY((float)e.YMm, Unit.Millimetre)
                    .Width((float)e.WidthMm, Unit.Millimetre).Height((float)e.HeightMm, Unit.Millimetre)
                    .Element(c => DesignedElement(c, e, label, shopName, layout.IsSheet));
            }
        });
    }

    private static void DesignedElement(IContainer box, LabelElementDto e, LabelDto label, string? shopName, bool sheet)
    {
        switch (e.Kind)
        {
            case "line":
                box.Extend().Background("#000000");
                return;
            case "box":
            {
                var t = (float)Math.Clamp(e.LineMm, 0.1m, Math.Min(e.WidthMm, e.HeightMm) / 2m);
                box.Layers(l =>
                {
                    l.PrimaryLayer().Extend();
                    l.Layer().AlignTop().Height(t, Unit.Millimetre).Extend().Background("#000000");
                    l.Layer().AlignBottom().Height(t, Unit.Millimetre).Extend().Background("#000000");
                    l.Layer().AlignLeft().Width(t, Unit.Millimetre).Extend().Background("#000000");
                    l.Layer().AlignRight().Width(t, Unit.Millimetre).Extend().Background("#000000");
                });
                return;
            }
            case "barcode" when label.CodeFor(e.Symbology) is { Symbology: "qr" } qrCode:
                QrElement(box, e, qrCode);
                return;
            case "barcode" when label.CodeFor(e.Symbology) is { } barCode:
                BarcodeElement(Turned(box, e.Rotation), e, barCode, sheet,
                               e.Sideways ? e.HeightMm : e.WidthMm,
                               e.Sideways ? e.WidthMm : e.HeightMm);
                return;
            case "barcode":
                return;
        }

        var value = LabelDesign.Value(e, label, shopName);
        if (value is null) return;
        var along = (float)(e.Sideways ? e.HeightMm : e.WidthMm);
        var across = (double)(e.Sideways ? e.WidthMm : e.HeightMm);
        var rtl = e.Kind == "urdu" || LabelDesign.HasRightToLeft(value);
        var lines = Math.Max(1, (int)Math.Floor(across / LabelDesign.LineMm(e.FontPt, rtl) + .05));
        var text = Aligned(Turned(box, e.Rotation).Unconstrained().Width(along, Unit.Millimetre), e.Align)
            .Text(value).FontSize((float)e.FontPt).FontColor("#000000").FontFamily(rtl ? UrduFonts : LatinFonts)
            .ClampLines(lines);
        if (e.Bold) text.SemiBold();
        if (e.Kind == "code") text.LetterSpacing(0.05f);
        if (rtl) text.DirectionFromRightToLeft();
    }

    /// <summary>The element's box, side-turned, so it <i>reads</i> that way on the finished label.</summary>
    private static IContainer Turned(IContainer box, int rotation) => rotation switch
    {
        90 => box.RotateLayoutClockwise(),      // along the label's width, reading down
        180 => box.FlipOver(),
        270 => box.RotateLayoutCounterclockwise(),
        _ => box,
    };

    private static IContainer Aligned(IContainer c, string align) => align switch
    {
        LabelDesign.Center => c.AlignCenter(),
        LabelDesign.Right => c.AlignRight(),
        _ => c.AlignLeft(),
    };

    /// <summary>
    /// The element's module width: 0.33 mm on a sheet; 0.375 mm, else 0.25 mm, on a roll; and where
    /// none of those fits, the width filled exactly. One definition, so the preview and the paper
    /// cannot disagree.
    /// </summary>
    public static double ModuleMm(int modules, double widthMm, bool sheet)
    {
        foreach (var module in sheet ? new[] { 0.33 } : new[] { 0.375, 0.25 })
            if (modules * module <= widthMm + 1e-9) return module;
        return widthMm / modules;
    }

    private static void BarcodeElement(IContainer inner, LabelElementDto e, LabelCodeDto code, bool sheet,
                                       decimal alongMm, decimal acrossMm)
    {
        bool[] modules = Barcodes.Bars(Barcodes.Linear(code.Code, code.Symbology));
        var module = ModuleMm(modules.Length, (double)alongMm, sheet);
        var barsMm = (float)(modules.Length * module);
        // The human-readable digits sit UNDER the barcode, inside the element's own box
        // (the Height), its bars exactly as wide as before.
        var digits = e.HumanReadable ? (float)LabelDesign.LineMm(e.FontPt, false) : 0f;
        var barHeight = Math.Max(1f, (float)acrossMm - digits);
        var svg = Barcodes.Svg(modules, Math.Max(1, (int)Math.Round((double)(modules.Length * barHeight / barsMm))));

        inner.Unconstrained().Width((float)alongMm, Unit.Millimetre).Column(col =>
        {
            Aligned(col.Item(), e.Align).Width(barsMm, Unit.Millimetre).Height(barHeight, Unit.Millimetre)
                .Svg(svg).FitArea();
            if (e.HumanReadable)
                Aligned(col.Item(), e.Align).Text(code.Code).FontSize((float)e.FontPt).FontColor("#000000").FontFamily(LatinFonts)
                    .ClampLines(1);
        });
    }

    private static void QrElement(IContainer box, LabelElementDto e, LabelCodeDto code)
    {
        var qr = QrCode.Encode(code.Code);
        var digits = e.HumanReadable ? (float)LabelDesign.LineMm(e.FontPt, false) : 0f;
        var side = (float)Math.Min((double)e.WidthMm, (double)e.HeightMm - digits);
        side = Math.Max(1f, side);
        var svg = new System.Text.StringBuilder()
            .Append(System.Globalization.CultureInfo.InvariantCulture,
                $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {qr.Size} {qr.Size}\"><path fill=\"#000\" d=\"");
        for (var y = 0; y < qr.Size; y++)
            for (var x = 0; x < qr.Size; x++)
                if (qr.IsDark(x, y)) svg.Append(System.Globalization.CultureInfo.InvariantCulture, $"M{x} {y}h1v1h-1z");
        svg.Append("\"/></svg>");
        box.Unconstrained().Width((float)e.WidthMm, Unit.Millimetre).Column(col =>
        {
            Aligned(col.Item(), e.Align).Width(side, Unit.Millimetre).Height(side, Unit.Millimetre)
                .Svg(svg.ToString()).FitArea();
            // The digits below the code, like a printed product QR.
            if (e.HumanReadable)
                Aligned(col.Item(), e.Align).Text(code.Code).FontSize((float)e.FontPt).FontColor("#000000").FontFamily(LatinFonts)
                    .ClampLines(1);
        });
    }

    #region Scale-listing sheet

    /// <summary>Cells per sheet: the key columns times the eight rows a landscape sheet holds.</summary>
    public static int ScaleKeysPerPage(BillingScaleKeysDto keys)
    {
        var columns = Math.Clamp(keys.KeyColumns, 1, 36);
        var perRow = 8;
        return Math.Max(1, perRow) * columns;
    }

    /// <summary>
    /// The scale-key sheet: landscape A4 pages of bordered cells, one per key in key order, each with
    /// the key number, the PLU, the item's name, its Urdu name and its price, to be cut out.
    /// </summary>
    public static byte[] ScaleKeySheet(BillingScaleKeysDto keys) => ScaleKeySheetDocument(keys).GeneratePdf();

    public static IReadOnlyList<byte[]> ScaleKeySheetPages(BillingScaleKeysDto keys, int dpi = 150) => Images(ScaleKeySheetDocument(keys), dpi);

    private static Document ScaleKeySheetDocument(BillingScaleKeysDto keys)
    {
        _ = Setup.Value;
        var columns = Math.Clamp(keys.KeyColumns, 1, 36);
        var perPage = ScaleKeysPerPage(keys);
        var sheets = keys.Keys.OrderBy(k => k.Key).Chunk(perPage).ToList();
        // No key at all still prints one empty sheet.
        if (sheets.Count == 0) sheets = [[]];
        // Names print smaller on sheets of more than twelve columns.
        var names = 7f - (columns > 12 ? 1.5f : 0f);

        return Document.Create(doc =>
        {
            var pageNumber = 0;
            foreach (var chunk in sheets)
            {
                pageNumber++;
                var number = pageNumber;
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    // Ten-millimetre page margin.
                    page.Margin(10, Unit.Millimetre);
                    page.PageColor("#FFFFFF");
                    page.DefaultTextStyle(x => x.FontFamily(Fonts).FontSize(7f).FontColor("#000000"));

                    page.Header().PaddingBottom(3, Unit.Millimetre).Row(row =>
                    {
                        row.RelativeItem().Text(t =>
                        {
                            t.Span(keys.ScaleName + " — scale keys").SemiBold().FontSize(11f).FontColor(Navy900);
                            if (!string.IsNullOrWhiteSpace(keys.ShopName))
                                t.Span("   " + keys.ShopName).FontSize(9f).FontColor(Ink500);
                        });
                        row.AutoItem().AlignRight()
                            .Text($"{keys.KeyCount} keys · {columns} columns · page {number} of {sheets.Count} · cut along the lines")
                            .FontSize(8f).FontColor(Ink500);
                    });

                    page.Content().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            for (var i = 0; i < columns; i++)
                                c.RelativeColumn();
                        });

                        foreach (var key in chunk)
                        {
                            table.Cell()
                                .Height(ScaleKeyHeightMm, Unit.Millimetre)
                                // A black border around each key to cut along.
                                .Border(0.6f).BorderColor("#000000")
                                .Padding(1.2f, Unit.Millimetre)
                                .ScaleToFit()
                                .Column(col =>
                                {
                                    col.Item().Row(r =>
                                    {
                                        r.RelativeItem().Text(key.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)).FontSize(6f).FontColor(Ink500);
                                        if (key.Plu is { } plu && key.Problem is null)
                                            r.AutoItem().Text($"PLU {plu}").FontSize(5.5f).FontColor(Ink500);
                                    });

                                    if (key.ProductId is null || key.Problem is not null)
                                    {
                                        col.Item().Text(key.ProductId is null ? string.Empty : "(not on the scale)").FontSize(6f).FontColor(Ink500);
                                        return;
                                    }

                                    col.Item().Text(key.Name ?? string.Empty).SemiBold().FontSize(names).ClampLines(2);
                                    if (!string.IsNullOrWhiteSpace(key.UrduName))
                                        col.Item().AlignRight().Text(key.UrduName).FontFamily(UrduFonts).FontSize(names)
                                            .ClampLines(1);
                                    if (key.Price is { } price)
                                        col.Item().Text(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                                $"Rs {price:#,##0.##}{(key.UnitCode is "KG" or "G" ? "/kg" : string.Empty)}"))
                                            .FontSize(5.5f).FontColor(Ink500);
                                });
                        }
                    });
                });
            }
        });
    }

    #endregion
}
