/*
 * Backs the settings page's cards for backups, item-name display, settings history, settings
 * search, payments, sales discounts and retail/wholesale pricing. Each save command builds a
 * request that carries the version the form last loaded and hands it to SaveSectionAsync. With it
 * go an error sink, a reload call, a fill method and a builder for the success message. The Fill
 * methods copy server DTOs into bound properties and record each section's version for the next
 * save. The backup status texts, tones and labels are computed from Backups, and ShowBackupStatus
 * announces them together when that status changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using Microsoft.Win32;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    // Backups.
    [RelayCommand]
    private async Task SaveBackupScheduleAsync()
    {
        // BackupScheduleRequest returns either a request or validation errors. When the request is
        // null, the errors go straight to the card and nothing is sent.
        var (request, errors) = BackupScheduleRequest();
        if (request is null) { BackupScheduleErrors = errors; return; }
        // Arguments in order: the section name, the save call, where server errors go, how to
        // reload, how to refill the form, and the message built from the saved result. For
        // example, Summary "Daily at 9 PM" with CopyTo "E:\Backups" gives "Saved: daily at 9 pm,
        // copied to E:\Backups."
        await SaveSectionAsync("Backups", () => _api.SaveBackupSettingsAsync(request),
            bag => BackupScheduleErrors = bag, _api.BackupSettingsAsync, FillBackupSchedule,
            saved => $"Saved: {saved.Summary.ToLowerInvariant()}{(saved.CopyTo is { } a ? $", copied to {a}." : ".")}");
        // The page also shows the last backup, which has moved on.
        await RunAsync(async () => Backups = await _api.BackupsAsync());
    }

    [RelayCommand]
    private void ChooseBackupFolder()
    {
        // Without StoreServerIsHere the command returns quietly and BackupCopyTo stays as it is.
        if (!StoreServerIsHere) return;
        var dialog = new OpenFolderDialog { Title = "Choose the folder for the second copy (a USB drive or another disk)" };
        // ShowDialog returns a nullable bool, and only an explicit true sets the folder.
        // Cancelling or closing the dialog changes nothing.
        if (dialog.ShowDialog() == true) BackupCopyTo = dialog.FolderName;
    }

    public string BackupLastText
    {
        get
        {
            // A null Backups and a null Last both give the "no backup" text.
            if (Backups?.Last is not { } last) return "No successful backup yet.";
            // The UTC time is converted to this PC's time zone and shown as day-month-year with a
            // 12-hour clock.
            var when = $"Last successful backup {last.AtUtc.ToLocalTime():dd-MM-yyyy h:mm tt}";
            // When Bytes is null the size part is left out entirely, comma included.
            var size = last.Bytes is { } bytes ? ", " + Size(bytes) : string.Empty;
            // Verified has three states. True shows the server's note or a default, false appends
            // the note (nothing if the note is null), and null marks a backup that predates
            // checking.
            var check = last.Verified switch
            {
                true => last.VerifyNote ?? "Read back and found sound.",
                false => "Did not read back correctly: " + last.VerifyNote,
                null => "Not checked (made before backups were checked).",
            };
            // Example: 2,621,440 bytes, Verified true and no note give "…, 2.5 MB. Read back and
            // found sound."
            return when + size + ". " + check;
        }
    }

    /// <summary>
    /// Arms are tried top to bottom, so Overdue outranks a failed check. A null Last does not match
    /// Last.Verified, so a backup list with no Last that is not overdue falls through to "success".
    /// </summary>
    public string BackupLastTone => Backups switch
    {
        null => "muted",
        { Overdue: true } => "danger",
        { Last.Verified: false } => "danger",
        _ => "success",
    };

    /// <summary>
    /// Order matters here. An overdue status with no Last reads "No backup yet" before the general
    /// "Overdue" arm. A verified backup that is not overdue reads "Checked", and everything else,
    /// null Backups included, reads "Last backup".
    /// </summary>
    public string BackupLastLabel => Backups switch
    {
        { Overdue: true, Last: null } => "No backup yet",
        { Overdue: true } => "Overdue",
        { Last.Verified: true } => "Checked",
        _ => "Last backup",
    };

    public string SecondCopyText
    {
        get
        {
            if (Backups?.SecondCopy is not { } copy) return string.Empty;
            // The copy time shows only when one is recorded and the State is not "none".
            var copied = copy.LastCopiedAtUtc is { } at && copy.State != "none"
                ? $" Last copied there {at.ToLocalTime():dd-MM-yyyy h:mm tt}."
                : string.Empty;
            // For a missing or unwritable folder, a fixed sentence replaces the raw error. Any
            // other state with an error appends LastError itself.
            var error = string.IsNullOrEmpty(copy.LastError)
                ? string.Empty
                : copy.State is "missing" or "not_writable"
                    ? " The last backup is kept on this PC only: it could not be copied there."
                    : " The last backup: " + copy.LastError;
            return copy.Message + copied + error;
        }
    }

    /// <summary>
    /// "ok" counts as a warning rather than success while an error is recorded. A null Backups,
    /// SecondCopy or State falls to "muted".
    /// </summary>
    public string SecondCopyTone => Backups?.SecondCopy?.State switch
    {
        "ok" => Backups.SecondCopy.LastError == null ? "success" : "warning",
        "missing" or "not_writable" => "danger",
        _ => "muted",
    };

    /// <summary>
    /// Any other state, including "none" and null, reads "No second copy".
    /// </summary>
    public string SecondCopyLabel => Backups?.SecondCopy?.State switch
    {
        "ok" => "Second copy",
        "missing" => "Second folder missing",
        "not_writable" => "Cannot write there",
        _ => "No second copy",
    };

    public string NextBackupText
    {
        get
        {
            if (Backups?.NextDueUtc is not { } due) return string.Empty;
            // The comparison is in UTC, so a due time now or in the past reads "due now". Only
            // future times are converted to local time for display.
            return due <= DateTime.UtcNow
                ? "The next automatic backup is due now: the store PC takes it within half an hour."
                : $"Next automatic backup: {due.ToLocalTime():dd-MM-yyyy h:mm tt}.";
        }
    }

    /// <summary>
    /// Below 1 MiB, sizes are whole kilobytes from integer division with a floor of 1, so 500 bytes
    /// shows "1 KB". From 1 MiB up, sizes show one decimal in the current culture, so 5,500,000
    /// bytes shows "5.2 MB".
    /// </summary>
    internal static string Size(long bytes) => bytes < 1024L * 1024L
        ? $"{Math.Max(1L, bytes / 1024L)} KB"
        : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>
    /// The backup texts, tones and labels are computed from Backups, so each is re-announced here
    /// so that bindings read them again. The schedule form is refilled only when the server's
    /// schedule version differs from _backupSettingsVersion.
    /// </summary>
    private void ShowBackupStatus(BackupStatusDto? value)
    {
        foreach (var n in new[] { nameof(BackupLastText), nameof(BackupLastTone), nameof(BackupLastLabel), nameof(SecondCopyText), nameof(SecondCopyTone), nameof(SecondCopyLabel), nameof(NextBackupText), nameof(CanChangeBackupSchedule) })
            OnPropertyChanged(n);
        // A schedule from the server never replaces one that is already on screen.
        if (value?.Schedule is { } schedule && schedule.Version != _backupSettingsVersion)
            FillBackupSchedule(schedule);
        ShowCloudCopyStatus();
    }

    /// <summary>
    /// Radio-button trio over UrduNames. Setting one to true writes its value, and false is
    /// ignored, because the button being checked sets the new value itself.
    /// </summary>
    public bool UrduTill { get => UrduNames == "till"; set { if (value) UrduNames = "till"; } }
    public bool UrduEverywhere { get => UrduNames == "everywhere"; set { if (value) UrduNames = "everywhere"; } }
    public bool UrduOff { get => UrduNames == "off"; set { if (value) UrduNames = "off"; } }

    /// <summary>
    /// Needs display settings in the session's store as well as CanConfigure.
    /// </summary>
    public bool CanChangeDisplay => CanConfigure && _session.Store.Display is not null;

    /// <summary>
    /// The version is kept so that SaveDisplayAsync sends it back.
    /// </summary>
    public void FillDisplay(DisplaySettingsDto display)
    {
        UrduNames = display.UrduNames;
        _displayVersion = display.Version;
    }

    /// <summary>
    /// The error sink is a no-op, so server field errors for this section are not shown on a card.
    /// In the message, any value other than "everywhere" or "off", "till" included, gets the till
    /// text.
    /// </summary>
    [RelayCommand]
    private Task SaveDisplayAsync() => SaveSectionAsync(
        "Item names on screens",
        () => _api.SaveDisplaySettingsAsync(new SaveDisplaySettingsRequest(UrduNames, _displayVersion)),
        _ => { },
        _api.DisplaySettingsAsync,
        FillDisplay,
        saved => saved.UrduNames switch
        {
            "everywhere" => "Saved: Urdu names show under the English name on the till, the bill page and the stock list, on every PC.",
            "off" => "Saved: Urdu names are not shown on screens. Receipts follow their own setting.",
            _ => "Saved: Urdu names show on the till's bill and search, as before.",
        });

    // Settings history.
    public ObservableCollection<SettingsHistoryRow> HistoryItems { get; } = [];
    public ObservableCollection<ChoiceOption> HistorySections { get; } = [];

    /// <summary>
    /// With reset the load starts at page 1 and rebuilds the section filter. Without it, the load
    /// asks for the page after _historyPage and appends. Pages hold 30 changes.
    /// </summary>
    public async Task LoadHistoryAsync(bool reset)
    {
        var page = reset ? 1 : _historyPage + 1;
        await RunAsync(async () =>
        {
            // The "Every section" option has an empty Value, which is sent as a null filter.
            var history = await _api.SettingsHistoryAsync(string.IsNullOrEmpty(HistorySection?.Value) ? null : HistorySection.Value, page, 30);
            // _historyLoading stays set while the lists and HistorySection are rebuilt, and
            // finally clears it even if a step throws.
            _historyLoading = true;
            try
            {
                if (reset)
                {
                    HistoryItems.Clear();
                    // The current choice is read before the options are cleared so it survives the
                    // rebuild. If that section no longer appears, the filter falls back to "Every
                    // section" at index 0.
                    var chosen = HistorySection?.Value ?? string.Empty;
                    HistorySections.Clear();
                    HistorySections.Add(new ChoiceOption(string.Empty, "Every section"));
                    foreach (var option in history.Sections)
                        HistorySections.Add(new ChoiceOption(option.Key, $"{option.Label} ({option.Count})"));
                    HistorySection = HistorySections.FirstOrDefault(s => s.Value == chosen) ?? HistorySections[0];
                }
                foreach (var change in history.Items)
                    HistoryItems.Add(new SettingsHistoryRow(change));
                // _historyPage advances only after a page has arrived, so a failed call leaves it
                // and "more" asks for the same page again.
                _historyPage = page;
                // Example: with Total 75, two pages give 60 rows, 60 < 75, so more is offered. The
                // third page brings 75 and ends it.
                HasMoreHistory = HistoryItems.Count < history.Total;
                HistoryCount = history.Total == 0
                    ? "No settings have been changed yet."
                    : $"{HistoryItems.Count} of {history.Total} changes, newest first.";
            }
            finally
            {
                _historyLoading = false;
            }
        });
    }

    [RelayCommand]
    private Task MoreHistoryAsync() => LoadHistoryAsync(false);

    /// <summary>One search over the settings. A result opens its section and scrolls to its card,
    /// or goes to the page that owns it.</summary>
    public ObservableCollection<SettingsSearchResult> SearchResults { get; } = [];

    /// <summary>
    /// Whitespace alone counts as no search.
    /// </summary>
    public bool HasSearch => SearchText.Trim().Length > 0;
    public bool NoSearchResults => HasSearch && SearchResults.Count == 0;

    [RelayCommand]
    private async Task OpenSearchResultAsync(SettingsSearchResult? result)
    {
        if (result?.Entry is not { } entry) return;
        SearchText = string.Empty;
        // A result whose section key matches a known section opens it. Otherwise its page is
        // opened. With neither, only the search text is cleared.
        if (entry.Section is { } key && Sections.FirstOrDefault(s => s.Key == key) is { } wanted)
        {
            // Reset the focus first so opening the same card twice still scrolls to it.
            FocusCard = null;
            Section = wanted;
            FocusCard = entry.Card;
        }
        else if (entry.Page is { } page)
        {
            await Shell.NavigateAsync(page);
        }
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    [RelayCommand]
    private Task OpenFirstSearchResultAsync() => OpenSearchResultAsync(SearchResults.FirstOrDefault());

    public bool IsPayments => Section.Key == "payments";
    public bool IsSalesRules => Section.Key == "sales";
    public bool IsCash => Section.Key == "cash";
    public bool IsAlerts => Section.Key == "alerts";
    public bool IsAppearance => Section.Key == "appearance";

    public ObservableCollection<TenderSettingRow> TenderRules { get; } = [];

    /// <summary>Replaces the whole list with what the server holds.</summary>
    public void FillPayments(PaymentSettingsDto payments, IReadOnlyList<MoneyAccountDto>? accounts = null)
    {
        // Without explicit accounts, the session store's money accounts are used.
        accounts ??= _session.Store.MoneyAccounts;
        TenderRules.Clear();
        // Rows follow PaymentSettingsDto.Order, not the server's list order. payments.For supplies
        // each tender's settings.
        foreach (var tender in PaymentSettingsDto.Order)
            TenderRules.Add(new TenderSettingRow(payments.For(tender), accounts));
        _paymentsVersion = payments.Version;
        PaymentErrors = ErrorBag.Empty;
        OfferGatewaysToRules();
    }

    /// <summary>
    /// The version from the last FillPayments goes back with the rows.
    /// </summary>
    public PriveLio.Contracts.V1.SavePaymentSettingsRequest PaymentsRequest() => new(
        [.. TenderRules.Select(r => r.ToDto())], _paymentsVersion);

    /// <summary>
    /// Labels for the message come from TenderSettingRows built with null accounts just to read
    /// Label. Enabled tenders are listed first, then those with a gateway.
    /// </summary>
    [RelayCommand]
    private Task SavePaymentsAsync() => SaveSectionAsync(
        "Payments",
        () => _api.SavePaymentSettingsAsync(PaymentsRequest()),
        bag => PaymentErrors = bag,
        _api.PaymentSettingsAsync,
        p => FillPayments(p),
        saved => "Payments saved. Every till offers only these ways of paying from its next bill: " +
            string.Join(", ", saved.Tenders.Where(t => t.Enabled).Select(t => new TenderSettingRow(t, null!).Label)) + "." +
            (saved.Tenders.Any(t => t.Gateway != null)
                ? " Through the online gateway: " + string.Join(", ", saved.Tenders.Where(t => t.Gateway != null).Select(t => new TenderSettingRow(t, null!).Label)) + "."
                : string.Empty));

    public void FillSales(SalesSettingsDto sales)
    {
        // Invariant culture with "0.##" trims trailing zeros, so 12.50 becomes "12.5" and 10
        // becomes "10".
        MaxDiscount = sales.MaxDiscountPercent.ToString("0.##", CultureInfo.InvariantCulture);
        _salesVersion = sales.Version;
        SalesErrors = ErrorBag.Empty;
    }

    [RelayCommand]
    private Task SaveSalesAsync()
    {
        // When the text does not parse, the maxDiscountPercent error is set here and no request is
        // sent.
        if (Parse.Decimal(MaxDiscount) is not { } percent)
        {
            SalesErrors = new ErrorBag(new Dictionary<string, string> { ["maxDiscountPercent"] = "Enter a percentage from 0 to 100, e.g. 10." });
            return Task.CompletedTask;
        }
        return SaveSectionAsync(
            "Sales",
            () => _api.SaveSalesSettingsAsync(new SaveSalesSettingsRequest(percent, _salesVersion)),
            bag => SalesErrors = bag,
            _api.SalesSettingsAsync,
            FillSales,
            saved => $"Saved: staff may give up to {saved.MaxDiscountPercent:0.##} % off a line unless their role has its own limit (Roles); more needs a manager.");
    }

    // Retail and wholesale.
    public ObservableCollection<CounterPriceRow> CounterPrices { get; } = [];

    /// <summary>
    /// Same radio pattern over PriceMode.
    /// </summary>
    public bool PriceRetail { get => PriceMode == "retail"; set { if (value) PriceMode = "retail"; } }
    public bool PriceBoth { get => PriceMode == "retail_and_wholesale"; set { if (value) PriceMode = "retail_and_wholesale"; } }
    public bool PriceWholesale { get => PriceMode == "wholesale"; set { if (value) PriceMode = "wholesale"; } }

    /// <summary>
    /// Counter choices are disabled in wholesale mode, where every bill already starts at
    /// wholesale.
    /// </summary>
    public bool CounterChoicesEnabled => !PriceWholesale;

    public bool CanOpenRoles => _session.Can("staff.manage");

    [RelayCommand]
    private Task OpenRolesAsync() => Shell.NavigateAsync("roles");

    /// <summary>
    /// Depends only on the session store holding price-mode settings.
    /// </summary>
    public bool CanChangePriceMode => _session.Store.PriceMode is not null;

    public string PriceModeNote
    {
        get
        {
            // Names of the counters ticked for wholesale, in list order, which the note text and
            // the switching rule both read.
            var wholesaleCounters = CounterPrices.Where(c => c.Wholesale).Select(c => c.Name).ToList();
            // Example: in retail mode with one counter ticked, the third arm names that counter
            // and mentions its switch.
            var start = PriceMode switch
            {
                "wholesale" => "Every bill starts at wholesale prices, walk-in bills too. The till's Retail | Wholesale switch gives retail prices on request.",
                "retail_and_wholesale" => "Bills start at retail prices, and at wholesale for customers set to wholesale"
                    + (wholesaleCounters.Count > 0 ? " and on " + string.Join(", ", wholesaleCounters) : string.Empty)
                    + ". The till shows a Retail | Wholesale switch on every bill.",
                _ when wholesaleCounters.Count > 0 => "Bills start at retail prices, as before, and at wholesale for customers set to wholesale and on "
                    + string.Join(", ", wholesaleCounters) + ", where the till shows a Retail | Wholesale switch. Other counters show no switch.",
                _ => "Bills start at retail prices and customers set to wholesale get wholesale prices, as before. The till shows no switch.",
            };
            // The switching sentence appears whenever the mode is not plain retail or any counter
            // starts at wholesale.
            var switching = PriceMode != "retail" || wholesaleCounters.Count > 0
                ? " Switching a bill needs owners' or managers' rights, a cashier allowed to on the Roles page, or a manager's PIN approval."
                : string.Empty;
            var customer = WholesaleNeedsCustomer
                ? " A bill at wholesale prices needs a customer: the till asks for one before payment."
                : string.Empty;
            return start + switching + customer + " An item without a wholesale price is sold at retail on a wholesale bill, and the till marks its line.";
        }
    }

    public void FillPriceMode(PriceModeSettingsDto mode)
    {
        // An unknown mode from the server falls back to "retail".
        PriceMode = PriceModeSettingsDto.Choices.Contains(mode.Mode) ? mode.Mode : "retail";
        WholesaleNeedsCustomer = mode.WholesaleNeedsCustomer;
        CounterPrices.Clear();
        // When the server sends no counters, every store counter is listed at retail, so the next
        // save sends a tier for each.
        IReadOnlyList<CounterPriceDto> counters = mode.Counters.Count > 0
            ? mode.Counters
            : _session.Store.Counters.Select(c => new CounterPriceDto(c.Id, c.Code, c.Name, PriceTierDto.Retail)).ToList();
        foreach (var counter in counters)
            CounterPrices.Add(new CounterPriceRow(counter, () => OnPropertyChanged(nameof(PriceModeNote))));
        _priceModeVersion = mode.Version;
        PriceModeErrors = ErrorBag.Empty;
        // Announced once the rows and WholesaleNeedsCustomer are in place, since the note reads
        // both.
        OnPropertyChanged(nameof(PriceModeNote));
    }

    /// <summary>
    /// Each counter's tick becomes its starting tier, and the loaded version goes back with them.
    /// </summary>
    public SavePriceModeSettingsRequest PriceModeRequest() => new(
        PriceMode, WholesaleNeedsCustomer,
        [.. CounterPrices.Select(c => new CounterPriceInput(c.CounterId, c.Wholesale ? PriceTierDto.Wholesale : PriceTierDto.Retail))],
        _priceModeVersion);

    /// <summary>
    /// The retail message names the counters saved at wholesale, or says "as before" when there are
    /// none.
    /// </summary>
    [RelayCommand]
    private Task SavePriceModeAsync() => SaveSectionAsync(
        "Retail and wholesale",
        () => _api.SavePriceModeSettingsAsync(PriceModeRequest()),
        bag => PriceModeErrors = bag,
        _api.PriceModeSettingsAsync,
        FillPriceMode,
        saved => (saved.Mode switch
        {
            "wholesale" => "Saved: every bill starts at wholesale prices from the next bill on every till.",
            "retail_and_wholesale" => "Saved: every till shows a Retail | Wholesale switch from its next bill.",
            _ => "Saved: bills start at retail prices" + (saved.Counters.Any(c => c.StartingTier == PriceTierDto.Wholesale)
                ? ", and at wholesale on " + string.Join(", ", saved.Counters.Where(c => c.StartingTier == PriceTierDto.Wholesale).Select(c => c.Name)) + "."
                : ", as before."),
        }) + (saved.WholesaleNeedsCustomer ? " A wholesale bill needs a customer." : string.Empty) + " Bills already made keep their prices.");

    /// <summary>
    /// Same radio pattern over BuyerDetails.
    /// </summary>
    public bool BuyerOff { get => BuyerDetails == "off"; set { if (value) BuyerDetails = "off"; } }
}
