using System.IO;
using System.Printing;
using System.Reflection;
using Microsoft.Win32;

namespace PriveLio.Desktop.Services;

/// <summary>What kind of install this is, as the machine's registry record says. The record is read once and kept until `Refresh`.</summary>
public static partial class Installation
{
    private static (string InstallType, string InstallDir)? _info;

    private static (string InstallType, string InstallDir) Info => _info ??= Read();

    /// <summary>What this install is: "till" for an extra till, "store" when this machine is the main computer, "pending" when no role has been chosen yet.</summary>
    public static string InstallType => Info.InstallType;

    /// <summary>The folder the install put the program in, read from the same record.</summary>
    public static string InstallDir => Info.InstallDir;

    /// <summary>Whether this install is an extra till.</summary>
    public static bool IsExtraTill => InstallType == "till";

    /// <summary>Whether this machine is the main computer.</summary>
    public static bool IsStorePc => InstallType == "store";

    /// <summary>Whether the install has not been given a role yet.</summary>
    public static bool NeedsRole => InstallType == "pending";

    public static string AppVersion =>
        typeof(Installation).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>Whether the store service is registered on this machine. Read live, every time asked.</summary>
    public static bool ServiceInstalled
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
                return key is not null;
            }
            catch (Exception caught) when (caught is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }
    }

    /// <summary>Has the record read again the next time it is asked for.</summary>
    public static void Refresh() => _info = null;

    public const string ServiceName = "PriveLioStoreHost";

    private const string Key = @"Software\Fenrelia\PriveLio";

    // The installer's record; without one (a build run from its folder) this PC is the store PC.
    private static (string InstallType, string InstallDir) Read()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(Key);
            return (key?.GetValue("InstallType") as string ?? "store", key?.GetValue("InstallDir") as string ?? AppContext.BaseDirectory);
        }
        catch (Exception caught) when (caught is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return ("store", AppContext.BaseDirectory);
        }
    }

    /// <summary>Starts the store service; false when Windows refuses or it is not there.</summary>
    public static bool StartService()
    {
        try
        {
            using var service = new System.ServiceProcess.ServiceController(ServiceName);
            if (service.Status is not (System.ServiceProcess.ServiceControllerStatus.Running or System.ServiceProcess.ServiceControllerStatus.StartPending))
                service.Start();
            return true;
        }
        catch (Exception caught) when (caught is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}

public static class InstalledPrinters
{
    /// <summary>Windows' local and connected printers, each classified, with the default one marked, ranked for the list.</summary>
    public static IReadOnlyList<Printing.PrinterInfo> Detect()
    {
        using var server = new LocalPrintServer();
        string? defaultName = null;
        try
        {
            defaultName = LocalPrintServer.GetDefaultPrintQueue().FullName;
        }
        catch (Exception caught) when (caught is PrintSystemException or InvalidOperationException)
        {
            // No default printer set; nothing is marked.
        }
        var printers = new List<Printing.PrinterInfo>();
        foreach (var queue in server.GetPrintQueues(new[]
                 {
                     EnumeratedPrintQueueTypes.Local,
                     EnumeratedPrintQueueTypes.Connections,
                 }))
        {
            using (queue)
            {
                printers.Add(Printing.PrinterDetection.Classify(new Printing.PrinterInfo(
                    queue.FullName,
                    Read(() => queue.QueueDriver?.Name),
                    Read(() => queue.QueuePort?.Name),
                    IsDefault: string.Equals(queue.FullName, defaultName, StringComparison.OrdinalIgnoreCase))));
            }
        }
        return Printing.PrinterDetection.Rank(printers);
    }

    private static string? Read(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception caught) when (caught is PrintSystemException or InvalidOperationException)
        {
            return null;
        }
    }
}
