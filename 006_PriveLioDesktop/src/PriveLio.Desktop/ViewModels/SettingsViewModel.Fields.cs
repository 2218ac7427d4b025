/*
 * Holds the state of the settings page view model, split into one group of fields for each
 * settings area: business profile, receipts, FBR, updates, buying, held bills, khata, statements,
 * security, backups, gateways, bill numbers, cash, alerts and others. Most fields carry
 * [ObservableProperty], so the CommunityToolkit.Mvvm source generator emits a public property for
 * each. That property raises PropertyChanged only when the new value differs from the old one.
 * [NotifyPropertyChangedFor] also raises notifications for the named derived members, so bound
 * views re-read them at the same time. Many areas pair their inputs with an ErrorBag and a private
 * int counter. The plain private fields carry no attribute and raise no notification when changed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
	/// <summary>
	/// The generated CanChangeCustomerGroups property notifies bindings on change; nothing else
	/// here depends on it.
	/// </summary>
	[ObservableProperty]
	private bool _canChangeCustomerGroups;

	/// <summary>
	/// This is a plain int rather than an observable property, so changing it updates no binding;
	/// the same holds for every other bare …Version counter in this class.
	/// </summary>
	private int _lateChargesVersion;

	/// <summary>
	/// Every late-charge input below lists LateChargeNote, so editing any one of them makes bound
	/// views re-read the note text.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LateChargeNote))]
	private bool _lateChargesOn;

	/// <summary>
	/// The day count is kept as text, so the field holds whatever the user typed, including text
	/// that is not a number.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LateChargeNote))]
	private string _lateChargeAfterDays;

	/// <summary>
	/// A single change of kind notifies four members at once: LateChargeFixed, LateChargePercent,
	/// LateChargeValueLabel and LateChargeNote.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LateChargeFixed), nameof(LateChargePercent), nameof(LateChargeValueLabel), nameof(LateChargeNote))]
	private string _lateChargeKind;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LateChargeNote))]
	private string _lateChargeValue;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LateChargeNote))]
	private string _lateChargeEveryDays;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LateChargeNote))]
	private string _lateChargeCap;

	/// <summary>
	/// This field has no initializer, so it is null until something assigns a bag, unlike the bags
	/// created with new() further down.
	/// </summary>
	[ObservableProperty]
	private ErrorBag _lateChargeErrors;

	private int _smsVersion;

	/// <summary>
	/// The SMS group starts here; none of its fields list dependent members, so each notifies only
	/// its own property.
	/// </summary>
	[ObservableProperty]
	private string _smsApiKey;

	[ObservableProperty]
	private bool _smsKeySaved;

	[ObservableProperty]
	private string? _smsKeyHint;

	[ObservableProperty]
	private string _smsSender;

	[ObservableProperty]
	private string _smsTemplate;

	/// <summary>
	/// The four variable fields are separate strings, so each can be changed without touching the
	/// template text.
	/// </summary>
	[ObservableProperty]
	private string _smsNameVariable;

	[ObservableProperty]
	private string _smsAmountVariable;

	[ObservableProperty]
	private string _smsShopVariable;

	[ObservableProperty]
	private string _smsDaysVariable;

	[ObservableProperty]
	private string _smsMinDays;

	[ObservableProperty]
	private string _smsTestNumber;

	[ObservableProperty]
	private ErrorBag _smsErrors;

	/// <summary>
	/// The check result is nullable and stored apart from SmsCheckOk, so a result message and its
	/// success flag are set independently.
	/// </summary>
	[ObservableProperty]
	private string? _smsCheckResult;

	[ObservableProperty]
	private bool _smsCheckOk;

	/// <summary>
	/// The state text and its tone are two separate strings and notify separately.
	/// </summary>
	[ObservableProperty]
	private string _smsStateText;

	[ObservableProperty]
	private string _smsStateTone;

	/// <summary>
	/// This is nullable, so no staff member needs to be selected.
	/// </summary>
	[ObservableProperty]
	private StaffSummaryDto? _staffForPcRule;

	/// <summary>
	/// Flipping cloud copy on or off refreshes CloudCopyLabel and CloudCopyTone along with it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CloudCopyLabel), nameof(CloudCopyTone))]
	private bool _cloudCopyOn;

	/// <summary>
	/// The keep count and the keep days start as empty strings rather than as numbers.
	/// </summary>
	[ObservableProperty]
	private string _cloudKeepCount = "";

	[ObservableProperty]
	private bool _cloudKeepDaysOn;

	[ObservableProperty]
	private string _cloudKeepDays = "";

	/// <summary>
	/// This bag is created up front, so it is never null when first read.
	/// </summary>
	[ObservableProperty]
	private ErrorBag _cloudCopyErrors = new();

	[ObservableProperty]
	private string? _cloudCopiesProblem;

	[ObservableProperty]
	private bool _cloudCopiesLoaded;

	/// <summary>
	/// These four services are readonly, so they can be assigned only in a constructor or
	/// initializer and never replaced later.
	/// </summary>
	private readonly StoreApi _api;
	private readonly Session _session;
	private readonly TerminalSettings _terminal;
	private readonly CrashReporter _crashes;
	/// <summary>
	/// These are plain fields with no attribute, so setting them raises no PropertyChanged.
	/// </summary>
	private bool _loading;
	private int _profileVersion;
	private int _fbrVersion;

	/// <summary>
	/// Assigning the section notifies every Is… flag plus ShowsGatewaySection, InheritanceRows and
	/// HasInheritance, so one assignment refreshes all section visibility bindings together.
	/// Setting the same section again notifies nothing, because the generated setter skips equal
	/// values.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsBusiness), nameof(IsReceipts), nameof(IsPrinter), nameof(IsFbr), nameof(IsSystem), nameof(IsSecurity), nameof(IsBackups), nameof(IsScales), nameof(IsPreset), nameof(IsPayments), nameof(IsSalesRules), nameof(IsCash), nameof(IsAlerts), nameof(IsAppearance), nameof(IsMoneyAccounts), nameof(ShowsGatewaySection), nameof(IsLabels), nameof(IsProducts), nameof(IsBuying), nameof(IsPcAccess), nameof(IsHistory), nameof(InheritanceRows), nameof(HasInheritance))]
	private SettingsSection _section;

	/// <summary>
	/// The business profile strings all start as "", so bindings never see null before data
	/// arrives.
	/// </summary>
	[ObservableProperty]
	private string _businessName = "";

	[ObservableProperty]
	private string _shopName = "";

	[ObservableProperty]
	private string _legalName = "";

	[ObservableProperty]
	private string _phone = "";

	[ObservableProperty]
	private string _email = "";

	[ObservableProperty]
	private string _address = "";

	[ObservableProperty]
	private string _city = "";

	[ObservableProperty]
	private string _ntn = "";

	[ObservableProperty]
	private ErrorBag _businessErrors = new();

	/// <summary>
	/// Rounding, paper width and characters per line hold selected option objects, not raw numbers
	/// or codes.
	/// </summary>
	[ObservableProperty]
	private ChoiceOption _rounding;

	[ObservableProperty]
	private NumberChoice _paperWidth;

	[ObservableProperty]
	private NumberChoice _charsPerLine;

	/// <summary>
	/// The printer defaults are one copy, three feed lines, auto-cut on and drawer opening on;
	/// auto-print starts off.
	/// </summary>
	[ObservableProperty]
	private int _copies = 1;

	[ObservableProperty]
	private int _feedLines = 3;

	[ObservableProperty]
	private bool _autoPrint;

	[ObservableProperty]
	private bool _autoCut = true;

	[ObservableProperty]
	private bool _openDrawer = true;

	/// <summary>
	/// The header note and the footer start empty; the return policy below has no initializer.
	/// </summary>
	[ObservableProperty]
	private string _headerNote = "";

	[ObservableProperty]
	private string _footer = "";

	[ObservableProperty]
	private bool _showCashier;

	[ObservableProperty]
	private bool _showCustomer;

	[ObservableProperty]
	private bool _showSavings;

	[ObservableProperty]
	private bool _showBarcode;

	[ObservableProperty]
	private bool _showNtn;

	[ObservableProperty]
	private string _returnPolicy;

	[ObservableProperty]
	private bool _showCustomerBalance;

	/// <summary>
	/// Both Language and ItemNames notify UsesUrdu, so changing either choice makes bindings
	/// re-read it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(UsesUrdu))]
	private ChoiceOption _language;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(UsesUrdu))]
	private ChoiceOption _itemNames;

	[ObservableProperty]
	private ChoiceOption _fontSize;

	[ObservableProperty]
	private bool _showLogo;

	/// <summary>
	/// Changing the logo picture refreshes HasLogo and LogoCaption as well.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasLogo), nameof(LogoCaption))]
	private ImageSource? _logoPicture;

	/// <summary>
	/// The raw logo image and the pending logo string are plain fields, so updating them does not
	/// refresh the preview bindings by itself.
	/// </summary>
	private RgbImage _logoImage;
	private string _logoToSave;

	[ObservableProperty]
	private ErrorBag _receiptErrors;

	/// <summary>
	/// The preview is an IReadOnlyList, so a change reaches bindings only when a new list is
	/// assigned.
	/// </summary>
	[ObservableProperty]
	private IReadOnlyList<RenderedLine> _preview;

	[ObservableProperty]
	private string _previewCaption;

	[ObservableProperty]
	private CounterDto? _counter;

	/// <summary>
	/// Changing the connection choice refreshes FbrIsOnline; the other FBR fields notify only
	/// themselves.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(FbrIsOnline))]
	private ChoiceOption _fbrConnection;

	[ObservableProperty]
	private bool _fbrEnabled;

	[ObservableProperty]
	private ChoiceOption _fbrEnvironment;

	[ObservableProperty]
	private string _fbrPosId;

	/// <summary>
	/// The token and its hint are separate fields, so the hint can be shown while the token text is
	/// empty.
	/// </summary>
	[ObservableProperty]
	private string _fbrToken;

	[ObservableProperty]
	private string _fbrTokenHint;

	[ObservableProperty]
	private string _fbrNtn;

	[ObservableProperty]
	private string _fbrStrn;

	[ObservableProperty]
	private bool _fbrPosFee;

	[ObservableProperty]
	private string _fbrPct;

	[ObservableProperty]
	private string _fbrExplanation;

	[ObservableProperty]
	private ErrorBag _fbrErrors;

	/// <summary>
	/// A DispatcherTimer raises Tick on the dispatcher thread, so its handler can touch bound
	/// properties directly.
	/// </summary>
	private DispatcherTimer _updatePoll;
	private int _updateSettingsVersion;

	[ObservableProperty]
	private bool _updateAutomatic;

	/// <summary>
	/// The update window times are stored as text.
	/// </summary>
	[ObservableProperty]
	private string _updateWindowStart;

	[ObservableProperty]
	private string _updateWindowEnd;

	[ObservableProperty]
	private ErrorBag _updateErrors;

	[ObservableProperty]
	private string _storeServerVersion;

	/// <summary>
	/// This is nullable, so the update status may be absent.
	/// </summary>
	[ObservableProperty]
	private UpdateStatusDto? _updates;

	private int _businessDayVersion;

	/// <summary>
	/// The cutoff choice is nullable; changing it refreshes BusinessDayNote.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BusinessDayNote))]
	private ChoiceOption? _cutoff;

	[ObservableProperty]
	private ErrorBag _businessDayErrors = new();

	private int _documentsVersion;

	/// <summary>
	/// Each of the three document choices refreshes DocumentSample, so the sample follows any of
	/// them.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(DocumentSample))]
	private ChoiceOption? _documentLanguage;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(DocumentSample))]
	private ChoiceOption? _documentDate;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(DocumentSample))]
	private ChoiceOption? _documentGrouping;

	[ObservableProperty]
	private ErrorBag _documentErrors = new();

	private int _openingHoursVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(OpeningHoursNote))]
	private bool _hoursSet;

	[ObservableProperty]
	private ErrorBag _openingHoursErrors = new();

	private int _buyingVersion;

	/// <summary>
	/// The supplier credit days start as the text "30".
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BuyingNote))]
	private string _supplierCreditDays = "30";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BuyingNote))]
	private ChoiceOption? _supplierTender;

	/// <summary>
	/// Toggling quantity-based landing refreshes LandedByValue, so its opposite stays in step in
	/// the view.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(LandedByValue), nameof(BuyingNote))]
	private bool _landedByQuantity;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BuyingNote))]
	private bool _returnApproval;

	/// <summary>
	/// Changing the return-limit string refreshes four mode flags (Off, Warn, Block and On) and the
	/// buying note together.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ReturnLimitOff), nameof(ReturnLimitWarn), nameof(ReturnLimitBlock), nameof(ReturnLimitOn), nameof(BuyingNote))]
	private string _returnLimit;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BuyingNote))]
	private string _returnLimitDays;

	[ObservableProperty]
	private ErrorBag _buyingErrors = new();

	private int _purchaseNumbersVersion;
	/// <summary>
	/// These are plain fields kept beside the purchase-number inputs; they raise no notifications.
	/// </summary>
	private bool _fillingPurchaseNumbers;
	private CancellationTokenSource _purchasePreviewWait;

	/// <summary>
	/// The three default patterns share one shape, a literal prefix followed by braced parts, and
	/// differ only in the prefixes PO, SR and BV.
	/// </summary>
	[ObservableProperty]
	private string _purchasePattern = "PO{YYYY-MM}-{NNNNN}";

	[ObservableProperty]
	private string _supplierReturnPattern = "SR{YYYY-MM}-{NNNNN}";

	[ObservableProperty]
	private string _supplierPaymentPattern = "BV{YYYY-MM}-{NNNNN}";

	/// <summary>
	/// The digits and restart choices are nullable, so nothing need be selected.
	/// </summary>
	[ObservableProperty]
	private NumberChoice? _purchaseDigits;

	[ObservableProperty]
	private ChoiceOption? _purchaseRestart;

	[ObservableProperty]
	private ErrorBag _purchaseNumberErrors = new();

	/// <summary>
	/// This is nullable, so the next-number preview may be absent while the preview note still
	/// shows text.
	/// </summary>
	[ObservableProperty]
	private NextPurchaseNumbersDto? _nextPurchaseNumbers;

	[ObservableProperty]
	private string _purchasePreviewNote = "";

	private int _transfersVersion;

	/// <summary>
	/// Both transfer flags refresh TransfersNote; the receive flag also refreshes
	/// TransferReceiveExact, its opposite.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TransfersNote))]
	private bool _transferSendApproval;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TransferReceiveExact), nameof(TransfersNote))]
	private bool _transferReceiveShort;

	[ObservableProperty]
	private ErrorBag _transferErrors = new();

	/// <summary>
	/// Assigning a crash report snapshot refreshes six derived members, including HasCrashReports
	/// and NoCrashReports.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CrashSendingText), nameof(CrashSendingTone), nameof(CrashExplanation), nameof(CrashLastSent), nameof(HasCrashReports), nameof(NoCrashReports))]
	private CrashReportsDto? _crashReports;

	/// <summary>
	/// The send switch is kept apart from the report snapshot, so changing it does not refresh the
	/// crash labels.
	/// </summary>
	[ObservableProperty]
	private bool _crashSendEnabled;

	private int _securityVersion;

	/// <summary>
	/// Two separate idle timeouts are kept, one general and one for the counter.
	/// </summary>
	[ObservableProperty]
	private NumberChoice _idleMinutes;

	[ObservableProperty]
	private NumberChoice _counterIdleMinutes;

	[ObservableProperty]
	private ErrorBag _securityErrors;

	/// <summary>
	/// A new backup status refreshes the summary, tone and label; a new restore status refreshes
	/// its own three members.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupSummary), nameof(BackupTone), nameof(BackupLabel))]
	private BackupStatusDto? _backups;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowLastRestore), nameof(LastRestoreText), nameof(LastRestoreTone))]
	private RestoreStatusDto? _lastRestore;

	private int _gatewaysVersion;
	/// <summary>
	/// The provider list is a plain field, so replacing it does not notify bindings.
	/// </summary>
	private IReadOnlyList<GatewayProviderDto> _gatewayProviders;

	/// <summary>
	/// ShowsGatewaySection is notified from here and from the section field, so a change to either
	/// refreshes it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowsGatewaySection))]
	private bool _hasGatewaySettings;

	[ObservableProperty]
	private ChoiceItem? _simulatorBehaviour;

	/// <summary>
	/// The simulator delay is kept as text starting at "0", while a separate int field sits further
	/// down.
	/// </summary>
	[ObservableProperty]
	private string _simulatorDelay = "0";

	[ObservableProperty]
	private string _simulatorMerchantId = "";

	[ObservableProperty]
	private string _simulatorSecretKey = "";

	/// <summary>
	/// The two clear flags are separate booleans from the key and secret text they sit beside.
	/// </summary>
	[ObservableProperty]
	private bool _clearSimulatorCredentials;

	[ObservableProperty]
	private string _simulatorMerchantHint = "";

	[ObservableProperty]
	private string _simulatorKeyHint = "";

	/// <summary>
	/// These two are nullable but start as "", so they can hold either empty text or null.
	/// </summary>
	[ObservableProperty]
	private string? _gatewayLifetimeText = "";

	[ObservableProperty]
	private ErrorBag _gatewayErrors;

	[ObservableProperty]
	private string? _gatewayTestResult = "";

	[ObservableProperty]
	private bool _gatewayTestOk;

	[ObservableProperty]
	private bool _relayOn;

	[ObservableProperty]
	private string _relayUrl = "";

	[ObservableProperty]
	private string _relaySecret = "";

	[ObservableProperty]
	private bool _clearRelaySecret;

	[ObservableProperty]
	private string _relaySecretHint = "";

	[ObservableProperty]
	private string _realMoneyConfirmation = "";

	/// <summary>
	/// These are plain fields holding a behaviour string and a delay as an int, with no bindings
	/// tied to them.
	/// </summary>
	private string _savedBehaviour;
	private int _savedDelay;
	private int _heldBillsVersion;

	/// <summary>
	/// Changing who sees held bills refreshes HeldThisCounter, HeldAnyCounter and the note.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeldThisCounter), nameof(HeldAnyCounter), nameof(HeldBillsNote))]
	private string _heldSeenBy;

	/// <summary>
	/// Toggling the limit refreshes HeldNoLimit, its opposite.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeldNoLimit), nameof(HeldBillsNote))]
	private bool _heldLimited;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeldBillsNote))]
	private string _heldMax;

	/// <summary>
	/// The note rule starts as the string "KEEP" and refreshes HeldNoteOptional and
	/// HeldNoteRequired.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeldNoteOptional), nameof(HeldNoteRequired), nameof(HeldBillsNote))]
	private string _heldNoteRule = "KEEP";

	/// <summary>
	/// The policy starts as "REVERSE"; changes refresh HeldKeep, HeldSettle and HeldDiscard.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeldKeep), nameof(HeldSettle), nameof(HeldDiscard), nameof(HeldBillsNote))]
	private string _heldPolicy = "REVERSE";

	/// <summary>
	/// The hours are kept as text, starting at "24".
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeldBillsNote))]
	private string _heldHours = "24";

	[ObservableProperty]
	private ErrorBag _heldBillErrors = new();

	/// <summary>
	/// Assigning a new inheritance object refreshes InheritanceRows and HasInheritance, the same
	/// pair the section field notifies.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(InheritanceRows), nameof(HasInheritance))]
	private SettingsInheritanceDto _inheritance;

	private int _khataVersion;
	private int _statementsVersion;

	/// <summary>
	/// All khata strings start as string.Empty, and each change refreshes KhataNote along with its
	/// own mode flags.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(KhataBlock), nameof(KhataWarn), nameof(KhataApproval), nameof(KhataNote))]
	private string _khataOverLimit = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(OverdueOff), nameof(OverdueBlock), nameof(OverdueWarn), nameof(OverdueApproval), nameof(OverdueOn), nameof(KhataNote))]
	private string _khataOverdue = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(KhataNote))]
	private string _khataOverdueDays = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AllocationOldest), nameof(AllocationChoose), nameof(KhataNote))]
	private string _khataAllocation = string.Empty;

	[ObservableProperty]
	private ErrorBag _khataErrors = new();

	/// <summary>
	/// Each statement choice refreshes its own pair of flags plus StatementNote.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatementLines), nameof(StatementPerBill), nameof(StatementNote))]
	private string _statementDetail = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatementAll), nameof(StatementUnpaid), nameof(StatementNote))]
	private string _statementShow = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatementNote))]
	private bool _statementItems;

	/// <summary>
	/// StatementFooterError is notified both by footer edits and by assigning a new error bag.
	/// Adding errors to the existing bag does not notify it, because only reassignment goes through
	/// the generated setter.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatementFooterError))]
	private string _statementFooter = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatementA4), nameof(StatementReceipt), nameof(StatementNote))]
	private string _statementPaper = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatementFooterError))]
	private ErrorBag _statementErrors = new();

	[ObservableProperty]
	private bool _canChangeExpenseCategories;

	/// <summary>
	/// These public consts are compile-time values, so other assemblies reading them get the value
	/// fixed when those assemblies were built.
	/// </summary>
	public const double GroupHeaderHeight = 20d;
	public const double SectionRowHeight = 24d;
	public const double GroupSummaryHeight = 18d;
	public const double GroupGap = 2d;
	public const double MenuPadding = 18d;

	/// <summary>
	/// The groups list and the menu room value are plain fields; only MenuFolded notifies bindings.
	/// </summary>
	private IReadOnlyList<SettingsGroup> _groups;

	[ObservableProperty]
	private bool _menuFolded;

	private double _menuRoom;
	private int _presetVersion;

	/// <summary>
	/// A preset choice refreshes the shown, hidden and defaults texts and PresetChanged;
	/// ShowAllFeatures and PresetSaved refresh overlapping sets.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PresetShownText), nameof(PresetHiddenText), nameof(PresetDefaultsText), nameof(PresetChanged))]
	private PresetChoice _chosenPreset;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PresetShownText), nameof(PresetHiddenText), nameof(PresetChanged))]
	private bool _showAllFeatures;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PresetCurrentText), nameof(PresetChanged), nameof(PresetCategoriesText))]
	private StorePresetDto? _presetSaved;

	[ObservableProperty]
	private ErrorBag _presetErrors = new();

	private int _barcodeRulesVersion;
	/// <summary>
	/// The SKU count is a long, a wider counter than the other int fields.
	/// </summary>
	private long _skuCount;

	/// <summary>
	/// The prefix and digit choice both refresh NextSkuPreview and BarcodeNote, so the preview
	/// follows either edit.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(NextSkuPreview), nameof(BarcodeNote))]
	private string _skuPrefix;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(NextSkuPreview), nameof(BarcodeNote))]
	private NumberChoice _skuDigits;

	/// <summary>
	/// Toggling OwnEan also refreshes OwnSku, and RefuseDuplicates refreshes AllowDuplicates, so
	/// each opposite-flag pair stays in step.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(OwnSku), nameof(NextEanPreview), nameof(BarcodeNote))]
	private bool _ownEan;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(NextEanPreview), nameof(BarcodeNote))]
	private string _eanPrefix;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AllowDuplicates), nameof(BarcodeNote))]
	private bool _refuseDuplicates;

	/// <summary>
	/// The next number is text and refreshes both the SKU and EAN previews.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(NextSkuPreview), nameof(NextEanPreview))]
	private string _skuNextNumber;

	[ObservableProperty]
	private ErrorBag _barcodeErrors = new();

	private int _itemDefaultsVersion;

	/// <summary>
	/// Every item default refreshes ItemDefaultsNote, as does PricesIncludeTax below.
	/// </summary>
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

	[ObservableProperty]
	private ErrorBag _itemDefaultErrors = new();

	private int _expiryVersion;

	/// <summary>
	/// Changing the expired-sale mode refreshes four flags (Allow, Warn, Approval and Block) and
	/// ExpiryNote.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ExpiryAllow), nameof(ExpiryWarn), nameof(ExpiryApproval), nameof(ExpiryBlock), nameof(ExpiryNote))]
	private string _expiredSale;

	/// <summary>
	/// This is an int starting at 30, separate from the text NearExpiryDays field in the alerts
	/// group.
	/// </summary>
	[ObservableProperty]
	private int _nearExpiryDaysShown = 30;

	[ObservableProperty]
	private ErrorBag _expiryErrors = new();

	private int _quickAddVersion;

	/// <summary>
	/// Changing the quick-add mode string refreshes the Off, Managers and Cashiers flags and the
	/// note.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(QuickAddOff), nameof(QuickAddManagers), nameof(QuickAddCashiers), nameof(QuickAddNote))]
	private string _quickAddMode;

	[ObservableProperty]
	private ErrorBag _quickAddErrors = new();

	private int _taxPricesVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PricesBeforeTax), nameof(TaxPricesNote), nameof(ItemDefaultsNote))]
	private bool _pricesIncludeTax;

	/// <summary>
	/// null! only silences the nullability warning; the field still starts as null.
	/// </summary>
	[ObservableProperty]
	private ErrorBag _taxPricesErrors = null!;

	private int _signInVersion;

	/// <summary>
	/// Every password, PIN and lockout choice refreshes SignInNote, so the note tracks any of the
	/// nine.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private NumberChoice _passwordMinLength;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private bool _passwordLettersAndDigits;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private NumberChoice _passwordExpiry;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private NumberChoice _pinMinLength;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private bool _refuseObviousPins;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private NumberChoice _lockoutTries;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private NumberChoice _lockoutMinutes;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private NumberChoice _passwordHistory;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SignInNote))]
	private NumberChoice _pinHistory;

	[ObservableProperty]
	private ErrorBag _signInErrors = null!;

	private int _pcAccessVersion;

	[ObservableProperty]
	private ErrorBag _pcAccessErrors = null!;

	private int _backupSettingsVersion;

	/// <summary>
	/// The daily flag, the four time slots, the shift-close flag and the keep rules all refresh
	/// BackupScheduleNote. The copy-to path and the warning choice do not.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private bool _backupDaily;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private string _backupTime = null!;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private string _backupTime2 = null!;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private string _backupTime3 = null!;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private string _backupTime4 = null!;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private bool _backupOnShiftClose;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private string _backupKeepCount = null!;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private bool _backupKeepDaysOn;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
	private string _backupKeepDays = null!;

	[ObservableProperty]
	private string _backupCopyTo = null!;

	[ObservableProperty]
	private NumberChoice _backupWarnAfter;

	[ObservableProperty]
	private ErrorBag _backupScheduleErrors = null!;

	/// <summary>
	/// This is a plain double, so changing it refreshes nothing.
	/// </summary>
	private double _backupEveryHours;
	private int _displayVersion;

	/// <summary>
	/// Changing the Urdu names mode refreshes the UrduTill, UrduEverywhere and UrduOff flags.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(UrduTill), nameof(UrduEverywhere), nameof(UrduOff))]
	private string _urduNames = null!;

	/// <summary>
	/// The history page and the loading flag are plain fields; the section, the more flag and the
	/// count notify bindings.
	/// </summary>
	private int _historyPage;

	[ObservableProperty]
	private ChoiceOption _historySection;

	[ObservableProperty]
	private bool _hasMoreHistory;

	[ObservableProperty]
	private string _historyCount = "";

	private bool _historyLoading;

	/// <summary>
	/// The focused card starts as the text "Payment Methods".
	/// </summary>
	[ObservableProperty]
	private string _focusCard = "Payment Methods";

	/// <summary>
	/// Editing the search text refreshes HasSearch and NoSearchResults.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasSearch), nameof(NoSearchResults))]
	private string _searchText = "";

	private int _paymentsVersion;
	private int _salesVersion;
	private int _cashVersion;
	private int _alertsVersion;

	[ObservableProperty]
	private ErrorBag _paymentErrors = null!;

	[ObservableProperty]
	private string _maxDiscount = "";

	[ObservableProperty]
	private ErrorBag _salesErrors = null!;

	private int _priceModeVersion;

	/// <summary>
	/// Changing the price mode refreshes the Retail, Both and Wholesale flags,
	/// CounterChoicesEnabled and the note.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PriceRetail), nameof(PriceBoth), nameof(PriceWholesale), nameof(CounterChoicesEnabled), nameof(PriceModeNote))]
	private string _priceMode = "";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PriceModeNote))]
	private bool _wholesaleNeedsCustomer;

	[ObservableProperty]
	private ErrorBag _priceModeErrors = null!;

	private int _walkInVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(WalkInNote))]
	private string _walkInName = "";

	/// <summary>
	/// The buyer details string refreshes three mode flags; CustomerRequired refreshes
	/// BuyerChoicesEnabled.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(BuyerOff), nameof(BuyerOptional), nameof(BuyerRequired), nameof(WalkInNote))]
	private string _buyerDetails;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(WalkInNote))]
	private string _buyerRequiredFrom;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(WalkInNote), nameof(BuyerChoicesEnabled))]
	private bool _customerRequired;

	[ObservableProperty]
	private ErrorBag _walkInErrors = null!;

	private int _billNumbersVersion;
	/// <summary>
	/// These four plain fields sit beside the bill-number inputs and raise no notifications.
	/// </summary>
	private BillNumberSettingsDto _savedBillNumbers;
	private CancellationTokenSource _billPreviewWait;
	private bool _fillingBillNumbers;

	[ObservableProperty]
	private string _billPattern = "";

	[ObservableProperty]
	private string _returnPattern = "";

	[ObservableProperty]
	private NumberChoice _billDigits;

	/// <summary>
	/// Toggling shop-wide numbering refreshes NumberPerCounter, its opposite.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(NumberPerCounter))]
	private bool _numberAcrossShop;

	[ObservableProperty]
	private ChoiceOption _billRestart;

	[ObservableProperty]
	private ErrorBag _billNumberErrors = null!;

	[ObservableProperty]
	private string _billPreviewNote;

	[ObservableProperty]
	private string _billRestartNote;

	[ObservableProperty]
	private string _openingFloatDefault = "";

	[ObservableProperty]
	private bool _blindClose;

	[ObservableProperty]
	private bool _countByNotes;

	/// <summary>
	/// Both transfer-approval fields refresh TransferApprovalNote.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TransferApprovalNote))]
	private bool _transferApproval;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TransferApprovalNote))]
	private string _transferApprovalFrom;

	/// <summary>
	/// The cash and alert error bags have no initializer, so they start as null.
	/// </summary>
	[ObservableProperty]
	private ErrorBag _cashErrors;

	[ObservableProperty]
	private bool _alertLowStock;

	[ObservableProperty]
	private bool _alertNearExpiry;

	[ObservableProperty]
	private string _nearExpiryDays;

	[ObservableProperty]
	private bool _alertOverCreditLimit;

	[ObservableProperty]
	private ErrorBag _alertErrors;

	/// <summary>
	/// The UI scale is held as a NumberChoice, a selected option rather than a raw number.
	/// </summary>
	[ObservableProperty]
	private NumberChoice _uiScale;
}
