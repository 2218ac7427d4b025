/*
 * Loads several store settings sections from the server into bindable properties, explains the
 * chosen values in plain text, and saves them back. The sections are item defaults, expiry, quick
 * add at the till, tax-included prices, sign-in rules, per-PC sign-in access and backups. Each
 * Fill method copies a server DTO into the view model, keeps the DTO's Version and clears that
 * section's errors. Each Save command builds a request carrying that stored version and passes it
 * to SaveSectionAsync. SaveSectionAsync also receives a section title, an error setter, the
 * matching reload call, the Fill method and a function that builds the success message from the
 * saved DTO. Radio-button booleans are views over a single string or bool property.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Validates locally first: the server is only called when ItemDefaultsRequest yields a
    /// request.
    /// </summary>
    [RelayCommand]
    private Task SaveItemDefaultsAsync()
    {
        // A null request means validation failed, and errors then holds the messages to show.
        var (request, errors) = ItemDefaultsRequest();
        if (request is null)
        {
            // Showing the errors and returning a completed task leaves the command without any
            // server round trip.
            ItemDefaultErrors = errors;
            return Task.CompletedTask;
        }
        // The lambda captures the already-validated request, so later edits to the fields do not
        // change what is sent.
        return SaveSectionAsync(
            "New items",
            () => _api.SaveItemDefaultsAsync(request),
            bag => ItemDefaultErrors = bag,
            _api.ItemDefaultsAsync,
            FillItemDefaults,
            _ => "Saved: new items start with these values. Items already made keep theirs.");
    }

    // ---- Expiry ----

    /// <summary>The expiry settings can be changed only once the store's copy of them is known.</summary>
    public bool CanChangeExpiry => _session.Store.Expiry is not null;

    /// <summary>
    /// Each radio button maps to one ExpiredSale value. The setter ignores false, so the button
    /// being unchecked in a group cannot overwrite the value its newly checked sibling just set.
    /// </summary>
    public bool ExpiryAllow { get => ExpiredSale == "allow"; set { if (value) ExpiredSale = "allow"; } }
    public bool ExpiryWarn { get => ExpiredSale == "warn"; set { if (value) ExpiredSale = "warn"; } }
    public bool ExpiryApproval { get => ExpiredSale == "approval"; set { if (value) ExpiredSale = "approval"; } }
    public bool ExpiryBlock { get => ExpiredSale == "block"; set { if (value) ExpiredSale = "block"; } }

    /// <summary>
    /// Only "warn", "approval" and "block" get their own text. Any other value, "allow" included,
    /// gets the default sentence. The sentence about stock lots is appended in every case.
    /// </summary>
    public string ExpiryNote => ExpiredSale switch
    {
        "warn" => "The till names the item, how much of it expired and when; the cashier checks the pack and confirms. The confirmation is recorded.",
        "approval" => "A manager approves that bill with their PIN (owners and managers confirm like a warning). The approval is recorded.",
        "block" => "The item is not sold while it has expired stock: mark the expired packs damaged or write them off (Stock › Adjustments) first.",
        _ => "An item with expired stock is sold like any other, as before.",
    } + " What has expired comes from the item's stock lots (each date and batch on hand), as on the near-expiry report.";

    /// <summary>
    /// Loads the server's expiry settings and remembers their version for the next save.
    /// </summary>
    public void FillExpiry(ExpirySettingsDto expiry)
    {
        // A value outside ExpirySettingsDto.Choices is shown as "allow" rather than leaving every
        // radio button unchecked.
        ExpiredSale = ExpirySettingsDto.Choices.Contains(expiry.ExpiredSale) ? expiry.ExpiredSale : "allow";
        // NearExpiryDays is only displayed here; SaveExpiryAsync does not send it back.
        NearExpiryDaysShown = expiry.NearExpiryDays;
        // This version goes out as the expected version in SaveExpiryAsync.
        _expiryVersion = expiry.Version;
        ExpiryErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// The request is built when the save runs, so it uses the radio choice current at that moment.
    /// </summary>
    [RelayCommand]
    private Task SaveExpiryAsync() => SaveSectionAsync(
        "Expiry",
        () => _api.SaveExpirySettingsAsync(new SaveExpirySettingsRequest(ExpiredSale, _expiryVersion)),
        bag => ExpiryErrors = bag,
        _api.ExpirySettingsAsync,
        FillExpiry,
        _ => "Expiry saved. Every till follows it from its next bill.");

    /// <summary>Opens the Alerts section, where the expiry warnings are set up.</summary>
    [RelayCommand]
    private void OpenNotifications() => Section = Sections.FirstOrDefault(s => s.Key == "alerts") ?? Section;

    // ---- Quick add at the till (scan a barcode that matches nothing) ----

    /// <summary>Quick add can be changed only once the store's copy of it is known.</summary>
    public bool CanChangeQuickAdd => _session.Store.QuickAdd is not null;

    /// <summary>
    /// The same radio pattern as expiry, over QuickAddMode; an unchecked button's false is ignored.
    /// </summary>
    public bool QuickAddOff { get => QuickAddMode == "off"; set { if (value) QuickAddMode = "off"; } }
    public bool QuickAddManagers { get => QuickAddMode == "managers"; set { if (value) QuickAddMode = "managers"; } }
    public bool QuickAddCashiers { get => QuickAddMode == "cashiers"; set { if (value) QuickAddMode = "cashiers"; } }

    /// <summary>
    /// The switch picks the main text and defaults to the "not found" wording. The trailing
    /// sentences about tax rate, barcode rules and "Needs review" are added for every mode except
    /// exactly "off".
    /// </summary>
    public string QuickAddNote => (QuickAddMode switch
    {
        "managers" =>
            "When a scanned code matches no item, an owner or manager at the till adds it there (a piece, loose by the kg, a pack such as a carton or a dozen, or a service), " +
            "or adds the code to an item the shop has, and it goes on the bill. A cashier fills it in and a manager approves that item with their PIN, or leaves it \"not found\".",
        "cashiers" =>
            "When a scanned code matches no item, whoever is at the till (cashiers too) adds it there and it goes on the bill.",
        _ =>
            "A scanned code that matches no item is \"not found\" at the till, as before: items are added in Catalog.",
    }) + (QuickAddMode == "off" ? string.Empty :
        " It takes the tax rate and reorder level of New items above, and the barcode rules apply (a duplicate barcode is refused where the shop refuses them). " +
        "Each item added at the till is recorded and marked \"Needs review\" in Catalog and on the dashboard until someone checks it.");

    /// <summary>
    /// A mode the client does not list in QuickAddSettingsDto.Choices is shown as "off".
    /// </summary>
    public void FillQuickAdd(QuickAddSettingsDto settings)
    {
        QuickAddMode = QuickAddSettingsDto.Choices.Contains(settings.Mode) ? settings.Mode : "off";
        _quickAddVersion = settings.Version;
        QuickAddErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// Sends the mode together with the version stored by FillQuickAdd.
    /// </summary>
    [RelayCommand]
    private Task SaveQuickAddAsync() => SaveSectionAsync(
        "Adding items at the till",
        () => _api.SaveQuickAddSettingsAsync(new SaveQuickAddSettingsRequest(QuickAddMode, _quickAddVersion)),
        bag => QuickAddErrors = bag,
        _api.QuickAddSettingsAsync,
        FillQuickAdd,
        _ => "Saved: every till follows it from the next scan.");

    // ---- Tax included in prices ----

    /// <summary>The inverse radio of PricesIncludeTax.</summary>
    public bool PricesBeforeTax { get => !PricesIncludeTax; set => PricesIncludeTax = !value; }

    /// <summary>Changeable only once the store's copy of this setting is known.</summary>
    public bool CanChangeTaxPrices => _session.Store.TaxPrices is not null;

    /// <summary>
    /// In the included case the worked formula is tax = 117 × 17 ÷ (100 + 17) = 17, which leaves
    /// 100 before tax. The other case adds 17 % on top of 100.
    /// </summary>
    public string TaxPricesNote => PricesIncludeTax
        ? "A price on the item form, the till and the price lists is what the customer pays. The store PC works out the tax inside it exactly: an item at Rs 117 with 17 % tax is Rs 100 before tax and Rs 17 tax (tax = the line × rate ÷ (100 + rate), to the paisa). " +
          "Receipts and the A4 invoice say \"Tax included\"; reports, the books and FBR get the same sale value and tax as a bill priced before tax with the same total. Bills already made never change; an order keeps the way it was taken."
        : "Prices are before tax, as always: each item's own tax rate is added on top of its price on the bill (Rs 100 with 17 % tax is Rs 117). " +
          "Choose \"Prices include tax\" when the shelf price is what the customer pays.";

    /// <summary>
    /// Only the flag and version come from the server. PricesBeforeTax is derived from the flag and
    /// needs no field of its own.
    /// </summary>
    public void FillTaxPrices(TaxPricesSettingsDto settings)
    {
        PricesIncludeTax = settings.PricesIncludeTax;
        _taxPricesVersion = settings.Version;
        TaxPricesErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// The success text is chosen from the saved DTO's PricesIncludeTax, not the local flag.
    /// </summary>
    [RelayCommand]
    private Task SaveTaxPricesAsync() => SaveSectionAsync(
        "Prices and tax",
        () => _api.SaveTaxPricesAsync(new SaveTaxPricesRequest(PricesIncludeTax, _taxPricesVersion)),
        bag => TaxPricesErrors = bag,
        _api.TaxPricesAsync,
        FillTaxPrices,
        saved => saved.PricesIncludeTax
            ? "Saved: from the next bill, prices include tax on every till. Bills already made keep the way they were priced."
            : "Saved: from the next bill, tax is added on top of the prices on every till.");

    // ---- PCs & sign-in (which roles may sign in at which PC) ----

    /// <summary>Which settings section is shown.</summary>
    public bool IsPcAccess => Section.Key == "pc-access";
    /// <summary>
    /// True when the "history" section is selected, the same way IsPcAccess checks "pc-access".
    /// </summary>
    public bool IsHistory => Section.Key == "history";
    /// <summary>Whether the signed-in user may manage staff.</summary>
    public bool IsOwner => _session.Can("staff.manage");

    // ---- Sign-in & passwords ----

    /// <summary>The answers the dropdowns offer for the sign-in rules.</summary>
    public IReadOnlyList<NumberChoice> PasswordLengthChoices { get; } = Enumerable.Range(4, 17).Select(n => new NumberChoice(n, $"{n} characters")).ToList();
    /// <summary>
    /// The value 0 means no expiry; SignInRequest turns it into a null PasswordExpiryDays.
    /// </summary>
    public IReadOnlyList<NumberChoice> PasswordExpiryChoices { get; } = new[] { new NumberChoice(0, "Off (as before)"), new NumberChoice(30, "Every 30 days"), new NumberChoice(60, "Every 60 days"), new NumberChoice(90, "Every 90 days"), new NumberChoice(180, "Every 180 days"), new NumberChoice(365, "Every year") };
    /// <summary>
    /// PIN lengths run from 4 to 6. The length dropdown above offers 4 to 20 characters, since
    /// Range(4, 17) ends at 20.
    /// </summary>
    public IReadOnlyList<NumberChoice> PinLengthChoices { get; } = new[] { new NumberChoice(4, "4 digits (as before)"), new NumberChoice(5, "5 digits"), new NumberChoice(6, "6 digits") };
    /// <summary>
    /// Range(2, 19) offers 2 to 20 wrong tries; it includes 5, which FillSignIn relies on as its
    /// fallback.
    /// </summary>
    public IReadOnlyList<NumberChoice> LockoutTriesChoices { get; } = Enumerable.Range(2, 19).Select(n => new NumberChoice(n, $"{n} wrong tries")).ToList();
    public IReadOnlyList<NumberChoice> LockoutMinutesChoices { get; } = new[] { new NumberChoice(1, "1 minute"), new NumberChoice(2, "2 minutes"), new NumberChoice(5, "5 minutes"), new NumberChoice(10, "10 minutes"), new NumberChoice(15, "15 minutes"), new NumberChoice(30, "30 minutes") };
    /// <summary>
    /// Both history lists share one builder, differing only in the noun used in the labels.
    /// </summary>
    public IReadOnlyList<NumberChoice> PasswordHistoryChoices { get; } = HistoryChoices("password");
    public IReadOnlyList<NumberChoice> PinHistoryChoices { get; } = HistoryChoices("PIN");

    /// <summary>
    /// Builds 0 (off), 1 (not the current one) and then 2 to 10 from Range(2, 9), which is 11
    /// entries. For example, the value 3 reads "Not the last 3 passwords".
    /// </summary>
    private static List<NumberChoice> HistoryChoices(string what)
    {
        var choices = new List<NumberChoice>
        {
            new(0, "Off (as before)"),
            new(1, $"Not the current {what}"),
        };
        choices.AddRange(Enumerable.Range(2, 9).Select(n => new NumberChoice(n, $"Not the last {n} {what}s")));
        return choices;
    }

    /// <summary>
    /// Editing requires configure rights, the staff.manage permission and a known server copy.
    /// SignInKnown alone only controls whether the policy can be shown.
    /// </summary>
    public bool CanChangeSignIn => CanConfigure && IsOwner && _session.Store.SignIn is not null;

    /// <summary>Whether the server's sign-in settings are known.</summary>
    public bool SignInKnown => _session.Store.SignIn is not null;

    /// <summary>The chosen settings as the save request.</summary>
    public SaveSignInPolicyRequest SignInRequest() => new(
        PasswordMinLength: PasswordMinLength?.Value ?? 8,
        PasswordLettersAndDigits: PasswordLettersAndDigits,
        PasswordExpiryDays: PasswordExpiry?.Value is > 0 and var d ? d : null,
        PinMinLength: PinMinLength?.Value ?? 4,
        RefuseObviousPins: RefuseObviousPins,
        LockoutTries: LockoutTries?.Value ?? 5,
        LockoutMinutes: LockoutMinutes?.Value ?? 5,
        ExpectedVersion: _signInVersion,
        PasswordHistory: PasswordHistory?.Value ?? 0,
        PinHistory: PinHistory?.Value ?? 0);

    /// <summary>
    /// Describes the rules as they would be saved, not as stored, so the text follows the dropdowns
    /// while they are being changed.
    /// </summary>
    public string SignInNote
    {
        get
        {
            // Reusing SignInRequest gives the note the same fallbacks as the save: 8 characters, a
            // 4-digit PIN, and 5 tries for 5 minutes.
            var d = SignInRequest();
            // A DTO is built only to reuse its PasswordRule and PinRule wording. Its last three
            // arguments are zero, and the history text comes from the request through History
            // instead.
            var rule = new SignInPolicyDto(d.PasswordMinLength, d.PasswordLettersAndDigits, d.PasswordExpiryDays, d.PinMinLength, d.RefuseObviousPins, d.LockoutTries, d.LockoutMinutes, 0, 0, 0);
            // A lockout of 1 gives "1 minute", any other count "N minutes". A null expiry reads
            // "Passwords do not expire", which is how "Off" (0) arrives after SignInRequest.
            return $"New passwords: {rule.PasswordRule.ToLowerInvariant()}. New PINs: {rule.PinRule}. " +
                   $"{rule.LockoutTries} wrong tries lock the password for {(rule.LockoutMinutes == 1 ? "1 minute" : $"{rule.LockoutMinutes} minutes")}, and a PIN the same (each later lock of a PIN doubles, up to a day). " +
                   (rule.PasswordExpiryDays is { } days ? $"A password must be changed {days} days after it was set: the person chooses a new one at their next sign-in, before anything else (the days count from when this was switched on). " : "Passwords do not expire. ") +
                   History(d.PasswordHistory ?? 0, "password") + History(d.PinHistory ?? 0, "PIN") +
                   "Passwords and PINs already set keep working until they are changed. No password or PIN is ever written down, logged or sent to PriveLio Cloud.";
        }
    }

    /// <summary>The note for a history rule: none when it is off.</summary>
    private static string History(int count, string what) => count switch
    {
        0 => string.Empty,
        1 => $"A new {what} may not be the person's current one, also when the owner resets it. ",
        _ => $"A new {what} may not be any of the person's last {count} {what}s, also when the owner resets it (only their salted hashes are kept, while this is on). ",
    };

    /// <summary>
    /// Matches each server value to a dropdown entry so the ComboBox shows a selected item.
    /// Unmatched values mostly fall back to a default.
    /// </summary>
    public void FillSignIn(SignInPolicyDto p)
    {
        // A minimum length outside 4–20, say 24, gets a new "24 characters" choice, so the
        // server's value is kept rather than replaced.
        PasswordMinLength = PasswordLengthChoices.FirstOrDefault(c => c.Value == p.PasswordMinLength) ?? new NumberChoice(p.PasswordMinLength, $"{p.PasswordMinLength} characters");
        PasswordLettersAndDigits = p.PasswordLettersAndDigits;
        // A null expiry maps to 0 ("Off"). A day count not offered, say 45, also shows as "Off",
        // and a later save would send null.
        PasswordExpiry = PasswordExpiryChoices.FirstOrDefault(c => c.Value == (p.PasswordExpiryDays ?? 0)) ?? PasswordExpiryChoices[0];
        PinMinLength = PinLengthChoices.FirstOrDefault(c => c.Value == p.PinMinLength) ?? PinLengthChoices[0];
        RefuseObviousPins = p.RefuseObviousPins;
        // The First fallback cannot throw, because 5 is present in both the tries list and the
        // minutes list.
        LockoutTries = LockoutTriesChoices.FirstOrDefault(c => c.Value == p.LockoutTries) ?? LockoutTriesChoices.First(c => c.Value == 5);
        LockoutMinutes = LockoutMinutesChoices.FirstOrDefault(c => c.Value == p.LockoutMinutes) ?? LockoutMinutesChoices.First(c => c.Value == 5);
        // A history count outside 0–10 shows as "Off (as before)".
        PasswordHistory = PasswordHistoryChoices.FirstOrDefault(c => c.Value == p.PasswordHistory) ?? PasswordHistoryChoices[0];
        PinHistory = PinHistoryChoices.FirstOrDefault(c => c.Value == p.PinHistory) ?? PinHistoryChoices[0];
        // Stored for SignInRequest's ExpectedVersion.
        _signInVersion = p.Version;
        SignInErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// The message uses the saved policy's rule text, so it reflects what the server stored.
    /// </summary>
    [RelayCommand]
    private Task SaveSignInAsync() => SaveSectionAsync(
        "Sign-in & passwords",
        () => _api.SaveSignInPolicyAsync(SignInRequest()),
        bag => SignInErrors = bag,
        _api.SignInPolicyAsync,
        FillSignIn,
        saved => $"Saved: {saved.PasswordRule.ToLowerInvariant()} for new passwords; every PC follows from its next sign-in.");

    /// <summary>The rows of every PC.</summary>
    public ObservableCollection<PcAccessRow> PcRows { get; } = new();

    /// <summary>
    /// Editing requires configure rights, staff.manage and a loaded list; PcAccessKnown only
    /// requires the list.
    /// </summary>
    public bool CanChangePcAccess => CanConfigure && IsOwner && _session.Store.PcAccess is not null;
    public bool PcAccessKnown => _session.Store.PcAccess is not null;

    /// <summary>This PC's sign-in access from the server's list, or the default statement when it is not on it.</summary>
    public string ThisPcAccess
    {
        get
        {
            // If the list is not loaded or this device is not on it, mine is null and the "as
            // before" wording is shown.
            var mine = _session.Store.PcAccess?.For(_terminal.DeviceId);
            return mine is null ? "This PC: till and back office, for everyone (as before)." : $"This PC ({mine.Name}): {mine.Summary}.";
        }
    }

    /// <summary>
    /// Rebuilds every row from the server list, so unsaved edits to rows are dropped.
    /// </summary>
    public void FillPcAccess(PcAccessSettingsDto access)
    {
        PcRows.Clear();
        // The second argument flags this machine's row. The store PC's row is matched by
        // StoreServerIsHere, every other row by device id.
        foreach (var dto in access.Pcs)
            PcRows.Add(new PcAccessRow(dto, dto.IsStorePc ? StoreServerIsHere : dto.DeviceId == _terminal.DeviceId));
        // Kept for PcAccessRequest's expected version.
        _pcAccessVersion = access.Version;
        PcAccessErrors = ErrorBag.Empty;
        // This PC's line follows the saved list.
        OnPropertyChanged(nameof(ThisPcAccess));
        // The same DTO is also handed to FillPeople.
        FillPeople(access);
    }

    /// <summary>
    /// Sends every row in display order, so an error key index lines up with PcRows.
    /// </summary>
    public SavePcAccessRequest PcAccessRequest() =>
        new(PcRows.Select(r => r.ToInput()).ToList(), _pcAccessVersion);

    [RelayCommand]
    private Task SavePcAccessAsync()
    {
        // Only the first row with no role switched on is reported, even if several rows are empty.
        var empty = PcRows.FirstOrDefault(r => !r.Roles.Any(x => x.On));
        if (empty is not null)
        {
            // The key embeds the row's index; for the third row it is "pcs[2].roles".
            PcAccessErrors = new ErrorBag(new Dictionary<string, string>
            {
                [$"pcs[{PcRows.IndexOf(empty)}].roles"] = "Choose at least one role.",
            });
            // The toast names the PC, because the error key alone only gives an index.
            Shell.Notify($"{empty.Name}: choose at least one role that may sign in there.", ToastKind.Warning);
            return Task.CompletedTask;
        }
        return SaveSectionAsync(
            "PCs & sign-in",
            () => _api.SavePcAccessAsync(PcAccessRequest()),
            bag => PcAccessErrors = bag,
            _api.PcAccessAsync,
            FillPcAccess,
            _ => "Saved: the store server applies these at every sign-in and request from each PC. Anyone signed in where they no longer may is signed out there.");
    }

    /// <summary>The choices for how many days without a backup before a warning.</summary>
    public IReadOnlyList<NumberChoice> BackupWarnChoices { get; } =
        [new NumberChoice(2, "2 days"), new NumberChoice(3, "3 days"), new NumberChoice(7, "A week")];

    // ---- Backups ----
    public bool CanChangeBackupSchedule => CanConfigure && (Backups?.Schedule is not null || _session.Store.BackupSchedule is not null);

    /// <summary>
    /// Summarises the schedule from the boxes as typed. Unparsable values are shown as typed or
    /// replaced by defaults, so the note still reads while the input is invalid.
    /// </summary>
    public string BackupScheduleNote
    {
        get
        {
            // A time that parses is rewritten through TimeOfDay.Text; otherwise the typed text is
            // shown unchanged.
            var times = BackupTimesTyped().Select(t => TimeOfDay.Minutes(t) is { } m ? TimeOfDay.Text(m) : t).ToList();
            // With daily off, the text falls back to the hourly interval in _backupEveryHours.
            var when = BackupDaily && times.Count > 0 ? $"Every day at {BackupSettingsDto.Words(times)}" : $"Every {_backupEveryHours:0} hours (as before)";
            // An unparsable keep count shows as 14. The age limit is mentioned only when it is
            // switched on and its days parse.
            return $"{when}{(BackupOnShiftClose ? ", and a few seconds after each shift closes" : string.Empty)}. The newest {(int.TryParse(BackupKeepCount, out var n) ? n : 14)} automatic backups are kept" +
                   $"{(BackupKeepDaysOn && int.TryParse(BackupKeepDays, out var d) ? $", none older than {d} days (the newest always stays)" : string.Empty)}. " +
                   "Backups you take with Back up now, and those taken before an update, are never removed. A PC that was off at the time backs up when it starts.";
        }
    }

    /// <summary>The backup settings as the save request, or the errors a wrong time or count is shown with.</summary>
    public (SaveBackupSettingsRequest? Request, ErrorBag Errors) BackupScheduleRequest()
    {
        // The keys name the fields the messages belong to.
        var errors = new Dictionary<string, string>();
        // The first box is checked here under "dailyAt" and is required whenever daily backups are
        // on.
        if (BackupDaily && TimeOfDay.Minutes(BackupTime) is null)
            errors["dailyAt"] = "Enter the time as HH:mm, e.g. 21:30.";
        // The times boxes: boxes left empty are not times (BackupTimesTyped), and the first box is the
        // required daily time — every later box holds a time or none.
        var times = BackupDaily ? BackupTimesTyped() : [];
        // Skip(1) avoids reporting the first box twice. Later boxes left empty were already
        // dropped by BackupTimesTyped.
        if (BackupDaily && times.Skip(1).Any(t => TimeOfDay.Minutes(t) is null))
            errors["times"] = "Enter each time as HH:mm, e.g. 09:00 or 21:30, or leave the box empty.";
        // NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" and "1,000" fail,
        // as does any count outside 1–365.
        if (!int.TryParse(BackupKeepCount, NumberStyles.None, CultureInfo.InvariantCulture, out var copies) || copies is < 1 or > 365)
            errors["keepCount"] = "Keep 1 to 365 backups.";
        var days = 0;
        // Days are parsed only when the limit is on. Otherwise days stays 0 and is sent as null.
        if (BackupKeepDaysOn && (!int.TryParse(BackupKeepDays, NumberStyles.None, CultureInfo.InvariantCulture, out days) || days is < 1 or > 3650))
            errors["keepDays"] = "Enter 1 to 3650 days.";
        // Typed times are normalised through minutes back to text. The ?? 0 only matters when a
        // time failed to parse, and the request is then discarded.
        var savedTimes = times.Select(t => TimeOfDay.Text(TimeOfDay.Minutes(t) ?? 0)).ToList();
        // Errors win: no request is built while any field is wrong. savedTimes[0] exists whenever
        // daily is on, because the first box is always kept. The warn-after days fall back to 2.
        return errors.Count > 0
            ? (null, new ErrorBag(errors))
            : (new SaveBackupSettingsRequest(
                    BackupDaily ? savedTimes[0] : null,
                    BackupOnShiftClose,
                    copies,
                    BackupKeepDaysOn ? days : null,
                    string.IsNullOrWhiteSpace(BackupCopyTo) ? null : BackupCopyTo.Trim(),
                    BackupWarnAfter?.Value ?? 2,
                    _backupSettingsVersion,
                    savedTimes),
                ErrorBag.Empty);
    }

    /// <summary>The daily backup times as typed: the first box always, later boxes only when filled in.</summary>
    private List<string> BackupTimesTyped() =>
        new[] { BackupTime, BackupTime2, BackupTime3, BackupTime4 }
            .Select((t, i) => (t ?? string.Empty).Trim())
            .Where((t, i) => i == 0 || t.Length > 0)
            .ToList();

}
