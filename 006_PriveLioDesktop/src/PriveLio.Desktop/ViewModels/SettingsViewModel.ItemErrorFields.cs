/*
 * Holds the backing fields for the settings page's store preset, barcode, item default, expiry and
 * quick-add groups. The toolkit generates a public property for each field. Setting that property
 * also raises change notifications for the derived properties listed with it, so bound previews,
 * notes and choice flags refresh without manual calls. Each group has its own ErrorBag field,
 * which starts empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresetShownText))]
    [NotifyPropertyChangedFor(nameof(PresetHiddenText))]
    [NotifyPropertyChangedFor(nameof(PresetChanged))]
    private bool _showAllFeatures;

    /// <summary>
    /// May be null. Every change, including to null, re-notifies the current-preset text, the
    /// changed flag and the category text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresetCurrentText))]
    [NotifyPropertyChangedFor(nameof(PresetChanged))]
    [NotifyPropertyChangedFor(nameof(PresetCategoriesText))]
    private StorePresetDto? _presetSaved;

    [ObservableProperty] private ErrorBag _presetErrors = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextSkuPreview))]
    [NotifyPropertyChangedFor(nameof(BarcodeNote))]
    private string _skuPrefix;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextSkuPreview))]
    [NotifyPropertyChangedFor(nameof(BarcodeNote))]
    private NumberChoice _skuDigits;

    /// <summary>
    /// Toggling this also re-notifies OwnSku, so views bound to OwnSku refresh along with the EAN
    /// preview and the barcode note.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OwnSku))]
    [NotifyPropertyChangedFor(nameof(NextEanPreview))]
    [NotifyPropertyChangedFor(nameof(BarcodeNote))]
    private bool _ownEan;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextEanPreview))]
    [NotifyPropertyChangedFor(nameof(BarcodeNote))]
    private string _eanPrefix;

    /// <summary>
    /// Changes also re-notify AllowDuplicates, so controls bound to either property stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AllowDuplicates))]
    [NotifyPropertyChangedFor(nameof(BarcodeNote))]
    private bool _refuseDuplicates;

    /// <summary>
    /// Kept as text rather than a number and shared by both previews, so one edit refreshes the
    /// next SKU and the next EAN together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextSkuPreview))]
    [NotifyPropertyChangedFor(nameof(NextEanPreview))]
    private string _skuNextNumber;

    [ObservableProperty] private ErrorBag _barcodeErrors = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemDefaultsNote))]
    private string _defaultTaxRate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemDefaultsNote))]
    private string _defaultReorder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemDefaultsNote))]
    private string _defaultReorderLoose;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemDefaultsNote))]
    private string _defaultReorderQuantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemDefaultsNote))]
    private string _defaultReorderQuantityLoose;

    [ObservableProperty] private ErrorBag _itemDefaultErrors = new();

    /// <summary>
    /// One string drives four choice properties and the note, so a change re-notifies all five.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpiryAllow))]
    [NotifyPropertyChangedFor(nameof(ExpiryWarn))]
    [NotifyPropertyChangedFor(nameof(ExpiryApproval))]
    [NotifyPropertyChangedFor(nameof(ExpiryBlock))]
    [NotifyPropertyChangedFor(nameof(ExpiryNote))]
    private string _expiredSale;

    /// <summary>
    /// Starts at 30 and notifies no derived property.
    /// </summary>
    [ObservableProperty] private int _nearExpiryDaysShown = 30;

    [ObservableProperty] private ErrorBag _expiryErrors = new();

    /// <summary>
    /// Works like the expiry mode: a single string backs three choice properties and the note.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuickAddOff))]
    [NotifyPropertyChangedFor(nameof(QuickAddManagers))]
    [NotifyPropertyChangedFor(nameof(QuickAddCashiers))]
    [NotifyPropertyChangedFor(nameof(QuickAddNote))]
    private string _quickAddMode;

    [ObservableProperty] private ErrorBag _quickAddErrors = new();
}
