/*
 * Holds the settings page's editable state as CommunityToolkit observable fields, from which the
 * source generator builds public properties that raise change notifications. The fields cover
 * cloud copy options, the selected settings section, the business identity details and the receipt
 * and printer defaults. The generated setters notify bound views and any dependent properties
 * listed on each field.
 */
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Navigation;
using PriveLio.Desktop.Services;
using PriveLio.Domain.Entities;
using PriveLio.Domain.Enums;
using PriveLio.Printing;
using PriveLio.Security;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Changing this flag also raises notifications for CloudCopyLabel and CloudCopyTone, so
    /// bindings on those derived values refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CloudCopyLabel))]
    [NotifyPropertyChangedFor(nameof(CloudCopyTone))]
    private bool _cloudCopyOn;
    /// <summary>
    /// The retention values are held as text and start empty.
    /// </summary>
    [ObservableProperty] private string _cloudKeepCount = "";
    [ObservableProperty] private bool _cloudKeepDaysOn;
    [ObservableProperty] private string _cloudKeepDays = "";

    /// <summary>
    /// Each view model gets its own ErrorBag for cloud copy messages.
    /// </summary>
    [ObservableProperty] private ErrorBag _cloudCopyErrors = new();

    [ObservableProperty] private string? _cloudCopiesProblem;
    [ObservableProperty] private bool _cloudCopiesLoaded;

    /// <summary>
    /// Every section-dependent property is listed here, so switching sections makes the view
    /// re-read each visibility flag. A new property that depends on Section must be added to this
    /// list, or its bindings will not update. The page opens on Business.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusiness))]
    [NotifyPropertyChangedFor(nameof(IsReceipts))]
    [NotifyPropertyChangedFor(nameof(IsPrinter))]
    [NotifyPropertyChangedFor(nameof(IsFbr))]
    [NotifyPropertyChangedFor(nameof(IsSystem))]
    [NotifyPropertyChangedFor(nameof(IsSecurity))]
    [NotifyPropertyChangedFor(nameof(IsBackups))]
    [NotifyPropertyChangedFor(nameof(IsScales))]
    [NotifyPropertyChangedFor(nameof(IsPreset))]
    [NotifyPropertyChangedFor(nameof(IsPayments))]
    [NotifyPropertyChangedFor(nameof(IsSalesRules))]
    [NotifyPropertyChangedFor(nameof(IsCash))]
    [NotifyPropertyChangedFor(nameof(IsAlerts))]
    [NotifyPropertyChangedFor(nameof(IsAppearance))]
    [NotifyPropertyChangedFor(nameof(IsMoneyAccounts))]
    [NotifyPropertyChangedFor(nameof(ShowsGatewaySection))]
    [NotifyPropertyChangedFor(nameof(IsLabels))]
    [NotifyPropertyChangedFor(nameof(IsProducts))]
    [NotifyPropertyChangedFor(nameof(IsBuying))]
    [NotifyPropertyChangedFor(nameof(IsPcAccess))]
    [NotifyPropertyChangedFor(nameof(IsHistory))]
    [NotifyPropertyChangedFor(nameof(InheritanceRows))]
    [NotifyPropertyChangedFor(nameof(HasInheritance))]
    private SettingsSection _section = SettingsSection.Business;

    /// <summary>
    /// The business identity fields start empty.
    /// </summary>
    [ObservableProperty] private string _businessName = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _legalName = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _ntn = "";
    [ObservableProperty] private ErrorBag _businessErrors = new();

    /// <summary>
    /// These defaults index into static option lists, so WidthOptions and CharsOptions each need at
    /// least two entries or initialization fails.
    /// </summary>
    [ObservableProperty] private ChoiceOption _rounding = RoundingOptions[0];
    [ObservableProperty] private NumberChoice _paperWidth = WidthOptions[1];
    [ObservableProperty] private NumberChoice _charsPerLine = CharsOptions[1];
    /// <summary>
    /// By default the printer makes one copy, feeds 3 lines, cuts and opens the drawer, and does
    /// not print automatically.
    /// </summary>
    [ObservableProperty] private int _copies = 1;
    [ObservableProperty] private int _feedLines = 3;
    [ObservableProperty] private bool _autoPrint;
    [ObservableProperty] private bool _autoCut = true;
    [ObservableProperty] private bool _openDrawer = true;
    [ObservableProperty] private string _footer = "";
    [ObservableProperty] private string _headerNote = "";
}
