using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The shop's Settings: one page whose content changes with the section chosen in the left rail.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    public bool CanChangeLateCharges => _session.Store.LateCharges != null;
    public bool CanChangeSms => _session.Store.SmsReminders != null;

    /// <summary>Whether the signed-in account may post the opening balances (opening.post).</summary>
    public bool CanEnterOpeningBalances => _session.Can("opening.post");

    /// <summary>The charging rules as an owner reads them, and whether anything is overdue can ever
    /// be charged on them.</summary>
    public string LateChargeNote
    {
        get
        {
            if (!LateChargesOn)
            {
                return "Off: no late payment charge is offered, as before.";
            }

            var rules = LateChargeRequest().Request;
            return (rules is null
                    ? "Fill in the boxes above."
                    : new LateChargeSettingsDto(true, rules.AfterDays, rules.Kind, rules.Value, rules.EveryDays,
                        rules.CapPerBill, 0).Words + ".")
                + " A bill is overdue after the customer's credit days (their own, their group's, or the overdue days of the khata rules). Nothing is charged by itself: "
                + "Khata › Late payment charges lists the bills that may be charged, and whoever is allowed unticks any and posts the rest. A customer who paid on time is never "
                + "charged.";
        }
    }

    /// <summary>The note under the template box: how to write the names of the approved template's
    /// values.</summary>
    public string SmsTemplateHint =>
        "In the template SendPK approved, the values are written between # signs, e.g. \"Dear #name#, Rs #amount# is due at #shop# for #days# days.\" Type each name without the # signs; leave a box empty if the template has no such value.";

    public string SmsKeyText => SmsKeySaved
        ? "Saved (ends in " + SmsKeyHint + "). Type a new key to replace it."
        : "None saved.";

    /// <summary>
    /// Fills the Payments and Alerts sections with what the shell already knows, then reloads them
    /// from the store server where it offers them.
    /// </summary>
    private async Task LoadLateChargesAndSmsAsync(string section)
    {
        var store = _session.Store;
        if (section == "payments")
        {
            OnPropertyChanged(nameof(CanChangeLateCharges));
            FillLateCharges(store.LateCharges ?? LateChargeSettingsDto.Default);

            if (store.LateCharges is not null)
            {
                await RunAsync(async () => FillLateCharges(await _api.LateChargeSettingsAsync()));
            }

            await LoadCustomerGroupsAsync();
        }
        else if (section == "alerts")
        {
            OnPropertyChanged(nameof(CanChangeSms));
            FillSms(store.SmsReminders ?? SmsReminderSettingsDto.Default);

            if (store.SmsReminders is not null)
            {
                await RunAsync(async () => FillSms(await _api.SmsReminderSettingsAsync()));
            }
        }
    }

    /// <summary>Fills the panel with the late payment charges.</summary>
    public void FillLateCharges(LateChargeSettingsDto rules)
    {
        LateChargesOn = rules.On;
        LateChargeAfterDays = rules.AfterDays.ToString(CultureInfo.InvariantCulture);
        LateChargeKind = LateChargeSettingsDto.Kinds.Contains(rules.Kind) ? rules.Kind : "percent";
        LateChargeValue = rules.Value > 0 ? Parse.Money(rules.Value) : string.Empty;
        LateChargeEveryDays = rules.EveryDays.ToString(CultureInfo.InvariantCulture);
        LateChargeCap = rules.CapPerBill is { } value ? Parse.Money(value) : string.Empty;
        _lateChargesVersion = rules.Version;
        LateChargeErrors = ErrorBag.Empty;
    }

    public (SaveLateChargeSettingsRequest? Request, ErrorBag Errors) LateChargeRequest()
    {
        var errors = new Dictionary<string, string>();
        var after = Whole(LateChargeAfterDays);
        var every = Whole(LateChargeEveryDays);
        var value = string.IsNullOrWhiteSpace(LateChargeValue) ? 0m : Parse.Decimal(LateChargeValue);
        decimal? cap = null;

        if (after is not (>= 1 and <= 365))
        {
            errors["afterDays"] = "Enter 1 to 365 days.";
        }

        if (every is not (>= 7 and <= 365))
        {
            errors["everyDays"] = "Enter 7 to 365 days (30 is once a month).";
        }

        if (value is null or < 0 || (LateChargesOn && value == 0))
        {
            errors["value"] = LateChargeFixed ? "Enter the rupees a bill." : "Enter the percent of what is overdue.";
        }

        if (!string.IsNullOrWhiteSpace(LateChargeCap) && ((cap = Parse.Decimal(LateChargeCap)) is not > 0))
        {
            errors["capPerBill"] = "Enter the most a bill's charges may come to, or leave it empty for no cap.";
        }

        return errors.Count > 0
            ? (null, new ErrorBag(errors))
            : (new SaveLateChargeSettingsRequest(LateChargesOn, after!.Value, LateChargeKind, value!.Value, every!.Value,
                cap, _lateChargesVersion), ErrorBag.Empty);
    }

    /// <summary>Fills the panel with the SMS reminders. The key, once saved, never
    /// comes back and is never echoed here: the box is empty either way, and an empty box saves
    /// nothing.</summary>
    public void FillSms(SmsReminderSettingsDto s)
    {
        SmsApiKey = string.Empty;
        SmsKeySaved = s.ApiKeySaved;
        SmsKeyHint = s.ApiKeyHint;
        SmsSender = s.SenderId ?? string.Empty;
        SmsTemplate = s.TemplateId ?? string.Empty;
        SmsNameVariable = s.NameVariable ?? string.Empty;
        SmsAmountVariable = s.AmountVariable ?? string.Empty;
        SmsShopVariable = s.ShopVariable ?? string.Empty;
        SmsDaysVariable = s.DaysVariable ?? string.Empty;
        SmsMinDays = s.MinDaysBetween.ToString(CultureInfo.InvariantCulture);
        _smsVersion = s.Version;
        SmsErrors = ErrorBag.Empty;
        SmsStateText = s.Ready ? "Ready" : "Not set up";
        SmsStateTone = s.Ready ? "success" : "muted";
    }

    public (SaveSmsReminderSettingsRequest? Request, ErrorBag Errors) SmsRequest(bool clearKey = false)
    {
        var minDays = Whole(SmsMinDays);
        if (minDays is not (>= 1 and <= 90))
        {
            return (null, new ErrorBag(new Dictionary<string, string>
            {
                ["minDaysBetween"] = "Enter 1 to 90 days.",
            }));
        }

        return (new SaveSmsReminderSettingsRequest(
            clearKey ? null : TrimmedOrNull(SmsApiKey),
            clearKey,
            TrimmedOrNull(SmsSender),
            TrimmedOrNull(SmsTemplate),
            TrimmedOrNull(SmsNameVariable),
            TrimmedOrNull(SmsAmountVariable),
            TrimmedOrNull(SmsShopVariable),
            TrimmedOrNull(SmsDaysVariable),
            minDays!.Value,
            _smsVersion), ErrorBag.Empty);
    }

    [RelayCommand]
    private Task SaveLateChargesAsync()
    {
        var (request, errors) = LateChargeRequest();
        if (request is null)
        {
            LateChargeErrors = errors;
            return Task.CompletedTask;
        }

        return SaveSectionAsync("Late payment charges", () => _api.SaveLateChargeSettingsAsync(request),
            bag => LateChargeErrors = bag, _api.LateChargeSettingsAsync, FillLateCharges,
            saved => saved.On
                ? "Late payment charges saved. Khata › Late payment charges lists the bills that may be charged; nothing is charged until someone posts them."
                : "Late payment charges are off.");
    }

    [RelayCommand]
    private Task SaveSmsAsync() => SaveSmsSettingsAsync(false);

    [RelayCommand]
    private Task ClearSmsKeyAsync() => SaveSmsSettingsAsync(true);

    private Task SaveSmsSettingsAsync(bool clearKey)
    {
        var (request, errors) = SmsRequest(clearKey);
        if (request is null)
        {
            SmsErrors = errors;
            return Task.CompletedTask;
        }

        return SaveSectionAsync("SMS reminders", () => _api.SaveSmsReminderSettingsAsync(request),
            bag => SmsErrors = bag, _api.SmsReminderSettingsAsync, FillSms,
            saved => clearKey
                ? "The SendPK API key is removed from this store PC: no reminder can be sent until one is saved again."
                : saved.Ready
                    ? "SMS reminders saved. Reminders go from this store PC through your SendPK account."
                    : "SMS reminders saved. Not ready yet: " + saved.NotReadyReason);
    }

    [RelayCommand]
    private async Task CheckSmsBalanceAsync()
    {
        SmsCheckResult = null;
        await RunAsync(async () =>
        {
            var result = await _api.SmsBalanceAsync();
            (SmsCheckOk, SmsCheckResult) = (result.Ok, result.Message);
        });
    }

    /// <summary>
    /// Fills the page with the shop's money accounts, marking those a tender posts to by default.
    /// </summary>
    public void FillMoneyAccounts(IReadOnlyList<MoneyAccountDto> accounts, PaymentSettingsDto? payments)
    {
        var mapped = (payments ?? PaymentSettingsDto.Default).Tenders.Where(t => t.DefaultMoneyAccountId is not null)
            .Select(t => t.DefaultMoneyAccountId!.Value).ToHashSet();
        MoneyAccountRows.Clear();
        foreach (var account in accounts)
        {
            MoneyAccountRows.Add(new MoneyAccountRow(account, mapped.Contains(account.Id)));
        }
    }

    private async Task LoadMoneyAccountsAsync()
    {
        // Filled at once from what this shop already has; the server's list then replaces it.
        FillMoneyAccounts(_session.Store.MoneyAccounts ?? [], _session.Store.Payments);
        await RunAsync(async () =>
        {
            var read = await _api.MoneyAccountSettingsAsync();
            var payments = await _api.PaymentSettingsAsync();
            FillMoneyAccounts(read.Accounts, payments);
        });
    }

    public ObservableCollection<MoneyAccountRow> MoneyAccountRows { get; } = new();

    public bool IsMoneyAccounts => Section.Key == "money-accounts";

    [RelayCommand]
    private Task AddMoneyAccountAsync() => EditMoneyAccountAsync(null);

    [RelayCommand]
    private async Task EditMoneyAccountAsync(MoneyAccountRow? row)
    {
        // The opening balance box is offered only to an account that may post opening balances.
        var dialog = new MoneyAccountEditorDialogViewModel(_api, row?.Account)
        {
            CanOpen = CanEnterOpeningBalances,
        };
        if (await Shell.ShowDialogAsync(dialog) && dialog.Saved is { } saved)
        {
            await LoadMoneyAccountsAsync();
            await Shell.RefreshStatusAsync();
            Shell.Notify(row is null
                ? $"{saved.Name} added with ledger account {saved.Code}{(saved.OpeningBalance is { } amount ? $" and an opening balance of Rs {amount:#,##0.00}" : string.Empty)}. "
                  + "Choose it as a default in Settings › Payments, or pick it at the till."
                : $"{saved.Name} saved.", ToastKind.Success);
        }
    }

    /// <summary>
    /// Stamps the account's opening balance, or adjusts the one already stamped. An account that
    /// may not post opening balances cannot reach it.
    /// </summary>
    [RelayCommand]
    private async Task MoneyOpeningAsync(MoneyAccountRow? row)
    {
        if (row is null || !CanEnterOpeningBalances)
        {
            return;
        }

        var dialog = new MoneyOpeningDialogViewModel(_api, row.Account);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } posted)
        {
            await LoadMoneyAccountsAsync();
            Shell.Notify($"{posted.Number}: {(posted.Kind == "adjustment" ? "opening balance adjusted" : "opening balance recorded")} for {row.Account.Name}. "
                         + $"Its book now stands at Rs {posted.BalanceAfter:#,##0.00} (Accounts & books).", ToastKind.Success);
        }
    }

    public ObservableCollection<CustomerGroupRow> CustomerGroupRows { get; } = new();

    public bool HasNoCustomerGroups => CustomerGroupRows.Count == 0;

    /// <summary>
    /// Fills the Customers section with the shop's groups.
    /// </summary>
    public void FillCustomerGroups(IReadOnlyList<CustomerGroupDto> groups)
    {
        CustomerGroupRows.Clear();
        foreach (var group in groups)
        {
            CustomerGroupRows.Add(new CustomerGroupRow(group));
        }

        OnPropertyChanged(nameof(HasNoCustomerGroups));
    }

    private async Task LoadCustomerGroupsAsync()
    {
        try
        {
            FillCustomerGroups((await _api.CustomerGroupsAsync()).Groups);
            CanChangeCustomerGroups = true;
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            // An older store server: groups are not offered, and a customer's own terms are.
            CanChangeCustomerGroups = false;
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            Shell.Notify(ex.Message, ToastKind.Warning, null);
        }
    }

    [RelayCommand]
    private Task AddCustomerGroupAsync() => EditCustomerGroupAsync(null);

    [RelayCommand]
    private async Task EditCustomerGroupAsync(CustomerGroupRow? row)
    {
        var dialog = new CustomerGroupDialogViewModel(_api, row?.Group);
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } saved)
        {
            return;
        }

        await LoadCustomerGroupsAsync();
        await Shell.RefreshStatusAsync();
        Shell.Notify(row is null
            ? saved.Name + " added. Choose it on a customer's form (Khata › Edit) to give them its terms."
            : $"{saved.Name} saved. Its {saved.Customers} {(saved.Customers == 1 ? "customer has" : "customers have")} its terms from now on, where they have none of their own.",
            ToastKind.Success);
    }

    // Mutual-exclusion pair for the charge kind.
    public bool LateChargeFixed
    {
        get => LateChargeKind == "fixed";
        set => Choose(value, "fixed", v => LateChargeKind = v);
    }

    public bool LateChargePercent
    {
        get => LateChargeKind == "percent";
        set => Choose(value, "percent", v => LateChargeKind = v);
    }

    public string LateChargeValueLabel => LateChargeFixed
        ? "Rupees a bill"
        : "Percent of what is overdue";

    // ---------------- Person-specific PC rules (Rules 02 § 12) ----------------

    /// <summary>The people who do not follow the server rule, by name, with what each may use.</summary>
    public ObservableCollection<PersonPcSummaryRow> PeopleWithPcRules { get; } = [];

    /// <summary>
    /// The shop's active staff, by name, for choosing who an allowance is made for.
    /// </summary>
    public ObservableCollection<StaffSummaryDto> StaffForPcRules { get; } = [];

    public bool HasPeopleWithPcRules => PeopleWithPcRules.Count > 0;

    /// <summary>False against a store server too old to know this rule, so the blocks stay off.</summary>
    public bool PeoplePcRulesKnown => _session.Store.PcAccess?.People is not null;

    /// <summary>
    /// Fills the per-person rows from a freshly read server switch: the people it names, with what
    /// they may use, in the server's own order. A server too old to name anyone leaves the list empty.
    /// </summary>
    public void FillPeople(PcAccessSettingsDto access)
    {
        PeopleWithPcRules.Clear();
        foreach (var person in access.People ?? Array.Empty<PersonPcRulesDto>())
        {
            PeopleWithPcRules.Add(new PersonPcSummaryRow(person.StaffId, person.DisplayName,
                StaffRoles.Label(person.Role).TrimEnd('s'), person.Summary));
        }

        OnPropertyChanged(nameof(HasPeopleWithPcRules));
        OnPropertyChanged(nameof(PeoplePcRulesKnown));
    }

    private async Task LoadStaffForPcRulesAsync()
    {
        if (!IsOwner)
        {
            // Person-specific rules are the owner's to set.
            return;
        }

        await RunAsync(async () =>
        {
            var staff = await _api.StaffAsync();
            StaffForPcRules.Clear();
            // Active people only, sorted by name.
            foreach (var person in staff.Where(s => s.IsActive).OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                StaffForPcRules.Add(person);
            }
        });
    }

    [RelayCommand]
    private Task EditPersonPcRulesAsync(PersonPcSummaryRow? row)
        => row is null ? Task.CompletedTask : OpenPersonPcRulesAsync(row.StaffId, row.Name);

    [RelayCommand]
    private Task AddPersonPcRulesAsync()
        => StaffForPcRule is null ? Task.CompletedTask : OpenPersonPcRulesAsync(StaffForPcRule.Id, StaffForPcRule.DisplayName);

    private async Task OpenPersonPcRulesAsync(Guid staffId, string name)
    {
        var dialog = new PersonPcRulesDialogViewModel(_api, staffId, name);
        await dialog.LoadAsync();
        if (await Shell.ShowDialogAsync(dialog) && dialog.Saved is { } saved)
        {
            Shell.Notify(name + ": " + saved.Summary + ".", ToastKind.Success,
                "The store server applies it at every sign-in and request; signed in where they no longer may, they are signed out there.");
            await RunAsync(async () => FillPcAccess(await _api.PcAccessAsync()));
            await Shell.RefreshStatusAsync();
        }
    }

    // ---------------- Cloud copy of backups (Rules 02 § 56) ----------------
    // Server status only: copying itself, the quota and the outbox are not this PC's work.

    /// <summary>
    /// The backup copies kept on PriveLio Cloud.
    /// </summary>
    public ObservableCollection<CloudCopyRow> CloudCopies { get; } = new();

    /// <summary>Whether this account may switch the shop's cloud copy on or off.</summary>
    public bool CanSwitchCloudCopy => CanConfigure && _session.Can("account.manage");

    /// <summary>Restoring is its own feature (§ 56): an account that lacks it never sees the button.</summary>
    public bool CanDownloadCloudCopy => _session.Can("backup.restore");

    /// <summary>Whether this store server reports the PriveLio Cloud copy at all (older ones do not).</summary>
    public bool CloudCopyKnown => Backups?.Cloud != null;

    public string CloudCopyLabel => Backups?.Cloud?.State switch
    {
        "copied" => "On PriveLio Cloud",
        "uploading" => "Copying",
        "waiting" => "Waiting",
        "failed" => "Not copied",
        "unavailable" => "Cannot copy",
        _ => "Off",
    };

    public string CloudCopyTone => Backups?.Cloud?.State switch
    {
        "copied" => "success",
        "uploading" or "waiting" => "info",
        "failed" or "unavailable" => "danger",
        _ => "muted",
    };

    public string CloudCopyText
    {
        get
        {
            var cloud = Backups?.Cloud;
            if (cloud is null)
            {
                return "The store server is an older version: it does not copy backups to PriveLio Cloud. Update it to use this.";
            }

            var last = cloud.LastCopyAtUtc is { } at
                ? $" Last copy on PriveLio Cloud: {at.ToLocalTime():dd-MM-yyyy h:mm tt}, {cloud.LastCopyFile}"
                  + (cloud.LastCopyBytes is { } bytes ? ", " + Size(bytes) + "." : ".")
                : string.Empty;

            return cloud.State switch
            {
                // A copy in flight says how much of the new copy is up so far (§ 56: its progress feedback).
                "uploading" when cloud.UploadingBytes > 0
                    => $"{cloud.Message} {Size(cloud.UploadedBytes)} of {Size(cloud.UploadingBytes)} sent.{last}",
                "off" => cloud.Message,
                _ => cloud.Message + last,
            };
        }
    }

    public string CloudUsageText
    {
        get
        {
            var cloud = Backups?.Cloud;
            return cloud is { QuotaBytes: > 0 }
                ? $"PriveLio Cloud keeps {Size(cloud.UsedBytes ?? 0)} of this business's {Size(cloud.QuotaBytes!.Value)} for backup copies."
                : string.Empty;
        }
    }

    /// <summary>The copy's progress bar: filled only while a copy is in flight; 0 otherwise.</summary>
    public int CloudCopyPercent => Backups?.Cloud is { State: "uploading", UploadingBytes: > 0 } cloud
        ? (int)Math.Min(100L, cloud.UploadedBytes * 100 / cloud.UploadingBytes)
        : 0;

    /// <summary>Shows the bar only while a copy is actually going up.</summary>
    public bool CloudCopyUploading => Backups?.Cloud?.State == "uploading";

    /// <summary>An owner may copy again when the last attempt did not land (§ 56 acceptance: retried later or on demand).</summary>
    public bool CanRetryCloudCopy => CanConfigure
        && Backups?.Cloud?.State is "failed" or "waiting" or "uploading";

    /// <summary>
    /// Raises every computed bit of the cloud copy's status together, so the sheet never shows a half of it.
    /// </summary>
    private void ShowCloudCopyStatus()
    {
        foreach (var property in new[]
        {
            nameof(CloudCopyLabel), nameof(CloudCopyTone), nameof(CloudCopyText), nameof(CloudUsageText),
            nameof(CloudCopyPercent), nameof(CloudCopyUploading), nameof(CanRetryCloudCopy), nameof(CloudCopyKnown),
        })
        {
            OnPropertyChanged(property);
        }
    }
}
