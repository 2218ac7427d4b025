/*
 * Sends a byte array to the Windows spooler unchanged. It opens the named printer and starts one
 * document with data type RAW, so no driver rendering happens. It writes the bytes as a single
 * page, then ends the document and closes the handle in nested finally blocks, so each opened
 * handle is released even when a later step throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PriveLio.Desktop.Services;

/// <summary>Sends bytes as they are (ESC/POS, ZPL, TSPL) to a Windows print queue as one RAW spooler job.</summary>
public static class RawPrinter
{
    public static void Send(string printer, byte[] bytes, string jobName)
    {
        // new Win32Exception() takes the error code the failed call left behind, which
        // SetLastError on each import preserves.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) throw new Win32Exception();
        try
        {
            // Level 1 means the DOC_INFO_1 layout; StartDocPrinter returns the job id, and zero
            // means failure.
            if (StartDocPrinter(handle, 1, new DocInfo { Name = jobName, DataType = "RAW" }) == 0) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(handle)) throw new Win32Exception();
                // A write that reports success but took fewer bytes than it was given is also
                // treated as failure.
                if (!WritePrinter(handle, bytes, bytes.Length, out var written) || written != bytes.Length) throw new Win32Exception();
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Fields stay in DOC_INFO_1 order; OutputFile left null sends the job to the printer rather
    /// than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo { public string? Name; public string? OutputFile; public string? DataType; }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
}
