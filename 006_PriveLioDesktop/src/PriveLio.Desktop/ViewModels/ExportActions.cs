using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The export controls a report page puts at the end of its filter row: Excel, CSV, PDF,
/// and printing the report. The commands and their dialogs live here, so a page that has
/// a report defines that report and these follow.
/// </summary>
public abstract partial class ExportPageViewModel : PageViewModel
{
    /// <summary>
    /// Where the language the printed reports word themselves in is chosen.
    /// </summary>
    public const string LanguageSetting = "Settings › Business › Printed documents";

    protected ExportPageViewModel(ShellViewModel shell, Session session) : base(shell)
    {
        Session = session;
    }

    protected Session Session { get; }

    /// <summary>The report the page exports, or null when there is nothing to export yet.</summary>
    protected abstract Task<ReportDocument?> ReportAsync();

    /// <summary>The base of the file name an export is saved under.</summary>
    protected abstract string FileStem { get; }

    /// <summary>
    /// A page whose reports come out in Urdu too. The rest answer English whatever the
    /// shop's printed language is, and say so beside their export buttons.
    /// </summary>
    protected virtual bool HasUrduReport => false;

    /// <summary>
    /// The words the report being built is written with. English unless the page offers
    /// Urdu and the export asked for it; back to English once the report is built.
    /// </summary>
    protected DocumentWords ReportWords { get; private set; } = DocumentWords.English;

    /// <summary>
    /// Whether the report being built is for an Excel workbook or a CSV, whose language
    /// the save dialog chose.
    /// </summary>
    protected bool ForSpreadsheet { get; private set; }

    /// <summary>
    /// The words the report's own statements answer in: the shop's own language for a
    /// printout or a PDF, and the report's words for a spreadsheet.
    /// </summary>
    protected DocumentWords StatementWords => ForSpreadsheet ? ReportWords : DocumentWords.For(Session.Store);

    /// <summary>The language note beside the export buttons (null while the shop prints in English).</summary>
    public string? ReportLanguageNote => (Session.Store.Documents?.Language, HasUrduReport) switch
    {
        ("ur", true) => "Printed in Urdu — change in " + LanguageSetting,
        ("both", true) => "Printed in English and Urdu — change in " + LanguageSetting,
        ("ur" or "both", false) => "This printout stays in English: it has no Urdu words yet",
        _ => null,
    };

    /// <summary>
    /// Where the shop's language changes in mid-session, so the note beside the export
    /// buttons can answer in the new one.
    /// </summary>
    protected void ReportLanguageChanged() => OnPropertyChanged(nameof(ReportLanguageNote));

    [RelayCommand]
    private Task ExportCsvAsync() => ExportSheetAsync(csv: true);

    [RelayCommand]
    private Task ExportXlsxAsync() => ExportSheetAsync(csv: false);

    [RelayCommand]
    private Task ExportPdfAsync() => ExportAsync(
        doc => ReportFiles.SavePdfAsync(doc, Session.Store, FileStem),
        null);

    [RelayCommand]
    private Task PrintReportAsync() => ExportAsync(async doc =>
    {
        var (ok, message) = await ReportFiles.PrintAsync(doc, Session.Store, FileStem, Session.Printing);
        Shell.Notify(message, ok ? ToastKind.Success : ToastKind.Warning);
        return true;
    }, null);

    /// <summary>
    /// The report built for printing or for a PDF, in the words the shop has chosen.
    /// </summary>
    public async Task<ReportDocument?> PrintedReportAsync()
    {
        ReportWords = HasUrduReport ? DocumentWords.ForReports(Session.Store) : DocumentWords.English;
        ForSpreadsheet = false;
        try
        {
            return await ReportAsync();
        }
        finally
        {
            ReportWords = DocumentWords.English;
        }
    }

    /// <summary>
    /// The report built for a spreadsheet, in the language the save dialog's file filter
    /// chose.
    /// </summary>
    public async Task<ReportDocument?> SpreadsheetReportAsync(string language)
    {
        ReportWords = HasUrduReport ? DocumentWords.ForReports(language) : DocumentWords.English;
        ForSpreadsheet = true;
        try
        {
            return await ReportAsync();
        }
        finally
        {
            ReportWords = DocumentWords.English;
            ForSpreadsheet = false;
        }
    }

    /// <summary>
    /// Asks where to save it, as a CSV or as an Excel workbook, then writes the report
    /// in the format chosen.
    /// </summary>
    private async Task ExportSheetAsync(bool csv)
    {
        var choice = ReportFiles.SheetChoice(Session.Store.Documents?.Language, HasUrduReport, csv);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = ReportFiles.FileName(FileStem) + (csv ? ".csv" : ".xlsx"),
            Filter = choice.Filter,
            FilterIndex = choice.Start,
        };
        if (dialog.ShowDialog() != true)
            return;

        // Built only once the keeper has chosen a file to build it for.
        ReportDocument? doc = null;
        if (!await RunAsync(async () => doc = await SpreadsheetReportAsync(choice.LanguageAt(dialog.FilterIndex))))
            return;

        if (doc is null)
        {
            Shell.Notify("There is nothing to export on this page yet.", ToastKind.Info);
            return;
        }

        try
        {
            await File.WriteAllBytesAsync(dialog.FileName, csv ? ReportFiles.CsvBytes(doc) : ReportXlsx.Write(doc));
            Shell.Notify(csv ? "Saved as CSV for Excel." : "Saved as an Excel workbook.", ToastKind.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify("The file could not be written: " + ex.Message, ToastKind.Warning, detail: "Close it if it is open in another program, or choose another folder.");
        }
    }

    private async Task ExportAsync(Func<ReportDocument, Task<bool>> write, string? done)
    {
        ReportDocument? doc = null;
        if (!await RunAsync(async () => doc = await PrintedReportAsync()))
            return;

        if (doc is null)
        {
            Shell.Notify("There is nothing to export on this page yet.", ToastKind.Info);
            return;
        }

        try
        {
            if (await write(doc) && done is not null)
                Shell.Notify(done, ToastKind.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // A program that fails to start while the report is sent on reaches here too:
            // the keeper sees the same note, whichever way the report could not be sent.
            Shell.Notify("The file could not be written: " + ex.Message, ToastKind.Warning, detail: "Close it if it is open in another program, or choose another folder.");
        }
    }
}
