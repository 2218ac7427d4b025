using System.IO;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The three ways a statement leaves the page.
/// </summary>
public sealed partial class StatementPrintDialogViewModel : DialogViewModel
{
    private readonly StatementSettingsDto shop;
    private readonly string partyName;
    private readonly bool hasReceiptPrinter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLines), nameof(IsPerBill), nameof(Summary))]
    private string _detail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAll), nameof(IsUnpaid), nameof(Summary))]
    private string _show;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private bool _items;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsA4), nameof(IsReceipt), nameof(PaperNote), nameof(CanSavePdf))]
    private string _paper;

    /// <summary>
    /// A statement for one customer or one supplier.
    /// </summary>
    /// <param name="shop">The constant parts of the form (the shop's own statement settings).</param>
    /// <param name="partyName">The customer or supplier it is for (the window title).</param>
    /// <param name="period">What the period choice covers, in the server's own words (“this month”).</param>
    /// <param name="hasReceiptPrinter">Whether this PC has a receipt printer to slip it out on.</param>
    public StatementPrintDialogViewModel(
        StatementSettingsDto shop,
        string partyName,
        string period,
        bool hasReceiptPrinter)
    {
        this.shop = shop;
        this.partyName = partyName;
        Period = period;
        this.hasReceiptPrinter = hasReceiptPrinter;

        Detail = StatementSettingsDto.DetailChoices.Contains(shop.Detail)
            ? shop.Detail
            : StatementSettingsDto.Default.Detail;
        Show = StatementSettingsDto.ShowChoices.Contains(shop.Show)
            ? shop.Show
            : StatementSettingsDto.Default.Show;
        Items = shop.Items;
        Paper = StatementSettingsDto.PaperChoices.Contains(shop.Paper)
            ? shop.Paper
            : StatementSettingsDto.Default.Paper;

        // Print is the whole point of the page and the default: a Print button the user
        // has to flip something first is a dialog that asks its own question.
        Action = "print";
    }

    /// <inheritdoc/>
    public override string Title => $"Statement: {partyName}";

    /// <inheritdoc/>
    public override double Width => 520;

    /// <summary>
    /// What the period choice covers, in the server's own words.
    /// </summary>
    public string Period { get; }

    /// <summary>Lines down the page.</summary>
    public bool IsLines
    {
        get => Detail == "lines";
        set => Set(value, "lines", v => Detail = v);
    }

    /// <summary>One row a bill.</summary>
    public bool IsPerBill
    {
        get => Detail == "bills";
        set => Set(value, "bills", v => Detail = v);
    }

    /// <summary>Everything with the running balance.</summary>
    public bool IsAll
    {
        get => Show == "all";
        set => Set(value, "all", v => Show = v);
    }

    /// <summary>Only the bills not paid.</summary>
    public bool IsUnpaid
    {
        get => Show == "unpaid";
        set => Set(value, "unpaid", v => Show = v);
    }

    /// <summary>The A4 sheet.</summary>
    public bool IsA4
    {
        get => Paper == "a4";
        set => Set(value, "a4", v => Paper = v);
    }

    /// <summary>The receipt printer's slip.</summary>
    public bool IsReceipt
    {
        get => Paper == "receipt";
        set => Set(value, "receipt", v => Paper = v);
    }

    /// <summary>The footer note the shop keeps for statements.</summary>
    public string FooterNote => shop.FooterNote;

    /// <summary>What the choices here will print, in plain words.</summary>
    public string Summary
    {
        get
        {
            string what = IsUnpaid
                ? "Only the bills still unpaid today"
                : IsPerBill
                    ? "One row per bill with what settled it, " + Period.ToLowerInvariant()
                    : "Every bill, payment and return with the running balance, " + Period.ToLowerInvariant();
            return what + (Items ? ", each bill with its items." : ".");
        }
    }

    /// <summary>The note beside Paper.</summary>
    public string PaperNote => !IsReceipt
        ? "An A4 page: printed, or saved as a PDF to send."
        : !hasReceiptPrinter
            ? "No receipt printer is set up on this PC (Settings › Printers on this PC). Choose A4, or set one up."
            : "Printed on this PC's receipt printer, as a slip.";

    /// <summary>
    /// Whether Save PDF is offered: only for the A4 sheet.
    /// </summary>
    public bool CanSavePdf => IsA4;

    /// <summary>The form, for the caller to fetch the statement with.</summary>
    public StatementOptions Options => new(Detail, Show, Items, shop.FooterNote);

    /// <summary>What was chosen, "print" or "pdf".</summary>
    public string Action { get; private set; }

    [RelayCommand]
    private void Print()
    {
        // A slip cannot be printed with no receipt printer: stay here and say why.
        if (IsReceipt && !hasReceiptPrinter)
        {
            Error = PaperNote;
            return;
        }

        Action = "print";
        Complete();
    }

    [RelayCommand]
    private void SavePdf()
    {
        Action = "pdf";
        Complete();
    }

    private static void Set(bool chosen, string value, Action<string> set)
    {
        if (chosen)
        {
            set(value);
        }
    }
}

/// <summary>Prints a customer's or a supplier's statement, as the page offers it.</summary>
public static class StatementPrinting
{
    /// <summary>
    /// Asks, fetches the statement with the chosen options, and prints or saves the
    /// result: the slip on the receipt printer, or the sheet to the printer or to a PDF
    /// (StatementPrintDialogViewModel).
    /// </summary>
    /// <param name="shell">The window's shell, for the page and the messages.</param>
    /// <param name="session">The signed-in session, for the statement settings the page opens with, the document folder and the shop's printing choices.</param>
    /// <param name="printer">The sale page's <see cref="ReceiptPrinter"/>.</param>
    /// <param name="partyName">The customer's or the supplier's name: the window title.</param>
    /// <param name="period">What the period choice covers (the server's own words).</param>
    /// <param name="fileStem">The suggested file name stem.</param>
    /// <param name="load">Fetches the statement with the chosen options, as a print-ready A4 page and its receipt slip.</param>
    public static async Task RunAsync(
        ShellViewModel shell,
        Session session,
        ReceiptPrinter printer,
        string partyName,
        string period,
        string fileStem,
        Func<StatementOptions, Task<(ReportDocument Report, ReceiptDocument Receipt)>> load)
    {
        var dialog = new StatementPrintDialogViewModel(session.Store.Statements ?? StatementSettingsDto.Default, partyName, period, printer.HasPrinter);
        if (!await shell.ShowDialogAsync(dialog))
        {
            return;
        }

        try
        {
            (ReportDocument report, ReceiptDocument receipt) = await load(dialog.Options);

            if (dialog.IsReceipt)
            {
                // The slip, on the receipt printer.
                PrintOutcome outcome = await printer.PrintStatementAsync(receipt);
                shell.Notify(outcome.Message, outcome.Printed ? ToastKind.Success : ToastKind.Warning);
            }
            else if (dialog.Action == "pdf")
            {
                // The sheet, saved as a PDF.
                await ReportFiles.SavePdfAsync(report, session.Store, fileStem);
            }
            else
            {
                (bool printed, string message) = await ReportFiles.PrintAsync(report, session.Store, fileStem, session.Printing);
                shell.Notify(message, printed ? ToastKind.Success : ToastKind.Warning);
            }
        }
        catch (ApiException ex)
        {
            shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
        }
        catch (StoreUnreachableException)
        {
            shell.Notify("The store server is not answering, so the statement could not be read. Try again when it is back.", ToastKind.Error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            shell.Notify($"The file could not be written: {ex.Message}", ToastKind.Warning, "Close it if it is open in another program, or choose another folder.");
        }
    }
}
