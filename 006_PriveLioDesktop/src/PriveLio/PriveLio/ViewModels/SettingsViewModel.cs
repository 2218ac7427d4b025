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
	[ObservableProperty]
	private bool _canChangeCustomerGroups;

	private int _lateChargesVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("LateChargeNote")]
	private bool _lateChargesOn;

	[ObservableProperty]
	[NotifyPropertyChangedFor("LateChargeNote")]
	private string _lateChargeAfterDays;

	[ObservableProperty]
	[NotifyPropertyChangedFor("LateChargeFixed", "LateChargePercent", "LateChargeValueLabel", "LateChargeNote")]
	private string _lateChargeKind;

	[ObservableProperty]
	[NotifyPropertyChangedFor("LateChargeNote")]
	private string _lateChargeValue;

	[ObservableProperty]
	[NotifyPropertyChangedFor("LateChargeNote")]
	private string _lateChargeEveryDays;

	[ObservableProperty]
	[NotifyPropertyChangedFor("LateChargeNote")]
	private string _lateChargeCap;

	[ObservableProperty]
	private ErrorBag _lateChargeErrors;

	private int _smsVersion;

	[ObservableProperty]
	private string _smsApiKey;

	[ObservableProperty]
	private bool _smsKeySaved;

	[ObservableProperty]
	private string _smsKeyHint;

	[ObservableProperty]
	private string _smsSender;

	[ObservableProperty]
	private string _smsTemplate;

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

	[ObservableProperty]
	private string _smsCheckResult;

	[ObservableProperty]
	private bool _smsCheckOk;

	[ObservableProperty]
	private string _smsStateText;

	[ObservableProperty]
	private string _smsStateTone;

	[ObservableProperty]
	private StaffSummaryDto _staffForPcRule;

	[ObservableProperty]
	[NotifyPropertyChangedFor("CloudCopyLabel", "CloudCopyTone")]
	private bool _cloudCopyOn;

	[ObservableProperty]
	private string _cloudKeepCount;

	[ObservableProperty]
	private bool _cloudKeepDaysOn;

	[ObservableProperty]
	private string _cloudKeepDays;

	[ObservableProperty]
	private ErrorBag _cloudCopyErrors;

	[ObservableProperty]
	private string _cloudCopiesProblem;

	[ObservableProperty]
	private bool _cloudCopiesLoaded;

	private readonly StoreApi _api;
	private readonly Session _session;
	private readonly TerminalSettings _terminal;
	private readonly CrashReporter _crashes;
	private bool _loading;
	private int _profileVersion;
	private int _fbrVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("IsBusiness", "IsReceipts", "IsPrinter", "IsFbr", "IsSystem", "IsSecurity", "IsBackups", "IsScales", "IsPreset", "IsPayments", "IsSalesRules", "IsCash", "IsAlerts", "IsAppearance", "IsMoneyAccounts", "ShowsGatewaySection", "IsLabels", "IsProducts", "IsBuying", "IsPcAccess", "IsHistory", "InheritanceRows", "HasInheritance")]
	private SettingsSection _section;

	[ObservableProperty]
	private string _businessName;

	[ObservableProperty]
	private string _shopName;

	[ObservableProperty]
	private string _legalName;

	[ObservableProperty]
	private string _phone;

	[ObservableProperty]
	private string _email;

	[ObservableProperty]
	private string _address;

	[ObservableProperty]
	private string _city;

	[ObservableProperty]
	private string _ntn;

	[ObservableProperty]
	private ErrorBag _businessErrors;

	[ObservableProperty]
	private ChoiceOption _rounding;

	[ObservableProperty]
	private NumberChoice _paperWidth;

	[ObservableProperty]
	private NumberChoice _charsPerLine;

	[ObservableProperty]
	private int _copies;

	[ObservableProperty]
	private int _feedLines;

	[ObservableProperty]
	private bool _autoPrint;

	[ObservableProperty]
	private bool _autoCut;

	[ObservableProperty]
	private bool _openDrawer;

	[ObservableProperty]
	private string _headerNote;

	[ObservableProperty]
	private string _footer;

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

	[ObservableProperty]
	[NotifyPropertyChangedFor("UsesUrdu")]
	private ChoiceOption _language;

	[ObservableProperty]
	[NotifyPropertyChangedFor("UsesUrdu")]
	private ChoiceOption _itemNames;

	[ObservableProperty]
	private ChoiceOption _fontSize;

	[ObservableProperty]
	private bool _showLogo;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HasLogo", "LogoCaption")]
	private ImageSource _logoPicture;

	private RgbImage _logoImage;
	private string _logoToSave;

	[ObservableProperty]
	private ErrorBag _receiptErrors;

	[ObservableProperty]
	private IReadOnlyList<RenderedLine> _preview;

	[ObservableProperty]
	private string _previewCaption;

	[ObservableProperty]
	private CounterDto _counter;

	[ObservableProperty]
	[NotifyPropertyChangedFor("FbrIsOnline")]
	private ChoiceOption _fbrConnection;

	[ObservableProperty]
	private bool _fbrEnabled;

	[ObservableProperty]
	private ChoiceOption _fbrEnvironment;

	[ObservableProperty]
	private string _fbrPosId;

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

	private DispatcherTimer _updatePoll;
	private int _updateSettingsVersion;

	[ObservableProperty]
	private bool _updateAutomatic;

	[ObservableProperty]
	private string _updateWindowStart;

	[ObservableProperty]
	private string _updateWindowEnd;

	[ObservableProperty]
	private ErrorBag _updateErrors;

	[ObservableProperty]
	private string _storeServerVersion;

	[ObservableProperty]
	private UpdateStatusDto _updates;

	private int _businessDayVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BusinessDayNote")]
	private ChoiceOption _cutoff;

	[ObservableProperty]
	private ErrorBag _businessDayErrors;

	private int _documentsVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("DocumentSample")]
	private ChoiceOption _documentLanguage;

	[ObservableProperty]
	[NotifyPropertyChangedFor("DocumentSample")]
	private ChoiceOption _documentDate;

	[ObservableProperty]
	[NotifyPropertyChangedFor("DocumentSample")]
	private ChoiceOption _documentGrouping;

	[ObservableProperty]
	private ErrorBag _documentErrors;

	private int _openingHoursVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("OpeningHoursNote")]
	private bool _hoursSet;

	[ObservableProperty]
	private ErrorBag _openingHoursErrors;

	private int _buyingVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BuyingNote")]
	private string _supplierCreditDays;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BuyingNote")]
	private ChoiceOption _supplierTender;

	[ObservableProperty]
	[NotifyPropertyChangedFor("LandedByValue", "BuyingNote")]
	private bool _landedByQuantity;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BuyingNote")]
	private bool _returnApproval;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ReturnLimitOff", "ReturnLimitWarn", "ReturnLimitBlock", "ReturnLimitOn", "BuyingNote")]
	private string _returnLimit;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BuyingNote")]
	private string _returnLimitDays;

	[ObservableProperty]
	private ErrorBag _buyingErrors;

	private int _purchaseNumbersVersion;
	private bool _fillingPurchaseNumbers;
	private CancellationTokenSource _purchasePreviewWait;

	[ObservableProperty]
	private string _purchasePattern;

	[ObservableProperty]
	private string _supplierReturnPattern;

	[ObservableProperty]
	private string _supplierPaymentPattern;

	[ObservableProperty]
	private NumberChoice _purchaseDigits;

	[ObservableProperty]
	private ChoiceOption _purchaseRestart;

	[ObservableProperty]
	private ErrorBag _purchaseNumberErrors;

	[ObservableProperty]
	private NextPurchaseNumbersDto _nextPurchaseNumbers;

	[ObservableProperty]
	private string _purchasePreviewNote;

	private int _transfersVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("TransfersNote")]
	private bool _transferSendApproval;

	[ObservableProperty]
	[NotifyPropertyChangedFor("TransferReceiveExact", "TransfersNote")]
	private bool _transferReceiveShort;

	[ObservableProperty]
	private ErrorBag _transferErrors;

	[ObservableProperty]
	[NotifyPropertyChangedFor("CrashSendingText", "CrashSendingTone", "CrashExplanation", "CrashLastSent", "HasCrashReports", "NoCrashReports")]
	private CrashReportsDto _crashReports;

	[ObservableProperty]
	private bool _crashSendEnabled;

	private int _securityVersion;

	[ObservableProperty]
	private NumberChoice _idleMinutes;

	[ObservableProperty]
	private NumberChoice _counterIdleMinutes;

	[ObservableProperty]
	private ErrorBag _securityErrors;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupSummary", "BackupTone", "BackupLabel")]
	private BackupStatusDto _backups;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ShowLastRestore", "LastRestoreText", "LastRestoreTone")]
	private RestoreStatusDto _lastRestore;

	private int _gatewaysVersion;
	private IReadOnlyList<GatewayProviderDto> _gatewayProviders;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ShowsGatewaySection")]
	private bool _hasGatewaySettings;

	[ObservableProperty]
	private ChoiceItem _simulatorBehaviour;

	[ObservableProperty]
	private string _simulatorDelay;

	[ObservableProperty]
	private string _simulatorMerchantId;

	[ObservableProperty]
	private string _simulatorSecretKey;

	[ObservableProperty]
	private bool _clearSimulatorCredentials;

	[ObservableProperty]
	private string _simulatorMerchantHint;

	[ObservableProperty]
	private string _simulatorKeyHint;

	[ObservableProperty]
	private string _gatewayLifetimeText;

	[ObservableProperty]
	private ErrorBag _gatewayErrors;

	[ObservableProperty]
	private string _gatewayTestResult;

	[ObservableProperty]
	private bool _gatewayTestOk;

	[ObservableProperty]
	private bool _relayOn;

	[ObservableProperty]
	private string _relayUrl;

	[ObservableProperty]
	private string _relaySecret;

	[ObservableProperty]
	private bool _clearRelaySecret;

	[ObservableProperty]
	private string _relaySecretHint;

	[ObservableProperty]
	private string _realMoneyConfirmation;

	private string _savedBehaviour;
	private int _savedDelay;
	private int _heldBillsVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HeldThisCounter", "HeldAnyCounter", "HeldBillsNote")]
	private string _heldSeenBy;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HeldNoLimit", "HeldBillsNote")]
	private bool _heldLimited;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HeldBillsNote")]
	private string _heldMax;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HeldNoteOptional", "HeldNoteRequired", "HeldBillsNote")]
	private string _heldNoteRule;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HeldKeep", "HeldSettle", "HeldDiscard", "HeldBillsNote")]
	private string _heldPolicy;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HeldBillsNote")]
	private string _heldHours;

	[ObservableProperty]
	private ErrorBag _heldBillErrors;

	[ObservableProperty]
	[NotifyPropertyChangedFor("InheritanceRows", "HasInheritance")]
	private SettingsInheritanceDto _inheritance;

	private int _khataVersion;
	private int _statementsVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("KhataBlock", "KhataWarn", "KhataApproval", "KhataNote")]
	private string _khataOverLimit;

	[ObservableProperty]
	[NotifyPropertyChangedFor("OverdueOff", "OverdueBlock", "OverdueWarn", "OverdueApproval", "OverdueOn", "KhataNote")]
	private string _khataOverdue;

	[ObservableProperty]
	[NotifyPropertyChangedFor("KhataNote")]
	private string _khataOverdueDays;

	[ObservableProperty]
	[NotifyPropertyChangedFor("AllocationOldest", "AllocationChoose", "KhataNote")]
	private string _khataAllocation;

	[ObservableProperty]
	private ErrorBag _khataErrors;

	[ObservableProperty]
	[NotifyPropertyChangedFor("StatementLines", "StatementPerBill", "StatementNote")]
	private string _statementDetail;

	[ObservableProperty]
	[NotifyPropertyChangedFor("StatementAll", "StatementUnpaid", "StatementNote")]
	private string _statementShow;

	[ObservableProperty]
	[NotifyPropertyChangedFor("StatementNote")]
	private bool _statementItems;

	[ObservableProperty]
	[NotifyPropertyChangedFor("StatementFooterError")]
	private string _statementFooter;

	[ObservableProperty]
	[NotifyPropertyChangedFor("StatementA4", "StatementReceipt", "StatementNote")]
	private string _statementPaper;

	[ObservableProperty]
	[NotifyPropertyChangedFor("StatementFooterError")]
	private ErrorBag _statementErrors;

	[ObservableProperty]
	private bool _canChangeExpenseCategories;

	public const double GroupHeaderHeight = 20d;
	public const double SectionRowHeight = 24d;
	public const double GroupSummaryHeight = 18d;
	public const double GroupGap = 2d;
	public const double MenuPadding = 18d;

	private IReadOnlyList<SettingsGroup> _groups;

	[ObservableProperty]
	private bool _menuFolded;

	private double _menuRoom;
	private int _presetVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("PresetShownText", "PresetHiddenText", "PresetDefaultsText", "PresetChanged")]
	private PresetChoice _chosenPreset;

	[ObservableProperty]
	[NotifyPropertyChangedFor("PresetShownText", "PresetHiddenText", "PresetChanged")]
	private bool _showAllFeatures;

	[ObservableProperty]
	[NotifyPropertyChangedFor("PresetCurrentText", "PresetChanged", "PresetCategoriesText")]
	private StorePresetDto _presetSaved;

	[ObservableProperty]
	private ErrorBag _presetErrors;

	private int _barcodeRulesVersion;
	private long _skuCount;

	[ObservableProperty]
	[NotifyPropertyChangedFor("NextSkuPreview", "BarcodeNote")]
	private string _skuPrefix;

	[ObservableProperty]
	[NotifyPropertyChangedFor("NextSkuPreview", "BarcodeNote")]
	private NumberChoice _skuDigits;

	[ObservableProperty]
	[NotifyPropertyChangedFor("OwnSku", "NextEanPreview", "BarcodeNote")]
	private bool _ownEan;

	[ObservableProperty]
	[NotifyPropertyChangedFor("NextEanPreview", "BarcodeNote")]
	private string _eanPrefix;

	[ObservableProperty]
	[NotifyPropertyChangedFor("AllowDuplicates", "BarcodeNote")]
	private bool _refuseDuplicates;

	[ObservableProperty]
	[NotifyPropertyChangedFor("NextSkuPreview", "NextEanPreview")]
	private string _skuNextNumber;

	[ObservableProperty]
	private ErrorBag _barcodeErrors;

	private int _itemDefaultsVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ItemDefaultsNote")]
	private string _defaultTaxRate;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ItemDefaultsNote")]
	private string _defaultReorder;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ItemDefaultsNote")]
	private string _defaultReorderLoose;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ItemDefaultsNote")]
	private string _defaultReorderQuantity;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ItemDefaultsNote")]
	private string _defaultReorderQuantityLoose;

	[ObservableProperty]
	private ErrorBag _itemDefaultErrors;

	private int _expiryVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("ExpiryAllow", "ExpiryWarn", "ExpiryApproval", "ExpiryBlock", "ExpiryNote")]
	private string _expiredSale;

	[ObservableProperty]
	private int _nearExpiryDaysShown;

	[ObservableProperty]
	private ErrorBag _expiryErrors;

	private int _quickAddVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("QuickAddOff", "QuickAddManagers", "QuickAddCashiers", "QuickAddNote")]
	private string _quickAddMode;

	[ObservableProperty]
	private ErrorBag _quickAddErrors;

	private int _taxPricesVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("PricesBeforeTax", "TaxPricesNote", "ItemDefaultsNote")]
	private bool _pricesIncludeTax;

	[ObservableProperty]
	private ErrorBag _taxPricesErrors;

	private int _signInVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private NumberChoice _passwordMinLength;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private bool _passwordLettersAndDigits;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private NumberChoice _passwordExpiry;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private NumberChoice _pinMinLength;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private bool _refuseObviousPins;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private NumberChoice _lockoutTries;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private NumberChoice _lockoutMinutes;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private NumberChoice _passwordHistory;

	[ObservableProperty]
	[NotifyPropertyChangedFor("SignInNote")]
	private NumberChoice _pinHistory;

	[ObservableProperty]
	private ErrorBag _signInErrors;

	private int _pcAccessVersion;

	[ObservableProperty]
	private ErrorBag _pcAccessErrors;

	private int _backupSettingsVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private bool _backupDaily;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private string _backupTime;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private string _backupTime2;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private string _backupTime3;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private string _backupTime4;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private bool _backupOnShiftClose;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private string _backupKeepCount;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private bool _backupKeepDaysOn;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BackupScheduleNote")]
	private string _backupKeepDays;

	[ObservableProperty]
	private string _backupCopyTo;

	[ObservableProperty]
	private NumberChoice _backupWarnAfter;

	[ObservableProperty]
	private ErrorBag _backupScheduleErrors;

	private double _backupEveryHours;
	private int _displayVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("UrduTill", "UrduEverywhere", "UrduOff")]
	private string _urduNames;

	private int _historyPage;

	[ObservableProperty]
	private ChoiceOption _historySection;

	[ObservableProperty]
	private bool _hasMoreHistory;

	[ObservableProperty]
	private string _historyCount;

	private bool _historyLoading;

	[ObservableProperty]
	private string _focusCard;

	[ObservableProperty]
	[NotifyPropertyChangedFor("HasSearch", "NoSearchResults")]
	private string _searchText;

	private int _paymentsVersion;
	private int _salesVersion;
	private int _cashVersion;
	private int _alertsVersion;

	[ObservableProperty]
	private ErrorBag _paymentErrors;

	[ObservableProperty]
	private string _maxDiscount;

	[ObservableProperty]
	private ErrorBag _salesErrors;

	private int _priceModeVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("PriceRetail", "PriceBoth", "PriceWholesale", "CounterChoicesEnabled", "PriceModeNote")]
	private string _priceMode;

	[ObservableProperty]
	[NotifyPropertyChangedFor("PriceModeNote")]
	private bool _wholesaleNeedsCustomer;

	[ObservableProperty]
	private ErrorBag _priceModeErrors;

	private int _walkInVersion;

	[ObservableProperty]
	[NotifyPropertyChangedFor("WalkInNote")]
	private string _walkInName;

	[ObservableProperty]
	[NotifyPropertyChangedFor("BuyerOff", "BuyerOptional", "BuyerRequired", "WalkInNote")]
	private string _buyerDetails;

	[ObservableProperty]
	[NotifyPropertyChangedFor("WalkInNote")]
	private string _buyerRequiredFrom;

	[ObservableProperty]
	[NotifyPropertyChangedFor("WalkInNote", "BuyerChoicesEnabled")]
	private bool _customerRequired;

	[ObservableProperty]
	private ErrorBag _walkInErrors;

	private int _billNumbersVersion;
	private BillNumberSettingsDto _savedBillNumbers;
	private CancellationTokenSource _billPreviewWait;
	private bool _fillingBillNumbers;

	[ObservableProperty]
	private string _billPattern;

	[ObservableProperty]
	private string _returnPattern;

	[ObservableProperty]
	private NumberChoice _billDigits;

	[ObservableProperty]
	[NotifyPropertyChangedFor("NumberPerCounter")]
	private bool _numberAcrossShop;

	[ObservableProperty]
	private ChoiceOption _billRestart;

	[ObservableProperty]
	private ErrorBag _billNumberErrors;

	[ObservableProperty]
	private string _billPreviewNote;

	[ObservableProperty]
	private string _billRestartNote;

	[ObservableProperty]
	private string _openingFloatDefault;

	[ObservableProperty]
	private bool _blindClose;

	[ObservableProperty]
	private bool _countByNotes;

	[ObservableProperty]
	[NotifyPropertyChangedFor("TransferApprovalNote")]
	private bool _transferApproval;

	[ObservableProperty]
	[NotifyPropertyChangedFor("TransferApprovalNote")]
	private string _transferApprovalFrom;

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

	[ObservableProperty]
	private NumberChoice _uiScale;
}
