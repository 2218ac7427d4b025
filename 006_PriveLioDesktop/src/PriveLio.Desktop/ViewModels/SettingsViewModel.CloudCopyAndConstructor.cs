using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The settings screen: the sections this person may change, and the one picked.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    // Backups: the backup settings as they sit saved now, so the cloud copy
    // switch can send them back changed without losing what was set before. None until
    // the backup settings are known.
    private SaveBackupSettingsRequest? SavedBackupRequest()
    {
        BackupSettingsDto? saved = Backups?.Schedule ?? _session.Store.BackupSchedule;
        return saved is null ? null : new SaveBackupSettingsRequest(
            saved.DailyAt,
            saved.OnShiftClose,
            saved.KeepCount,
            saved.KeepDays,
            saved.CopyTo,
            saved.WarnAfterDays,
            saved.Version,
            saved.AllTimes.ToList());
    }

    // The cloud copy numbers as the server will accept them: a whole number in its
    // range in each box, else an error under the right box.
    public (int Keep, int Days, ErrorBag Errors) CloudKeepTyped()
    {
        Dictionary<string, string> errors = new();

        bool keepTyped = int.TryParse(CloudKeepCount, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int keep);
        if (!keepTyped || keep is < 1 or > 30)
        {
            errors["cloudKeepCount"] = "Keep 1 to 30 copies.";
        }

        int days = 0;
        if (CloudKeepDaysOn)
        {
            bool daysTyped = int.TryParse(CloudKeepDays, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out days);
            if (!daysTyped || days is < 1 or > 365)
            {
                errors["cloudKeepDays"] = "Enter 1 to 365 days.";
            }
        }

        return (keep, CloudKeepDaysOn ? days : 0, errors.Count == 0 ? ErrorBag.Empty : new ErrorBag(errors));
    }

    // Switches the cloud copy and its ways of being kept, together: `on` is the new
    // switch; `kept` is for the keeping only and fills in when the switch turns on.
    private async Task SaveCloudCopyAsync(bool? on, bool? kept, string success)
    {
        (int keep, int days, ErrorBag errors) = CloudKeepTyped();
        CloudCopyErrors = errors;
        if (errors != ErrorBag.Empty || SavedBackupRequest() is not { } request)
        {
            return;
        }

        await SaveSectionAsync(
            "Backups",
            () => _api.SaveBackupSettingsAsync(request with
            {
                CloudCopy = on,
                CloudKeepCount = keep,
                CloudKeepDays = days,
                CloudCopyPasswordKept = kept,
            }),
            bag => CloudCopyErrors = bag,
            _api.BackupSettingsAsync,
            FillBackupSchedule,
            _ => success);

        // The backup list carries the copies now and the read-back failure now.
        await RunAsync(async () =>
        {
            BackupStatusDto? status = await _api.BackupsAsync();
            Backups = status;
        });
    }

    [RelayCommand]
    private async Task SwitchCloudCopyOnAsync()
    {
        CloudCopyDialogViewModel dialog = new(Backups);
        if (await Shell.ShowDialogAsync(dialog))
        {
            await SaveCloudCopyAsync(
                true,
                true,
                "Copy to PriveLio Cloud is on: the last backup goes now, and each new one after it is made.");
        }
    }

    [RelayCommand]
    private async Task SwitchCloudCopyOffAsync()
    {
        ConfirmDialogViewModel confirm = new(
            "Stop copying backups to PriveLio Cloud?",
            "New backups stay on this PC (and in the second folder). The copies already "
            + "on PriveLio Cloud stay there until its retention removes them.",
            confirmText: "Stop copying");
        if (await Shell.ShowDialogAsync(confirm))
        {
            await SaveCloudCopyAsync(
                false,
                null,
                "Copy to PriveLio Cloud is off: new backups stay on this PC.");
        }
    }

    [RelayCommand]
    private Task SaveCloudKeepAsync() =>
        SaveCloudCopyAsync(null, null, "Saved: PriveLio Cloud keeps that many copies of this branch's backups.");

    // The copies on PriveLio Cloud, read back now.
    [RelayCommand]
    private async Task LoadCloudCopiesAsync()
    {
        CloudBackupListDto? list = null;
        if (await RunAsync(async () => list = await _api.CloudBackupsAsync()) && list is not null)
        {
            CloudCopies.Clear();
            foreach (CloudBackupCopyDto copy in list.Copies)
            {
                CloudCopies.Add(new CloudCopyRow(copy));
            }

            CloudCopiesProblem = list.Problem
                ?? (list.Copies.Count == 0 ? "No copies on PriveLio Cloud yet." : null);
            CloudCopiesLoaded = true;
        }
    }

    // Downloads one copy onto this PC and checks it; a copy already on this PC is only
    // said to be there.
    [RelayCommand]
    private async Task DownloadCloudCopyAsync(CloudCopyRow? row)
    {
        if (row is null)
        {
            return;
        }

        BackupFileDto? result = null;
        if (await RunAsync(async () => result = await _api.DownloadCloudBackupAsync(row.Copy.Id))
            && result is not null)
        {
            Shell.Notify(
                row.Copy.OnThisPc
                    ? $"{result.Name} is already on this PC."
                    : $"Downloaded {result.Name} into the backups folder and checked it.",
                ToastKind.Success,
                "Restore a backup… lists it with the store's backups; you need the "
                + "backup password it was made with.");
            await RunAsync(async () =>
            {
                BackupStatusDto? status = await _api.BackupsAsync();
                Backups = status;
            });
            await LoadCloudCopiesAsync();
        }
    }

    [RelayCommand]
    private async Task RetryCloudCopyAsync()
    {
        // The server tries the copy again at once.
        if (await RunAsync(_api.RetryCloudCopyAsync))
        {
            Shell.Notify("The copy to PriveLio Cloud is tried again now.", ToastKind.Info, null);
            await RunAsync(async () => Backups = await _api.BackupsAsync());
        }
    }

    public SettingsViewModel(
        ShellViewModel shell,
        StoreApi api,
        Session session,
        TerminalSettings terminal,
        CrashReporter crashes,
        TillScale scale,
        PrinterAccess? printers = null)
        : base(shell)
    {
        _api = api;
        _session = session;
        _terminal = terminal;
        _crashes = crashes;

        // Money accounts.
        MoneyAccountRows = new ObservableCollection<MoneyAccountRow>();

        // Customer groups.
        CustomerGroupRows = new ObservableCollection<CustomerGroupRow>();

        // Late charges on customer credit, and the SMS reminders.
        _lateChargeAfterDays = "30";
        _lateChargeKind = "percent";
        _lateChargeValue = string.Empty;
        _lateChargeEveryDays = "30";
        _lateChargeCap = string.Empty;
        _lateChargeErrors = ErrorBag.Empty;
        _smsApiKey = string.Empty;
        _smsSender = string.Empty;
        _smsTemplate = string.Empty;
        _smsNameVariable = string.Empty;
        _smsAmountVariable = string.Empty;
        _smsShopVariable = string.Empty;
        _smsDaysVariable = string.Empty;
        _smsMinDays = "1";
        _smsTestNumber = string.Empty;
        _smsErrors = ErrorBag.Empty;
        _smsStateText = "Not set up";
        _smsStateTone = "muted";

        // Per till rules.
        PeopleWithPcRules = new ObservableCollection<PersonPcSummaryRow>();
        StaffForPcRules = new ObservableCollection<StaffSummaryDto>();

        // Backups: the cloud copy settings, and the copies on the cloud.
        _cloudKeepCount = "7";
        _cloudKeepDays = "30";
        _cloudCopyErrors = ErrorBag.Empty;
        CloudCopies = new ObservableCollection<CloudCopyRow>();

        _loading = true;

        // Who this business is, for a sale's print (SA15B).
        _businessName = string.Empty;
        _shopName = string.Empty;
        _legalName = string.Empty;
        _phone = string.Empty;
        _email = string.Empty;
        _address = string.Empty;
        _city = string.Empty;
        _ntn = string.Empty;
        _businessErrors = ErrorBag.Empty;

        // What the choices mean, in plain words.
        PaperWidths =
        [
            new NumberChoice(80, "80 mm thermal"),
            new NumberChoice(58, "58 mm thermal"),
            new NumberChoice(76, "76 mm (dot-matrix)"),
        ];

        // Characters per line: automatic, or one of the usual widths.
        CharsChoices =
        [
            new NumberChoice(0, "Automatic (from the paper)"),
            new NumberChoice(32, "32 (58 mm)"),
            new NumberChoice(40, "40 (76 mm)"),
            new NumberChoice(42, "42 (some 80 mm printers)"),
            new NumberChoice(48, "48 (80 mm)"),
        ];
        CopyChoices = [1, 2, 3];
        FeedChoices = [.. Enumerable.Range(0, 11)];
        RoundingChoices =
        [
            new ChoiceOption("none", "No rounding"),
            new ChoiceOption("1", "To the nearest rupee"),
            new ChoiceOption("5", "To the nearest Rs 5"),
            new ChoiceOption("10", "To the nearest Rs 10"),
        ];

        // Until these load, the controls hold the shop's built-in defaults.
        _copies = 1;
        _feedLines = 4;
        _autoPrint = true;
        _autoCut = true;
        _openDrawer = true;
        _headerNote = string.Empty;
        _footer = string.Empty;
        _showCashier = true;
        _showCustomer = true;
        _showSavings = true;
        _showBarcode = true;
        _returnPolicy = string.Empty;
        LanguageChoices =
        [
            new ChoiceOption("en", "English"),
            new ChoiceOption("ur", "Urdu (اردو)"),
            new ChoiceOption("both", "English and Urdu"),
        ];
        ItemNameChoices =
        [
            new ChoiceOption("english", "The English name"),
            new ChoiceOption("urdu", "The Urdu name, where the item has one"),
            new ChoiceOption("both", "Both names"),
        ];
        FontSizeChoices =
        [
            new ChoiceOption("normal", "Normal"),
            new ChoiceOption("large", "Large (taller text)"),
        ];
        _receiptErrors = ErrorBag.Empty;
        _preview = [];
        _previewCaption = string.Empty;

        // FBR.
        _fbrPosId = string.Empty;
        _fbrToken = string.Empty;
        _fbrTokenHint = "Paste the token FBR gave for this POS";
        _fbrNtn = string.Empty;
        _fbrStrn = string.Empty;
        _fbrPct = string.Empty;
        _fbrExplanation = string.Empty;
        _fbrErrors = ErrorBag.Empty;
        FbrConnections =
        [
            new ChoiceOption("online", "FBR's online API (needs the access token)"),
            new ChoiceOption("fiscal_component", "FBR Fiscal Component on this PC"),
        ];
        FbrEnvironments =
        [
            new ChoiceOption("sandbox", "Sandbox (testing)"),
            new ChoiceOption("production", "Production (live)"),
        ];

        // The update window: the default one until the saved settings arrive.
        _updateWindowStart = UpdateSettingsDto.Default.WindowStart;
        _updateWindowEnd = UpdateSettingsDto.Default.WindowEnd;
        _updateErrors = ErrorBag.Empty;

        // What the shop server is running, until it is read.
        _storeServerVersion = "…";

        // When the business day ends: midnight, or an hour up to 06:00 for a shop that
        // closes late. The midnight choice is written in words rather than as 00:00.
        List<ChoiceOption> cutoffOptions =
        [
            new ChoiceOption("00:00", "Midnight (as before)"),
        ];
        cutoffOptions.AddRange(Enumerable.Range(1, 6)
            .Select(h => new ChoiceOption($"{h:00}:00", $"{h:00}:00 at night")));
        CutoffChoices = cutoffOptions;
        _businessDayErrors = ErrorBag.Empty;
        DocumentLanguageChoices =
        [
            new ChoiceOption("en", "English"),
            new ChoiceOption("ur", "Urdu (اردو)"),
            new ChoiceOption("both", "English and Urdu"),
        ];
        DocumentDateChoices =
        [
            new ChoiceOption("dd-MM-yyyy", "26-09-2026"),
            new ChoiceOption("dd MMM yyyy", "26 Sep 2026"),
        ];
        DocumentGroupingChoices =
        [
            new ChoiceOption("western", "1,234,567.00"),
            new ChoiceOption("south_asian", "12,34,567.00 (lakhs and crores)"),
        ];
        _documentErrors = ErrorBag.Empty;

        OpeningDays = new ObservableCollection<OpeningDayRow>();
        _openingHoursErrors = ErrorBag.Empty;

        // What a supplier dialog offers when nothing is remembered yet.
        SupplierTenderChoices =
        [
            new ChoiceOption(string.Empty, "As the dialog starts (cash)"),
            new ChoiceOption("cash", "Cash"),
            new ChoiceOption("bank_transfer", "Bank transfer"),
            new ChoiceOption("card", "Card"),
            new ChoiceOption("easy_paisa", "EasyPaisa"),
            new ChoiceOption("jazz_cash", "JazzCash"),
        ];
        _supplierCreditDays = string.Empty;

        // Within how long a sale may be taken back (SA30A), and the numbers your
        // buying is given.
        _returnLimit = "off";
        _returnLimitDays = "30";
        _buyingErrors = ErrorBag.Empty;
        _purchasePattern = "{branch}-P{seq}";
        _supplierReturnPattern = "{branch}-PR{seq}";
        _supplierPaymentPattern = "{branch}-PV{seq}";
        _purchaseNumberErrors = ErrorBag.Empty;

        // Stock transfers: replaced by the shop's own answers once the shop is read.
        _transferReceiveShort = true;
        _transferErrors = ErrorBag.Empty;

        // Whether failure reports are sent; the shop's own answer replaces this once
        // the shop is read.
        _crashSendEnabled = true;

        // The saved PC codes start empty.
        PcRows = new ObservableCollection<PcAccessRow>();
        _pcAccessErrors = ErrorBag.Empty;

        CrashRows = new ObservableCollection<CrashReportRow>();

        // What you may leave a till unused for before it signs out, in plain words.
        // The list is the server's one, so an offer and the check on it cannot differ.
        IdleChoices = [.. SecuritySettingsDto.Choices.Select(m => new NumberChoice(m, IdleLimit.Words(m)))];
        _securityErrors = ErrorBag.Empty;

        // Backups (SC05B): empty until they are read.
        BackupFiles = new ObservableCollection<BackupFileDto>();

        // Payment gateways (SC05C): empty until they are read.
        _gatewayProviders = Array.Empty<GatewayProviderDto>();
        GatewayRows = new ObservableCollection<GatewayProviderRow>();

        // The payment simulator: how it answers, and its test merchant details.
        SimulatorBehaviourOptions = PriveLio.Contracts.V1.SimulatorBehaviours.All
            .Select(b => new ChoiceItem(b, PriveLio.Contracts.V1.SimulatorBehaviours.Label(b)))
            .ToList();
        _simulatorDelay = "4";
        _simulatorMerchantId = string.Empty;
        _simulatorSecretKey = string.Empty;
        _simulatorMerchantHint = "Test merchant ID (optional)";
        _simulatorKeyHint = "Test key (optional)";
        _gatewayErrors = ErrorBag.Empty;

        // The webhook relay: its address and secret, empty until the shop is read.
        _relayUrl = string.Empty;
        _relaySecret = string.Empty;
        _relaySecretHint = "Webhook secret from PriveLio Cloud";

        // The shop's JazzCash accounts. Empty until the shop is read.
        JazzCashRows = new ObservableCollection<JazzCashSetupRow>();

        _realMoneyConfirmation = string.Empty;

        // What the simulator is believed to be set to, until the server has been asked.
        _savedBehaviour = "approve";
        _savedDelay = 4;

        // Held bills: the shop's rules, until the shop is read.
        _heldSeenBy = "this_counter";
        _heldMax = "5";
        _heldNoteRule = "optional";
        _heldPolicy = "keep";
        _heldHours = "24";
        _heldBillErrors = ErrorBag.Empty;

        // What this branch takes from the business, and the customer credit rules.
        _inheritance = SettingsInheritanceDto.None;
        _khataOverLimit = "block";
        _khataOverdue = "off";
        _khataOverdueDays = "30";
        _khataAllocation = "oldest_first";
        _khataErrors = ErrorBag.Empty;

        // The printed statement's detail, contents and paper (P42A).
        _statementDetail = "lines";
        _statementShow = "all";
        _statementFooter = string.Empty;
        _statementPaper = "a4";
        _statementErrors = ErrorBag.Empty;

        ExpenseCategoryRows = new ObservableCollection<ExpenseCategoryRow>();
        _menuRoom = double.PositiveInfinity;
        _presetErrors = ErrorBag.Empty;

        // Barcodes (SC07C): defaults until the saved answers arrive.
        _skuCount = 1;
        SkuDigitChoices = [.. Enumerable.Range(4, 5)
            .Select(d => new NumberChoice(d, $"{d} digits"))];
        EanPrefixChoices = BarcodeRulesDto.OwnBarcodePrefixes;
        _skuPrefix = "IT";
        _eanPrefix = "20";
        _skuNextNumber = "1";
        _barcodeErrors = ErrorBag.Empty;

        _defaultTaxRate = "0";
        _defaultReorder = string.Empty;
        _defaultReorderLoose = string.Empty;
        _defaultReorderQuantity = string.Empty;
        _defaultReorderQuantityLoose = string.Empty;
        _itemDefaultErrors = ErrorBag.Empty;

        // What is done with an item that has gone past its use-by date (SC14C,
        // P51A), and how far ahead its date is watched. The shop's own answers
        // replace these once the shop is read.
        _expiredSale = "allow";
        _nearExpiryDaysShown = 30;
        _expiryErrors = ErrorBag.Empty;

        _quickAddMode = "off";
        _quickAddErrors = ErrorBag.Empty;

        _taxPricesErrors = ErrorBag.Empty;

        PasswordLengthChoices =
        [
            new NumberChoice(8, "8 characters (as before)"),
            new NumberChoice(10, "10 characters"),
            new NumberChoice(12, "12 characters"),
            new NumberChoice(14, "14 characters"),
            new NumberChoice(16, "16 characters"),
        ];
        PasswordExpiryChoices =
        [
            new NumberChoice(0, "Never (as before)"),
            .. SignInPolicyDto.ExpiryChoices.Select(d => new NumberChoice(d, d == 365 ? "After a year" : $"After {d} days")),
        ];
        PinLengthChoices =
        [
            new NumberChoice(4, "4 to 6 digits (as before)"),
            new NumberChoice(5, "5 or 6 digits"),
            new NumberChoice(6, "6 digits"),
        ];
        LockoutTriesChoices =
        [
            .. Enumerable.Range(3, 8)
                .Select(n => new NumberChoice(n, n == 5 ? "5 wrong tries (as before)" : $"{n} wrong tries")),
        ];
        LockoutMinutesChoices =
        [
            .. SignInPolicyDto.LockoutMinuteChoices.Select(m => new NumberChoice(m, m switch
            {
                5 => "5 minutes (as before)",
                60 => "1 hour",
                1 => "1 minute",
                _ => $"{m} minutes",
            })),
        ];
        PasswordHistoryChoices = HistoryChoices("password");
        PinHistoryChoices = HistoryChoices("PIN");
        _refuseObviousPins = true;
        _signInErrors = ErrorBag.Empty;

        // What the backups screen's warn-after drop-down offers, in days.
        BackupWarnChoices =
        [
            new NumberChoice(1, "1 day"),
            new NumberChoice(2, "2 days (as before)"),
            new NumberChoice(3, "3 days"),
            new NumberChoice(5, "5 days"),
            new NumberChoice(7, "a week"),
            new NumberChoice(14, "2 weeks"),
            new NumberChoice(30, "30 days"),
        ];

        // The schedule. Defaults until the saved settings arrive.
        _backupTime = "21:00";
        _backupTime2 = string.Empty;
        _backupTime3 = string.Empty;
        _backupTime4 = string.Empty;
        _backupKeepCount = "14";
        _backupKeepDays = "30";
        _backupCopyTo = string.Empty;
        _backupScheduleErrors = ErrorBag.Empty;

        _backupEveryHours = SectionRowHeight;
        _urduNames = "till";
        HistoryItems = new ObservableCollection<SettingsHistoryRow>();

        // The sections a history can be narrowed to.
        HistorySections =
        [
            new ChoiceOption(string.Empty, "Every section"),
        ];
        _historyCount = string.Empty;

        _searchText = string.Empty;
        SearchResults = new ObservableCollection<SettingsSearchResult>();
        TenderRules = new ObservableCollection<TenderSettingRow>();
        _paymentErrors = ErrorBag.Empty;
        _maxDiscount = "10";
        _salesErrors = ErrorBag.Empty;

        // What a sale's value is taken from, until the server has been asked (P65C).
        _priceMode = "retail";
        _priceModeErrors = ErrorBag.Empty;
        CounterPrices = new ObservableCollection<CounterPriceRow>();

        // Walk-in defaults until the real values arrive over the wire.
        _walkInName = "Walk-in customer";
        _buyerDetails = "off";
        _buyerRequiredFrom = string.Empty;
        _walkInErrors = ErrorBag.Empty;

        _savedBillNumbers = BillNumberSettingsDto.Default;

        DigitChoices = [.. Enumerable.Range(4, 5)
            .Select(d => new NumberChoice(d, $"{d} digits ({1.ToString("D" + d, System.Globalization.CultureInfo.InvariantCulture)})"))];
        RestartChoices =
        [
            new ChoiceOption("never", "Never: the count goes on"),
            new ChoiceOption("yearly", "Every year, on 1 January"),
            new ChoiceOption("monthly", "Every month, on the 1st"),
        ];
        _billPattern = "{branch}-{counter}-S{seq}";
        _returnPattern = "{branch}-{counter}-R{seq}";
        _billNumberErrors = ErrorBag.Empty;
        BillPreview = new ObservableCollection<BillNumberPreviewRow>();

        // Cash (SC10C): defaults until the saved settings arrive.
        _openingFloatDefault = string.Empty;
        _blindClose = true;
        _countByNotes = true;
        _transferApprovalFrom = "50000";
        _cashErrors = ErrorBag.Empty;

        // Alerts (SC15D): every watch starts on.
        _alertLowStock = true;
        _alertNearExpiry = true;
        _nearExpiryDays = "30";
        _alertOverCreditLimit = true;
        _alertErrors = ErrorBag.Empty;

        // This till's own screen size, from the sizes on offer.
        ScaleChoices = [.. Appearance.Scales.Select(p => new NumberChoice(p, Appearance.Describe(p)))];

        // The sections this person sees: someone who may configure the store gets the
        // whole menu; anyone else the first sections, the labels and the appearance,
        // and the history when they may view it.
        IEnumerable<SettingsSection> shownSections;
        if (!session.Can("store.configure"))
        {
            shownSections =
            [
                .. AllSections.Take(3),
                LabelsSection,
                .. AllSections.Skip(3),
                AppearanceSection,
                .. (session.Can("audit.view") ? new[] { HistoryMenuSection } : Array.Empty<SettingsSection>()),
            ];
        }
        else
        {
            shownSections =
            [
                AllSections[0],
                PresetSection,
                ProductsSection,
                BuyingSection,
                AllSections[1],
                PaymentsSection,
                MoneyAccountsSection,
                SalesSection,
                CashSection,
                AlertsSection,
                AllSections[2],
                LabelsSection,
                new SettingsSection("scales", "Scales", "bi-speedometer", "This PC's scale, label layouts"),
                .. AllSections.Skip(3),
                AppearanceSection,
                PcAccessSection,
                HistoryMenuSection,
            ];
        }

        Sections = InMenuOrder(shownSections);

        _uiScale = ScaleChoices.First(c => c.Value == Appearance.Normalize(terminal.UiScalePercent));

        // This PC's scale: it notifies while this section is on screen, and can send
        // the person to the printer section.
        Scales = new ScaleSettingsViewModel(
            api,
            terminal,
            scale,
            (message, kind, detail) => Shell.Notify(message, kind, detail),
            () => Shell.Page == this && Shell.Main.Screen == Shell && IsScales,
            () => Section = Sections.First(s => s.Key == "printer"),
            Shell.ShowDialogAsync);

        _section = session.Can("store.configure") ? Sections[0] : AllSections[2];
        _counter = session.Counter;

        // The on-screen values, from the shop's saved settings.
        FillFromStore(session.Store);

        // This till's own printers. The receipt they print is the shop's saved one
        // until the form has its paper width and characters per line, then the form's.
        Printers = new(
            terminal,
            () => PaperWidth is null || CharsPerLine is null ? session.ShopReceipt : FormReceipt(),
            // What a printed label draws from: the layouts being edited, else the shop's
            // saved ones, else the default.
            () => Labels?.Current
                ?? session.Store.Labels
                ?? LabelSettingsDto.Default,
            (message, kind, detail) => Shell.Notify(message, kind, detail),
            printers,
            // The shop's own logo, as last read.
            () => _logoImage,
            // The shop name on the labels screen.
            () => Labels?.ShopName);

        // The shop's own label layouts, previewed and printed through `Printers`.
        Labels = new(api, session, Printers,
            (message, kind, detail) => Shell.Notify(message, kind, detail),
            Shell.ShowDialogAsync);

        // The label layouts are known now, so `Printers` looks at them again.
        Printers.LayoutsChanged();

        _loading = false;

        RefreshPreview();
    }

    /// <summary>This till's own printers and receipt copies.</summary>
    public PrinterSettingsViewModel Printers { get; }

    /// <summary>The shop's own label layouts, on the Labels screen.</summary>
    public LabelSettingsViewModel Labels { get; }

    /// <summary>True while the Labels section is the one on screen.</summary>
    public bool IsLabels => Section.Key == "labels";

    public override string Title => "Settings";

    public void FillCash(CashSettingsDto cash)
    {
        OpeningFloatDefault = cash.OpeningFloatDefault is { } usual ? Parse.Money(usual) : string.Empty;
        BlindClose = cash.BlindClose;
        CountByNotes = cash.CountByDenomination;
        TransferApproval = cash.TransferApprovalFrom is not null;
        TransferApprovalFrom = cash.TransferApprovalFrom is { } from ? Parse.Money(from) : string.Empty;
        _cashVersion = cash.Version;
        CashErrors = ErrorBag.Empty;
    }

    public void FillHeldBills(HeldBillSettingsDto held)
    {
        HeldSeenBy = held.SeenBy;
        HeldLimited = held.MaxPerCounter is not null;
        HeldMax = held.MaxPerCounter?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        HeldNoteRule = held.Note;
        HeldPolicy = held.Policy;
        HeldHours = held.DiscardAfterHours?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "24";
        _heldBillsVersion = held.Version;
        HeldBillErrors = ErrorBag.Empty;
    }

    public void FillBackupSchedule(BackupSettingsDto schedule)
    {
        var times = schedule.AllTimes;
        BackupDaily = times.Count > 0;
        BackupTime = times.ElementAtOrDefault(0) ?? "02:00";
        BackupTime2 = times.ElementAtOrDefault(1) ?? string.Empty;
        BackupTime3 = times.ElementAtOrDefault(2) ?? string.Empty;
        BackupTime4 = times.ElementAtOrDefault(3) ?? string.Empty;
        BackupOnShiftClose = schedule.OnShiftClose;
        BackupKeepCount = schedule.KeepCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        BackupKeepDaysOn = schedule.KeepDays is not null;
        BackupKeepDays = schedule.KeepDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "30";
        BackupCopyTo = schedule.CopyTo ?? string.Empty;
        BackupWarnAfter = BackupWarnChoices.FirstOrDefault(c => c.Value == schedule.WarnAfterDays) ?? BackupWarnChoices[0];
        _backupEveryHours = schedule.EveryHours;
        CloudCopyOn = schedule.CloudCopy;
        CloudKeepCount = schedule.CloudKeepCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CloudKeepDaysOn = schedule.CloudKeepDays is not null;
        CloudKeepDays = schedule.CloudKeepDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "30";
        _backupSettingsVersion = schedule.Version;
        BackupScheduleErrors = ErrorBag.Empty;
    }
}
