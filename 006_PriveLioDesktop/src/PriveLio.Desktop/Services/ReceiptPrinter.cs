/*
 * Prints receipts, returns, pending order slips, shift reports and statements, and reports the
 * outcome to the person at the till. The sale, return, order and shift paths first register a
 * print job with the server, build the document with the copy number the server returns, and then
 * call SendAsync, which prints and reports the job back as sent or failed. Statements skip the
 * server job entirely. PrintAsync picks the route: ESC/POS bytes over the network, raw ESC/POS to
 * a local queue, or the Windows driver with a WPF visual. PrintErrors turns whatever the chosen
 * route throws into a sentence the cashier can act on.
 */
using System.IO;
using System.Net.Sockets;
using System.ComponentModel;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PriveLio.Contracts.V1;
using PriveLio.Printing;
using PrintDialog = System.Windows.Controls.PrintDialog;

namespace PriveLio.Desktop.Services;

public sealed class ReceiptPrinter(StoreApi api, Session session, TerminalSettings settings)
{
    public async Task<PrintOutcome> PrintSaleAsync(SaleDto sale,
        CancellationToken ct = default, Guid? approvalId = null)
    {
        // Without a printer no job is created on the server, so the outcome carries copy number 0.
        if (!settings.HasPrinter)
            return new PrintOutcome(false, 0, "No receipt printer is set up on this PC; the receipt is shown on screen.");

        // The job is created before the document is built because the copy number it returns is
        // printed on the receipt; a copy number above zero marks a duplicate.
        var job = await api.CreatePrintJobAsync(new CreatePrintJobRequest(
            "sale", sale.Id, Format(), settings.PrinterName, Environment.MachineName, approvalId));
        var document = ReceiptBuilder.ForSale(sale, session.PrintStore, job.CopyNumber);
        return await SendAsync(job, document);
    }

    public async Task<PrintOutcome> PrintReturnAsync(ReturnDto ret, Guid? approvalId = null)
    {
        if (!settings.HasPrinter)
            return new PrintOutcome(false, 0, "No receipt printer is set up on this PC.");

        var job = await api.CreatePrintJobAsync(new CreatePrintJobRequest(
            "sale_return", ret.Id, Format(), settings.PrinterName, Environment.MachineName, approvalId));
        return await SendAsync(job, ReceiptBuilder.ForReturn(ret, session.PrintStore, job.CopyNumber));
    }

    public async Task<PrintOutcome> PrintPendingSlipAsync(OrderDto order)
    {
        if (!settings.HasPrinter)
            return new PrintOutcome(false, 0, "No receipt printer is set up on this PC.");
        var job = await api.CreatePrintJobAsync(new CreatePrintJobRequest(
            "customer_order", order.Id, Format(), settings.PrinterName, Environment.MachineName));
        var document = ReceiptBuilder.ForPendingSlip(order, session.PrintStore, job.CopyNumber);
        return await SendAsync(job, document);
    }

    public async Task<PrintOutcome> PrintShiftReportAsync(ShiftReportDto report)
    {
        if (!settings.HasPrinter)
            return new PrintOutcome(false, 0, "No receipt printer is set up on this PC. Save the Z report as a PDF instead.");
        var job = await api.CreatePrintJobAsync(new CreatePrintJobRequest(
            "shift", report.Shift.Id, Format(), settings.PrinterName, Environment.MachineName));
        return await SendAsync(job, ReceiptBuilder.ForShiftReport(report, session.PrintStore, job.CopyNumber));
    }

    public bool HasPrinter => settings.HasPrinter;

    public async Task<PrintOutcome> PrintStatementAsync(ReceiptDocument slip)
    {
        if (!settings.HasPrinter)
            return new PrintOutcome(false, 0, "No receipt printer is set up on this PC. Print the statement on A4 or save it as a PDF instead.");
        try
        {
            // A statement is printed without recording a print job on the server.
            var statement = session.WithLogo(slip with { OpenDrawer = false, Copies = 1 });
            await PrintAsync(statement, settings.PrinterName, settings.PrintMode, settings.Profile(session.ShopReceipt));
            return new PrintOutcome(true, 0, "Statement sent to the receipt printer.");
        }
        catch (StoreUnreachableException) { throw; }
        catch (Exception ex)
        {
            return new PrintOutcome(false, 0, $"The statement did not print ({PrintErrors.Describe(ex, settings.PrinterName)}). Nothing was changed; try again or print it on A4.");
        }
    }

    public static async Task PrintAsync(ReceiptDocument doc, string printer, PrintMode mode,
        PrinterProfile profile, CancellationToken ct = default)
    {
        // A network target is chosen by the printer name alone and always gets ESC/POS bytes,
        // whatever the print mode says.
        if (PrinterTarget.IsNetwork(printer))
        {
            await NetworkPrinter.SendAsync(printer, EscPosBytes(doc, profile), ct);
            return;
        }
        if (mode == PrintMode.EscPosRaw)
            RawPrinter.Send(printer, EscPosBytes(doc, profile), $"PriveLio {doc.Number}");
        else
            PrintThroughDriver(doc, printer, profile);
    }

    /// <summary>
    /// Only 58 mm paper maps to Thermal58; every other width, 76 mm included, is recorded as
    /// Thermal80.
    /// </summary>
    private PrintFormatDto Format() => session.Receipt.PaperWidthMm == 58
        ? PrintFormatDto.Thermal58
        : PrintFormatDto.Thermal80;

    private async Task<PrintOutcome> SendAsync(PrintJobDto job, ReceiptDocument doc)
    {
        try
        {
            await PrintAsync(session.WithLogo(doc), settings.PrinterName, settings.PrintMode,
                settings.Profile(session.ShopReceipt));
            // The job is reported as sent only after PrintAsync has returned without throwing.
            await api.UpdatePrintJobAsync(job.Id, new UpdatePrintJobRequest("sent", null));
            var message = job.CopyNumber > 0
                ? $"Duplicate copy {job.CopyNumber} sent to the printer."
                : "Receipt sent to the printer.";
            return new PrintOutcome(true, job.CopyNumber, message);
        }
        catch (StoreUnreachableException) { throw; }
        catch (Exception ex)
        {
            var why = PrintErrors.Describe(ex, settings.PrinterName);
            // On failure the server job is marked failed with the same reason shown to the
            // cashier, and the copy number is kept so Reprint can follow.
            await api.UpdatePrintJobAsync(job.Id, new UpdatePrintJobRequest("failed", why));
            return new PrintOutcome(false, job.CopyNumber,
                "The receipt did not print (" + why +
                "). The sale is saved; use Reprint.");
        }
    }

    public static byte[] EscPosBytes(ReceiptDocument doc, PrinterProfile profile)
    {
        // All copies are encoded as text first; a single character the profile cannot encode sends
        // the whole document down the raster path.
        var text = EscPosEncoder.EncodeCopies(doc, profile);
        if (!text.HasUnsupportedCharacters)
            return text.Bytes;

        // Text the printer cannot encode is drawn as an image instead.
        var image = ReceiptRaster.Render(doc, profile);
        // A duplicate prints once; otherwise doc.Copies is passed through unclamped here, unlike
        // the 1 to 3 clamp on the driver path.
        var copies = doc.IsCopy ? 1 : doc.Copies;
        return EscPosRaster.EncodeCopies(
            image, profile, doc.OpenDrawer, copies);
    }

    private static void PrintThroughDriver(ReceiptDocument doc, string printer,
        PrinterProfile profile)
    {
        var server = new LocalPrintServer();
        var queue = server.GetPrintQueue(printer);
        var dialog = new PrintDialog { PrintQueue = queue };
        FrameworkElement visual = DriverVisual(doc, profile);
        // The same visual is printed once per copy: Copies 5 gives 3 prints, Copies 0 gives 1, and
        // a duplicate always gives 1.
        var copies = doc.IsCopy ? 1 : Math.Clamp(doc.Copies, 1, 3);
        for (var i = 0; i < copies; i++)
            dialog.PrintVisual(visual, "PriveLio " + doc.Number);
    }

    /// <summary>The visual sent to the printer in driver mode, laid out for the paper,
    /// with the profile's left margin added as padding.</summary>
    public static FrameworkElement DriverVisual(ReceiptDocument doc, PrinterProfile profile)
    {
        var dots = PrinterProfile.PaperDots(profile.Width);
        // WPF measures in 1/96 inch: this is the size of one printer dot in those units.
        var dip = ReceiptVisual.PrintableMm(profile.Width) * 96.0 / 25.4 / dots;
        var columns = EscPosRaster.DotsWidth(profile);
        // Here columns holds the raster width in dots, so the panel is that many dots wide in WPF
        // units, and pictures are rendered at the same dot count.
        var visual = ReceiptVisual.Build(doc, profile.Columns, columns * dip, columns);
        if (profile.LeftMarginDots <= 0)
            return visual;

        // The margin is drawn in the driver visual too.
        var border = new Border { Padding = new Thickness(profile.LeftMarginDots * dip, 0, 0, 0), Background = Brushes.White };
        border.Child = visual;
        // The border is laid out by hand because PrintVisual prints an element that sits in no
        // window, and without this it would have no size.
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        border.Arrange(new Rect(border.DesiredSize));
        return border;
    }
}
/// <summary>
/// What a printer that fails says, written for the person standing next to it. A
/// <see cref="Win32Exception"/> is matched on its error code; what the person at the till
/// can act on is whether the printer is mis-configured, switched off, or gone.
/// </summary>
public static class PrintErrors
{
    public static string Describe(Exception ex, string printer = "")
    {
        // An empty or blank printer name reads as "the printer"; any other name is quoted.
        var name = string.IsNullOrWhiteSpace(printer) ? "the printer" : $"'{printer}'";
        return ex switch
        {
            SocketException net => "the network said: " + Trim(net.Message),
            Win32Exception { NativeErrorCode: CannotOpenPrinter } =>
                $"Windows has no printer called {name} any more. Choose the printer again under Settings › Printers on this PC",
            Win32Exception { NativeErrorCode: AccessDenied } =>
                $"Windows does not let this user print to {name}",
            Win32Exception { NativeErrorCode: SpoolerServiceMissing or SpoolerStopped or ServiceNotActive } =>
                "Windows' print spooler is not running. Restart the PC, or start the Print Spooler service",
            Win32Exception { NativeErrorCode: PrinterOffline or PrinterNotReady } =>
                $"Windows cannot reach {name}. Check that it is switched on and connected",
            Win32Exception w => Trim(w.Message),
            PrintQueueException q when q.InnerException is { } inner => Describe(inner, printer),
            PrintQueueException =>
                $"Windows cannot open {name}. Check that it is still installed, switched on and connected",
            PrintSystemException =>
                $"Windows' print spooler refused the job for {name}: {Trim(ex.Message)}",
            IOException => Trim(ex.Message),
            _ => Trim(ex.Message)
        };
    }

    // Win32ErrorCode values from winerror.h, so the match is on a number rather than on
    // the words, which Windows returns in whatever language the machine is set to.
    const int AccessDenied = 5;                 // ERROR_ACCESS_DENIED
    const int SpoolerServiceMissing = 1062;     // ERROR_SERVICE_NOT_ACTIVE
    const int SpoolerStopped = 1722;            // RPC_S_SERVER_UNAVAILABLE
    const int ServiceNotActive = 1727;
    const int CannotOpenPrinter = 1801;         // ERROR_INVALID_PRINTER_NAME
    const int PrinterOffline = 3015;
    const int PrinterNotReady = 3019;

    /// <summary>
    /// Surrounding whitespace and every trailing period are removed, so "Access is denied." reads
    /// cleanly inside the parentheses of the outcome message.
    /// </summary>
    private static string Trim(string message) => message.Trim().TrimEnd('.');
}
