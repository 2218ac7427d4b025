namespace PriveLio.Desktop.ViewModels;

using PriveLio.Printing;
using PriveLio.Desktop.Services;

/// <summary>
/// The printing surface the POS touches, named as one seam. Production supplies the
/// real adapters; a test supplies fakes that return fixed answers.
/// </summary>
/// <remarks>
/// The fields are delegates, not an interface, so each operation can be replaced on its own.
/// </remarks>
public sealed record PrinterAccess(
    Func<IReadOnlyList<PrinterInfo>> Detect,
    Func<ReceiptDocument, string, PrintMode, PrinterProfile, Task> PrintReceipt,
    Action<string, IReadOnlyList<PrintPage>, string> PrintPages,
    Func<string, byte[], string, Task>? SendRaw = null)
{
    public static PrinterAccess Windows { get; } = new PrinterAccess(
        InstalledPrinters.Detect,
        (doc, printer, mode, profile) => ReceiptPrinter.PrintAsync(doc, printer, mode, profile),
        PagePrinter.Print,
        RawLabels.SendAsync);

    /// <summary>The raw path to send through, defaulting to the real label-printer one.</summary>
    public Func<string, byte[], string, Task> Raw => SendRaw ?? RawLabels.SendAsync;
}

/// <summary>
/// Sending pre-formed bytes to a label printer. Network addresses take the wire;
/// installed queues take the spooler.
/// </summary>
public static class RawLabels
{
    public static async Task SendAsync(string target, byte[] bytes, string jobName)
    {
        if (PrinterTarget.IsNetwork(target))
        {
            await NetworkPrinter.SendAsync(target, bytes, CancellationToken.None);
            return;
        }

        await Task.Run(() => RawPrinter.Send(target, bytes, jobName));
    }
}
