/*
 * Holds the client-owned settings state as observable fields, grouped into held bills, khata,
 * statement display, expense categories and presets. CommunityToolkit generates a public property
 * for each field, and that property's setter also raises PropertyChanged for every name listed in
 * its NotifyPropertyChangedFor attributes. Derived values such as flags and notes therefore
 * refresh in bound views whenever any source field they list changes. Most choices are stored as
 * strings rather than enums.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Client-owned settings: held bills, khata policy, which numbers appear on the STATEMENT,
/// expense categories and presets.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Starts as "KEEP" and refreshes the two note flags and the shared held-bills note.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HeldNoteOptional))]
    [NotifyPropertyChangedFor(nameof(HeldNoteRequired))]
    [NotifyPropertyChangedFor(nameof(HeldBillsNote))]
    [ObservableProperty] private string _heldNoteRule = "KEEP";

    /// <summary>
    /// Each change re-raises the three policy flags plus HeldBillsNote, which also depends on the
    /// note rule and the hours.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HeldKeep))]
    [NotifyPropertyChangedFor(nameof(HeldSettle))]
    [NotifyPropertyChangedFor(nameof(HeldDiscard))]
    [NotifyPropertyChangedFor(nameof(HeldBillsNote))]
    [ObservableProperty] private string _heldPolicy = "REVERSE";

    /// <summary>
    /// The hours are kept as text ("24"), so whatever is typed is stored as entered and only the
    /// note is refreshed.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HeldBillsNote))]
    [ObservableProperty] private string _heldHours = "24";
    /// <summary>
    /// A separate ErrorBag per section keeps held-bill errors apart from the khata and statement
    /// errors.
    /// </summary>
    [ObservableProperty] private ErrorBag _heldBillErrors = new();

    // Supervisor-overridable settings carry their inherited value, from the ROOT, for display:
    // a branch whose own override is absent says what it inherits rather than showing a bare
    // placeholder that reads as unset.
    [NotifyPropertyChangedFor(nameof(InheritanceRows))]
    [NotifyPropertyChangedFor(nameof(HasInheritance))]
    [ObservableProperty] private SettingsInheritanceDto _inheritance;

    /// <summary>
    /// The khata fields start empty rather than with defaults, unlike the held-bill fields.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(KhataBlock))]
    [NotifyPropertyChangedFor(nameof(KhataWarn))]
    [NotifyPropertyChangedFor(nameof(KhataApproval))]
    [NotifyPropertyChangedFor(nameof(KhataNote))]
    [ObservableProperty] private string _khataOverLimit = string.Empty;

    /// <summary>
    /// KhataNote is notified from this field, the overdue days and the allocation, as well as from
    /// the over-limit rule.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(OverdueOff))]
    [NotifyPropertyChangedFor(nameof(OverdueBlock))]
    [NotifyPropertyChangedFor(nameof(OverdueWarn))]
    [NotifyPropertyChangedFor(nameof(OverdueApproval))]
    [NotifyPropertyChangedFor(nameof(OverdueOn))]
    [NotifyPropertyChangedFor(nameof(KhataNote))]
    [ObservableProperty] private string _khataOverdue = string.Empty;

    [NotifyPropertyChangedFor(nameof(KhataNote))]
    [ObservableProperty] private string _khataOverdueDays = string.Empty;

    [NotifyPropertyChangedFor(nameof(AllocationOldest))]
    [NotifyPropertyChangedFor(nameof(AllocationChoose))]
    [NotifyPropertyChangedFor(nameof(KhataNote))]
    [ObservableProperty] private string _khataAllocation = string.Empty;
    [ObservableProperty] private ErrorBag _khataErrors = new();

    // STATEMENT DISPLAY: which numbers appear on the STATEMENT.
    [NotifyPropertyChangedFor(nameof(StatementLines))]
    [NotifyPropertyChangedFor(nameof(StatementPerBill))]
    [NotifyPropertyChangedFor(nameof(StatementNote))]
    [ObservableProperty] private string _statementDetail = string.Empty;

    [NotifyPropertyChangedFor(nameof(StatementAll))]
    [NotifyPropertyChangedFor(nameof(StatementUnpaid))]
    [NotifyPropertyChangedFor(nameof(StatementNote))]
    [ObservableProperty] private string _statementShow = string.Empty;

    /// <summary>
    /// StatementNote is refreshed by detail, show, items and paper, but not by the footer.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(StatementNote))]
    [ObservableProperty] private bool _statementItems;

    [NotifyPropertyChangedFor(nameof(StatementFooterError))]
    [ObservableProperty] private string _statementFooter = string.Empty;

    [NotifyPropertyChangedFor(nameof(StatementA4))]
    [NotifyPropertyChangedFor(nameof(StatementReceipt))]
    [NotifyPropertyChangedFor(nameof(StatementNote))]
    [ObservableProperty] private string _statementPaper = string.Empty;

    /// <summary>
    /// StatementFooterError refreshes only when the bag itself is replaced; changes made inside the
    /// existing bag do not raise this notification.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(StatementFooterError))]
    [ObservableProperty] private ErrorBag _statementErrors = new();

    // Whether this branch may change its own expense-category set.
    [ObservableProperty] private bool _canChangeExpenseCategories;

    [ObservableProperty] private bool _menuFolded;

    /// <summary>
    /// Starts at Defaults; each change refreshes the three preset texts and PresetChanged.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(PresetShownText))]
    [NotifyPropertyChangedFor(nameof(PresetHiddenText))]
    [NotifyPropertyChangedFor(nameof(PresetDefaultsText))]
    [NotifyPropertyChangedFor(nameof(PresetChanged))]
    [ObservableProperty] private PresetChoice _chosenPreset = PresetChoice.Defaults;
}
