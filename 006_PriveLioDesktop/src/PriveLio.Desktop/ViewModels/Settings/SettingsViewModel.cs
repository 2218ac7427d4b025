/*
 * Holds the editable state of a settings page as observable fields, grouped by section: buying
 * cutoff, document appearance, opening hours, buying rules, purchase numbering, transfers and
 * update status. The toolkit's source generator turns each [ObservableProperty] field into a
 * public property that raises change notification when set. Where a field carries
 * NotifyPropertyChangedFor, setting it also notifies the named derived property, so a bound note
 * or sample refreshes along with the input. Each section has its own ErrorBag, so its validation
 * messages stay separate from the other sections.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Api;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Setting Cutoff also raises notification for BusinessDayNote. The first item of each Options
    /// pair (off, warn or block) is the stored value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusinessDayNote))]
    private ChoiceOption _cutoff = new("Settings.Section.Buying.Cutoff", "Cutoff")
    {
        Options = [("off", "Settings.Section.Buying.Cutoff.Option.Off"), ("warn", "Settings.Section.Buying.Cutoff.Option.Warn"), ("block", "Settings.Section.Buying.Cutoff.Option.Block")],
    };

    [ObservableProperty]
    private PriveLio.Desktop.Controls.ErrorBag _businessDayErrors = new();

    /// <summary>
    /// The three document fields below all notify DocumentSample, so changing language, date style
    /// or grouping refreshes the same sample.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentSample))]
    private ChoiceOption _documentLanguage = new("Settings.Section.Appearance.Document.Language", "Document language (PO wording)")
    {
        Options = [("en", "Settings.Section.Appearance.Document.Language.Option.English"), ("ur", "Settings.Section.Appearance.Document.Language.Option.Urdu")],
    };
    /// <summary>
    /// Each option value here is already an example rendering of one date, not a format pattern.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentSample))]
    private ChoiceOption _documentDate = new("Settings.Section.Appearance.Document.Date", "Document date format")
    {
        Options = [("02/09/2026", "Settings.Section.Appearance.Document.Date.Option.Slash"), ("02-09-2026", "Settings.Section.Appearance.Document.Date.Option.Dash"), ("2026-09-02", "Settings.Section.Appearance.Document.Date.Option.Iso"), ("02-Sep-2026", "Settings.Section.Appearance.Document.Date.Option.Month")],
    };
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentSample))]
    private ChoiceOption _documentGrouping = new("Settings.Section.Appearance.Document.Grouping", "Digit grouping")
    {
        Options = [("lac", "Settings.Section.Appearance.Document.Grouping.Option.Lac"), ("thousand", "Settings.Section.Appearance.Document.Grouping.Option.Thousand")],
    };
    [ObservableProperty]
    private PriveLio.Desktop.Controls.ErrorBag _documentErrors = new();

    /// <summary>
    /// Toggling HoursSet notifies OpeningHoursNote. No other field in this class does.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpeningHoursNote))]
    private bool _hoursSet;

    [ObservableProperty]
    private PriveLio.Desktop.Controls.ErrorBag _openingHoursErrors = new();

    /// <summary>
    /// Kept as a string, not a number, so it holds whatever text is typed until it is validated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuyingNote))]
    private string _supplierCreditDays = "30";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuyingNote))]
    private ChoiceOption _supplierTender = new("Settings.Section.Buying.SupplierTender", "Owed is paid by")
    {
        Options = [("cash", "Settings.Section.Buying.SupplierTender.Option.Cash"), ("either", "Settings.Section.Buying.SupplierTender.Option.Either"), ("bank", "Settings.Section.Buying.SupplierTender.Option.Bank")],
    };

    /// <summary>
    /// Notifies LandedByValue as well as BuyingNote, so a view bound to either choice stays in step
    /// when this flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LandedByValue))]
    [NotifyPropertyChangedFor(nameof(BuyingNote))]
    private bool _landedByQuantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuyingNote))]
    private bool _returnApproval;

    /// <summary>
    /// A single change to ReturnLimit notifies the four ReturnLimit flags and BuyingNote together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReturnLimitOff))]
    [NotifyPropertyChangedFor(nameof(ReturnLimitWarn))]
    [NotifyPropertyChangedFor(nameof(ReturnLimitBlock))]
    [NotifyPropertyChangedFor(nameof(ReturnLimitOn))]
    [NotifyPropertyChangedFor(nameof(BuyingNote))]
    private string _returnLimit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuyingNote))]
    private string _returnLimitDays;

    [ObservableProperty]
    private PriveLio.Desktop.Controls.ErrorBag _buyingErrors = new();


    /// <summary>
    /// The three default patterns share the same tokens and differ only in their leading prefix.
    /// </summary>
    [ObservableProperty]
    private string _purchasePattern = "PO{YYYY-MM}-{NNNNN}";

    [ObservableProperty]
    private string _supplierReturnPattern = "SR{YYYY-MM}-{NNNNN}";

    [ObservableProperty]
    private string _supplierPaymentPattern = "BV{YYYY-MM}-{NNNNN}";

    /// <summary>
    /// PurchaseDigits and PurchaseRestart have no initial value and stay null until assigned.
    /// </summary>
    [ObservableProperty]
    private NumberChoice? _purchaseDigits;

    [ObservableProperty]
    private ChoiceOption? _purchaseRestart;


    [ObservableProperty]
    private PriveLio.Desktop.Controls.ErrorBag _purchaseNumberErrors = new();

    /// <summary>
    /// NextPurchaseNumbers stays null until a value is assigned, so bindings to it must allow null.
    /// </summary>
    [ObservableProperty]
    private NextPurchaseNumbersDto? _nextPurchaseNumbers;

    [ObservableProperty]
    private string _purchasePreviewNote = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransfersNote))]
    private bool _transferSendApproval;

    /// <summary>
    /// Setting TransferReceiveShort also notifies TransferReceiveExact and TransfersNote, so both
    /// bound views update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferReceiveExact))]
    [NotifyPropertyChangedFor(nameof(TransfersNote))]
    private bool _transferReceiveShort;

    [ObservableProperty]
    private PriveLio.Desktop.Controls.ErrorBag _transferErrors = new();

    /// <summary>
    /// Updates holds the latest update status and stays null until one is assigned.
    /// </summary>
    [ObservableProperty]
    private UpdateStatusDto? _updates;
}
