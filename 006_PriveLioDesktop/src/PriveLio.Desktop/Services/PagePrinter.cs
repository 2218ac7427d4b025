using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>One receipt sheet ready for a spooler: a PNG and the sheet it is drawn on.</summary>
/// <param name="Png">The sheet's image as PNG bytes.</param>
/// <param name="WidthMm">The sheet width in millimetres.</param>
/// <param name="HeightMm">The sheet height in millimetres.</param>
public sealed record PrintPage(byte[] Png, double WidthMm, double HeightMm);

/// <summary>Puts pages on a Windows print queue, one XPS page each.</summary>
public static class PagePrinter
{
    private const double DipsPerMm = 96.0 / 25.4;

    /// <summary>Sends the pages to <paramref name="printer"/>'s queue, one XPS page each, as a job
    /// described by <paramref name="jobName"/>.</summary>
    public static void Print(string printer, IReadOnlyList<PrintPage> pages, string jobName)
    {
        if (pages.Count == 0) return;
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(printer);
        var writer = PrintQueue.CreateXpsDocumentWriter(queue);
        queue.CurrentJobSettings.Description = jobName;
        writer.Write(new PagePaginator(pages));
    }

    /// <summary>One page drawn by the XPS writer.</summary>
    /// <remarks>The image is declared and laid out at exactly the sheet's size, in device-independent
    /// units.</remarks>
    public static FrameworkElement PageVisual(PrintPage page)
    {
        var bytes = new MemoryStream(page.Png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = bytes;
        bitmap.EndInit();
        bitmap.Freeze();
        double width = page.WidthMm * DipsPerMm, height = page.HeightMm * DipsPerMm;
        var image = new System.Windows.Controls.Image
        {
            Source = bitmap, Width = width, Height = height, Stretch = Stretch.Fill
        };
        // High-quality scaling from the bitmap's pixels to the sheet's size.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // Lay it out at exactly the size the document page declares.
        image.Measure(new Size(width, height));
        image.Arrange(new Rect(0, 0, width, height));
        return image;
    }

    private sealed class PagePaginator : DocumentPaginator
    {
        private readonly IReadOnlyList<PrintPage> pages;

        public PagePaginator(IReadOnlyList<PrintPage> pages)
        {
            this.pages = pages;
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => pages.Count;

        /// <summary>The first page's size; setting it changes nothing.</summary>
        public override Size PageSize
        {
            get => new(pages[0].WidthMm * DipsPerMm, pages[0].HeightMm * DipsPerMm);
            set { }
        }

        public override IDocumentPaginatorSource? Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            var sheet = pages[pageNumber];
            var size = new Size(sheet.WidthMm * DipsPerMm, sheet.HeightMm * DipsPerMm);
            return new DocumentPage(PageVisual(sheet), size, new Rect(size), new Rect(size));
        }
    }
}
