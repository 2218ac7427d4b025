/*
 * Declares the observable state behind the sales and bill settings cards: history paging, the
 * focused card, search text, payment, sales, price mode, walk-in buyers, bill numbering and a few
 * misc values. The CommunityToolkit generator turns each annotated field into a public property
 * that raises PropertyChanged. Each NotifyPropertyChangedFor also re-announces the named dependent
 * properties, so derived flags and notes refresh whenever their source field changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using PriveLio.Application.Features.Settings;
using PriveLio.Desktop.Controls;
using PriveLio.Domain.Enums;

#nullable disable

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Settings page.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    [ObservableProperty] private ChoiceOption _historySection;
    [ObservableProperty] private bool _hasMoreHistory;
    [ObservableProperty] private string _historyCount = "";

    /// <summary>The card that is currently expanded.</summary>
    [ObservableProperty] private string _focusCard = "Payment Methods";

    // ----- left tree (search + Store/Bill expander) -------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearch))]
    [NotifyPropertyChangedFor(nameof(NoSearchResults))]
    private string _searchText = "";

    // ----- Payment Methods --------------------------------------------------

    [ObservableProperty] private ErrorBag _paymentErrors = null!;

    // ----- Sales ------------------------------------------------------------

    [ObservableProperty] private string _maxDiscount = "";
    /// <summary>
    /// Each ErrorBag field uses null!, so it stays null until assigned, and the card that reads it
    /// needs that assignment first.
    /// </summary>
    [ObservableProperty] private ErrorBag _salesErrors = null!;

    // ----- Price Mode -------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceRetail))]
    [NotifyPropertyChangedFor(nameof(PriceBoth))]
    [NotifyPropertyChangedFor(nameof(PriceWholesale))]
    [NotifyPropertyChangedFor(nameof(CounterChoicesEnabled))]
    [NotifyPropertyChangedFor(nameof(PriceModeNote))]
    private string _priceMode = "";

    /// <summary>
    /// Only PriceModeNote is refreshed by this flag, while PriceMode refreshes four more
    /// dependents.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceModeNote))]
    private bool _wholesaleNeedsCustomer;

    [ObservableProperty] private ErrorBag _priceModeErrors = null!;

    // ----- Walk-in ----------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WalkInNote))]
    private string _walkInName = "";

    [ObservableProperty] private ErrorBag _walkInErrors = null!;

    /// <summary>
    /// Setting BuyerDetails re-announces BuyerOff, BuyerOptional and BuyerRequired together, so all
    /// three flags re-read the one string. It starts at BuyerOptions.Off.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuyerOff))]
    [NotifyPropertyChangedFor(nameof(BuyerOptional))]
    [NotifyPropertyChangedFor(nameof(BuyerRequired))]
    [NotifyPropertyChangedFor(nameof(WalkInNote))]
    private string _buyerDetails = BuyerOptions.Off;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WalkInNote))]
    private string _buyerRequiredFrom = BuyerOptions.Retail;

    /// <summary>
    /// This flag refreshes BuyerChoicesEnabled as well as WalkInNote.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WalkInNote))]
    [NotifyPropertyChangedFor(nameof(BuyerChoicesEnabled))]
    private bool _customerRequired;

    // ----- Bill Numbering ---------------------------------------------------

    [ObservableProperty] private string _billPattern = "";
    [ObservableProperty] private string _returnPattern = "";
    [ObservableProperty] private ErrorBag _billNumberErrors = null!;
    /// <summary>
    /// Numbering starts as NumberingRestart.Daily with NumberDigits.Four until other values are
    /// assigned.
    /// </summary>
    [ObservableProperty] private ChoiceOption _billRestart = NumberingRestart.Daily;

    [ObservableProperty] private NumberChoice _billDigits = NumberDigits.Four;

    /// <summary>
    /// Toggling this re-announces NumberPerCounter, so bindings on both properties update together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumberPerCounter))]
    private bool _numberAcrossShop;

    /// <summary>
    /// These two notes have no initializer and stay null until set, unlike the string fields above
    /// that start as "".
    /// </summary>
    [ObservableProperty] private string _billPreviewNote;
    [ObservableProperty] private string _billRestartNote;

    // ----- Misc Values ------------------------------------------------------

    [ObservableProperty]
    private string _openingFloatDefault = "";

    [ObservableProperty]
    private bool _blindClose;

    [ObservableProperty]
    private bool _countByNotes;

    /// <summary>
    /// Changing TransferApproval refreshes TransferApprovalNote.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferApprovalNote))]
    private bool _transferApproval;
}
