using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using PriveLio.Printing;

namespace PriveLio.Desktop.Dev;

/// <summary>The sample data and seed helpers the screenshot pieces share.</summary>
internal static partial class Snapshot
{
    // Names and codes the shots show; obviously demo, never a real shop's.
    private const string DemoKhataCustomer = "Bilal Traders (demo)";
    private const string DemoSupplier = "Green Tea Wholesale (demo)";
    private const string GuideSupplier = DemoSupplier;
    private const string DemoBankAccount = "Meezan Bank current (demo)";
    private const string DemoFooter = "Thank you for your business.\nPlease pay within 30 days (demo).";
    private const string SampleTillCode = "482-917";
    private const string SampleLanAddress = "192.168.1.20";
    private const string SampleFingerprint = "3F:9A:12:C4:7B:E0:55:81:0D:AA:6C:29:F3:4E:B7:10:92:C5:8D:61:07:E2:3B:AF:54:19:C8:66:0E:D1:7A:40";
    private const string SampleSandboxUrl = "https://sandbox.gateway.example/";
    private const string QuickAddSampleCode = "8964000009987";
    private const string CartonSampleCode = "18964000009984";
    private const string DairyCountSheet = "Dairy shelf count (demo)";
    private const string CountByLotSheet = "Count by lot (demo)";
    private const string OwnerCashNote = "Owner's cash (demo)";
    private const string NeutralCloud = "https://cloud.privelio.example/";
    private const string NeutralBackupFolder = @"D:\PriveLio\Backups";
    private const string NeutralCopyFolder = @"E:\PriveLio copy";

    /// <summary>A line of a held bill: the item a barcode scans to, in its scanned unit.</summary>
    private static async Task<HeldLineInput> Line(StoreApi api, string code, decimal qty, LineMeasureInput? measure = null)
    {
        var match = (await api.ScanAsync(code)).Matches[0];
        return new HeldLineInput(match.ProductId, match.UnitId, qty, null, measure!);
    }

    /// <summary>Holds a bill with these lines on a counter.</summary>
    private static Task<HeldBillDto> HoldAt(StoreApi api, Guid counterId, string? note, params HeldLineInput[] lines) =>
        api.HoldBillAsync(new HoldBillRequest(Guid.NewGuid(), counterId, null, null, lines, note));

    /// <summary>The --only keys: each piece's detail switch in turn; false for a plain page key.</summary>
    private static Task<bool> DetailAsync(ShellViewModel shell, StoreApi api, string key) => PrepareAsync(key, shell);

    private static async Task<bool> RetailDetailAsync(ShellViewModel shell, StoreApi api, string key) =>
        await StockPagesDetailAsync(shell, api, key);

    private static async Task<bool> AccountDetailAsync(ShellViewModel shell, StoreApi api, string key) =>
        await BackOfficeP3DetailAsync(shell, api, key) || await ShopSettingsDetailAsync(shell, api, key)
        || (shell.Page is SettingsViewModel && await SnapshotTabAsync(api, shell, key));

    private static bool IsLabelsKey(string key) => key.StartsWith("r10a-", StringComparison.Ordinal);

    private static Task<bool> LabelsDetailAsync(ShellViewModel shell, StoreApi api, string key) => RunLabelsAsync(key, shell, api);

    private static Task<bool> KhataDetailAsync(ShellViewModel shell, StoreApi api, string key) => ApplyAsync(key, shell, api);

    private static Task<bool> BuyingAndBusinessDetailAsync(ShellViewModel shell, StoreApi api, string key) =>
        ApplyAsync(Application.Current.Windows.OfType<Window>().Last(), key, api, shell);

    private static Task<bool> SyncAndSecurityDetailAsync(ShellViewModel shell, StoreApi api, string key) => RunAsync(key, shell, api);

    private static Task<bool> StaffAndCloudCopyDetailAsync(ShellViewModel shell, StoreApi api, string key) => TryCaptureAsync(key, shell, api);

    /// <summary>Opens the first row of a list page as a click on it does; false when the page has none.</summary>
    private static async Task<bool> OpenDetailAsync(PageViewModel? page)
    {
        switch (page)
        {
            case ShiftsViewModel shifts when shifts.Shifts.FirstOrDefault() is { } shift:
                await shifts.OpenAsync(shift.Id);
                return true;
            case PurchasesViewModel purchases when purchases.Bills.FirstOrDefault() is { } bill:
                await purchases.OpenAsync(bill.Id);
                return true;
            case SuppliersViewModel suppliers when suppliers.Suppliers.FirstOrDefault() is { } supplier:
                await suppliers.OpenAsync(supplier);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Settings ▸ Labels; <paramref name="showEditor"/> adds the sample designed layout (saved) to its cards.</summary>
    private static async Task<SettingsViewModel?> LabelSettingsPageAsync(ShellViewModel shell, bool showEditor)
    {
        var settings = await SettingsPageAsync(shell, "labels");
        var design = SampleDesign();
        if (settings is not null && showEditor && settings.Labels.Layouts.All(l => l.Id != design.Id))
        {
            settings.Labels.Layouts.Add(new LabelLayoutRow(design, false, _ => { }));
            await settings.Labels.SaveLayoutsAsync(quiet: true);
        }
        return settings;
    }

    /// <summary>A 60 × 40 mm price tag laid out in the designer.</summary>
    private static LabelLayoutDto SampleDesign()
    {
        var tag = new LabelLayoutDto("price-tag-designed", "Price tag 60 × 40 (designed)", LabelLayoutDto.Roll, 60, 40);
        return tag with { Elements = LabelDesign.FromClassic(tag) };
    }

    /// <summary>Once the lot shots are taken, clears the demo lines off the purchase form.</summary>
    private static void RestorePurchaseLotDialog()
    {
        if (Application.Current.Windows.OfType<Window>().Last().Content is System.Windows.Controls.ContentControl
            { Content: ShellViewModel { Page: PurchaseViewModel receipt } })
            receipt.StartOverCommand.Execute(null);
    }

    /// <summary>A drawn sample logo, chosen on the receipt settings (not saved).</summary>
    private static void UseSampleLogo(SettingsViewModel settings)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 6), new Rect(3, 3, 314, 114));
            dc.DrawText(new FormattedText("DEMO STORE", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Arial"), 44, Brushes.Black, 1), new Point(24, 32));
        }
        var bitmap = new RenderTargetBitmap(320, 120, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var path = Path.Combine(Path.GetTempPath(), "privelio-sample-logo.png");
        SavePng(bitmap, path);
        settings.UseLogoFile(path);
    }

    /// <summary>The Urdu test page as the receipt printer's raster for this paper, saved as a PNG.</summary>
    private static void SaveRasterSample(string dir, PrinterProfile profile, string file) =>
        SavePng(ReceiptImages.From(ReceiptRaster.Render(
            ReceiptBuilder.TestPage(profile.Name, ReceiptSettingsDto.Default, urdu: true, columns: profile.Columns), profile)),
            Path.Combine(dir, file));

    /// <summary><c>--only crash-window</c>: the problem window over a sample crash, saved as <c>name.png</c>.</summary>
    private static async Task<int> CrashWindowAsync(string dir, string name, double scale)
    {
        var report = CrashCapture.Describe(new InvalidOperationException("Sample problem (demo)"), "desktop",
            Installation.AppVersion, "snapshot", DateTime.UtcNow);
        var window = new ProblemWindow(new ProblemDialogViewModel(new CrashTicket(report, false)))
        {
            Left = -30000, Top = -30000, ShowActivated = false, ShowInTaskbar = false,
        };
        window.Show();
        window.UpdateLayout();
        await ShootAsync(window, [((int)(window.ActualWidth * scale), (int)(window.ActualHeight * scale), scale)], dir, name);
        window.Close();
        return 0;
    }

    /// <summary>Brings a result line (a check's or a test's answer) into view; nothing when there is none.</summary>
    private static Task ScrollToResultAsync(string? result) => result is null ? Task.CompletedTask : ScrollToTextAsync(result);

    private static void SavePng(BitmapSource image, string path)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        png.Save(file);
    }
}
