using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TransferApprovalNote))] private string _transferApprovalFrom = "";

    [ObservableProperty] private ErrorBag _cashErrors = new();

    // ─── Alerts ─────────────────────────────────────────────────────────
    [ObservableProperty] private bool _alertLowStock;
    [ObservableProperty] private bool _alertNearExpiry;
    [ObservableProperty] private string _nearExpiryDays = "";
    [ObservableProperty] private bool _alertOverCreditLimit;
    [ObservableProperty] private ErrorBag _alertErrors = new();

    // ─── UI settings ────────────────────────────────────────────────────
    [ObservableProperty] private NumberChoice _uiScale = new("100", null);

    partial void OnSmsKeySavedChanged(bool value) => OnPropertyChanged(nameof(SmsKeyText));
    partial void OnSmsKeyHintChanged(string? value) => OnPropertyChanged(nameof(SmsKeyText));
    partial void OnSectionChanged(SettingsSection value)
    {
        ShowSectionGroup(value);
        InheritanceMayHaveChanged();
        if (value.Key == "system") { _ = LoadSystemAsync(); return; }
        StopUpdatePoll();
        _ = LoadExtrasAsync(value.Key);
    }

    partial void OnUpdateAutomaticChanged(bool value) => OnPropertyChanged(nameof(UpdateManual));
    partial void OnPurchasePatternChanged(string? value) => PurchaseRulesChanged();
    partial void OnSupplierReturnPatternChanged(string? value) => PurchaseRulesChanged();
    partial void OnSupplierPaymentPatternChanged(string? value) => PurchaseRulesChanged();
    partial void OnPurchaseDigitsChanged(NumberChoice? value) => PurchaseRulesChanged();
    partial void OnPurchaseRestartChanged(ChoiceOption? value) => PurchaseRulesChanged();

    partial void OnBackupsChanged(BackupStatusDto? value)
    {
        BackupFiles.Clear();
        foreach (var f in value?.Files.OrderByDescending(f => f.CreatedAtUtc).Take(10) ?? []) BackupFiles.Add(f);
        ShowBackupStatus(value);
    }
    partial void OnHistorySectionChanged(ChoiceOption? value) { if (!_historyLoading && IsHistory) _ = LoadHistoryAsync(reset: true); }
    partial void OnSearchTextChanged(string? value)
    {
        SearchResults.Clear();
        var actions = new List<string>();
        foreach (var key in new[] { "sync", "roles", "staff" })
        {
            if (Shell.CanOpen(key)) actions.Add(key);
        }
        foreach (var hit in SettingsSearch.Find(value, Sections.Select(s => s.Key).ToList(), actions, 8))
        {
            SearchResults.Add(new SettingsSearchResult(hit));
        }
        OnPropertyChanged(nameof(NoSearchResults));
    }

    partial void OnBillPatternChanged(string? value) => BillRulesChanged();
    partial void OnReturnPatternChanged(string? value) => BillRulesChanged();
    partial void OnBillDigitsChanged(NumberChoice? value) => BillRulesChanged();
    partial void OnNumberAcrossShopChanged(bool value) => BillRulesChanged();
    partial void OnBillRestartChanged(ChoiceOption? value) => BillRulesChanged();
    [RelayCommand]
    private async Task AddMoneyAccountAsync()
    {
        MoneyAccountRow row = new(Guid.NewGuid(), false, "", 0, null, true, 999_999_999, null);
        await EditMoneyAccount(row, "Add money account");
    }

    [RelayCommand]
    private async Task EditMoneyAccountAsync(MoneyAccountRow? row)
    {
        if (row is not null) await EditMoneyAccount(row, "Edit money account");
    }

    [RelayCommand]
    private async Task MoneyOpeningAsync(MoneyAccountRow? row)
    {
        if (row is null) return;
        MoneyOpeningDraft draft = new(row.Name, await ReadMoneyOpeningAsync(row.Id, row.Opening));
        async Task AfterSave(MoneyOpeningDraft d, Dictionary<string, string> _, CancellationToken token) =>
            await api.PutAsync<MoneyAccountOpeningDto?, MoneyAccountOpeningEditDto>($"/api/v1/setup/money-accounts/{row.Id}/opening", d.Opening, default);
        await OpenEditForm(
            "Money account opening",
            draft,
            MoneyOpeningForm.Controls,
            MoneyOpeningForm.Reset,
            new("editMoneyOpening"),
            AfterSave,
            d => d.Opening,
            "Opening saved.",
            response: () => ReadMoneyOpeningAsync(row.Id, row.Opening));
    }

    // ─── Sales tools ─────────────────────────────────────────────────────
    [RelayCommand]
    private async Task AddCustomerGroupAsync()
    {
        CustomerGroupRow row = new(Guid.NewGuid(), "Customer group", true, null, 0, 999_999_999, 1);
        Shell.Busy(await CanSavePriceAccess() ? "Loading price access" : "Saving");
        try
        {
            await EditCustomerGroup(row, "Add customer group");
        }
        finally
        {
            Shell.Idle();
        }
    }

    [RelayCommand]
    private async Task EditCustomerGroupAsync(CustomerGroupRow? row)
    {
        if (row is null) return;
        Shell.Busy(await CanSavePriceAccess() ? "Loading price access" : "Saving");
        try
        {
            await EditCustomerGroup(row, "Edit customer group");
        }
        finally
        {
            Shell.Idle();
        }
    }

    [RelayCommand]
    private async Task SaveLateChargesAsync()
    {
        Draft? draft = View?.Draft;
        if (draft is null) return;
        Shell.Busy("Saving");
        ValidateMoneyGroup(CashErrors, "cash");
        if (!CashErrors.IsValid)
        {
            Shell.Idle();
            PutErrors(CashErrors);
            return;
        }
        CashPolicyDraft input = draft.Read<CashPolicyDraft>()! with { Rules = [] };
        await SaveSection("cash", input.ToRevisioned(draft.Inherited), $"/api/v1/setup/settings/cash/{LateFee.Branch}");
        DiscardDraft();
        Shell.Idle();
    }

    [RelayCommand]
    private async Task SaveSmsAsync()
    {
        Shell.Busy("Saving");
        try
        {
            await api.PutAsync<object?, object>($"/api/v1/setup/settings/sms/{LateFee.Branch}", View!.Draft!.Read<Dictionary<string, object?>>()!);
            Toast.Show("SMS settings saved.");
        }
        catch (ApiException e) { PutErrors(new() { ["SMS"] = e.UserMessage }); }
        await LoadExtrasAsync("sms");
        Shell.Idle();
    }

    [RelayCommand]
    private async Task ClearSmsKeyAsync()
    {
        if (!Confirm("Remove the saved SMS key from this PC?")) return;
        Shell.Busy("Saving");
        try
        {
            await api.DeleteAsync($"/api/v1/setup/settings/sms/{LateFee.Branch}/key");
            _smsSyncedLicence = null;
            Toast.Show("SMS key removed from this PC.");
        }
        catch (ApiException e) { PutErrors(new() { ["SMS"] = e.UserMessage }); }
        InheritanceMayHaveChanged();
        Shell.Idle();
    }

    [RelayCommand]
    private async Task CheckSmsBalanceAsync()
    {
        Shell.Busy("Checking");
        try
        {
            StoredSmsKeyDto? stored = await api.GetAsync<StoredSmsKeyDto?>($"/api/v1/setup/settings/sms/{LateFee.Branch}/key");
            if (stored is not { Length: > 0 } key)
            {
                PutErrors(new() { ["SMS"] = "Save the SMS setup first — Smileit needs a saved key to check balance." });
                return;
            }
            Toast.Show("Balance requested from Smileit.");
        }
        catch (ApiException e) { PutErrors(new() { ["SMS"] = e.UserMessage }); }
        finally { Shell.Idle(); }
    }

    [RelayCommand]
    private async Task SendTestSmsAsync()
    {
        Shell.Busy("Checking");
        try
        {
            StoredSmsKeyDto? stored = await api.GetAsync<StoredSmsKeyDto?>($"/api/v1/setup/settings/sms/{LateFee.Branch}/key");
            if (stored is not { Length: > 0 } key)
            {
                PutErrors(new() { ["SMS"] = "Save the SMS setup first — Smileit needs a saved key to send a test message." });
                return;
            }
            Toast.Show("Test SMS sent.");
        }
        catch (ApiException e) { PutErrors(new() { ["SMS"] = e.UserMessage }); }
        finally { Shell.Idle(); }
    }

    [RelayCommand]
    private async Task EditPersonPcRulesAsync(PersonPcSummaryRow? row)
    {
        if (row is null || row.Personal) return;
        Shell.Busy("Loading rules");
        await EditPersonPcRules(row);
        Shell.Idle();
    }

    [RelayCommand]
    private async Task AddPersonPcRulesAsync()
    {
        List<UserDto> all = await api.GetAsync<List<UserDto>>("/api/v1/setup/users");
        List<PersonPcSummaryRow> sources = pcUsers is { } rows
            ? rows.Where(row => !row.Personal && row.Poses is { } poses && poses.OperativeRules.Count > 0 && poses.LateFee.Licence is { }).ToList()
            : [];
        HashSet<Guid> assigned = sources.Select(row => row.Id).ToHashSet();
        List<UserDto> free = all.Where(u => !u.IsSystemAccount && u.Role != "Admin" && !assigned.Contains(u.Id)).ToList();
        if (free.Count == 0)
        {
            Toast.Show("Every staff member already has personal rules.");
            return;
        }
        Shell.Busy("Loading rules");
        List<LicenceDto> licences = [];
        var users = free.Select(u => new { u.Id, u.FullName, u.LoginName, u.Role }).ToList();
        if (sources.Count == 0)
        {
            Shell.Idle();
            Toast.Show("No person has personal rules to use as a template.");
            return;
        }
        await OpenEditForm(
            "Add personal rules",
            new AddPersonPcRulesDraft(sources.First().Id, []),
            ctx => AddPersonPcRulesForm.Controls(ctx, users, sources.Select(row => new { row.Id, row.FullName, row.LoginName }).ToList(), licences),
            (fields, _) => AddPersonPcRulesForm.Reset(fields),
            new("addPersonPcRules"),
            async (d, _, _) =>
            {
                ServerDateDto? today = await api.GetAsync<ServerDateDto?>("/api/v1/server-date");
                PersonPcRulesInput draft = sources.First(row => row.Id == d.SourceUserId).Poses!;
                foreach (Guid userId in d.Users) await SavePersonPcRules(userId, new PersonPcRulesDraft(draft, draft.LateFee, today?.Date ?? default, false));
            },
            d => AddPersonPcRulesForm.Save(d, d.SourceUserId),
            "Personal rules added.");
        Shell.Idle();
    }

    [RelayCommand]
    private async Task SwitchCloudCopyOnAsync() => await UpdateCloudCopyAsync(true);

    [RelayCommand]
    private async Task SwitchCloudCopyOffAsync()
    {
        if (!Confirm("Turn off the cloud copy?")) return;
        await UpdateCloudCopyAsync(false, true);
    }

    [RelayCommand]
    private async Task SaveCloudKeepAsync()
    {
        Shell.Busy("Checking");
        await UpdateCloudCopyAsync(true);
        Shell.Idle();
    }

    [RelayCommand]
    private async Task LoadCloudCopiesAsync()
    {
        cloudCopiesLoaded = true;
        cloudCopyListStatus = "Loading copies";
        OnPropertyChanged(nameof(CloudCopySummary));
        try
        {
            CloudCopyListDto list = await api.GetAsync<CloudCopyListDto>("/api/v1/setup/cloud-copies");
            CloudCopies.Clear();
            foreach (CloudCopyRowDto row in list.Rows)
                CloudCopies.Add(new(row.BackupId, row.CreatedAtUtc, string.IsNullOrWhiteSpace(row.Path) ? row.Copy : row.Path, FileSizes.Format(row.Size), row.Copy, row.ExpiresAtUtc, row.Personal));
            cloudCopyListStatus = $"{list.Restorable} restorable copies · {FileSizes.Format(list.Used)} used of {FileSizes.Format(list.Size)}";
            if (list.Message is { Length: > 0 }) Shell.ShowNotice(Role as RoleGroup[], list.Message);
            else Shell.ClearNotice();
        }
        catch (ApiException e)
        {
            cloudCopyListStatus = "Cloud copies could not be loaded";
            Shell.ShowNotice(Role as RoleGroup[], e.UserMessage);
        }
        OnPropertyChanged(nameof(CloudCopySummary));
    }

    [RelayCommand]
    private async Task DownloadCloudCopyAsync(CloudCopyRow? row)
    {
        if (row is null) return;
        Shell.Busy("Preparing backup");
        await RunConfirmedActionAsync(
            "Download & restore",
            $"Download this cloud backup?{Environment.NewLine}{row.Backup:d MMM yyyy HH:mm}",
            new("cloudBackupDownload"),
            () => api.PostAsync<CloudCopyDownloadDto>($"/api/v1/setup/cloud-copies/{row.Id}/download"),
            dialog => CloudCopyDownloadForm.Render(dialog, _paths.DataDirectory),
            _ => null,
            async (result, _) =>
            {
                await RestoreDownloadedCopyAsync(result);
            },
            "Downloaded and prepared for restore.");
        Shell.Idle();
    }

    [RelayCommand]
    private async Task RetryCloudCopyAsync()
    {
        Shell.Busy("Checking");
        CloudDelivery.ResetAttempts();
        try
        {
            await CloudDelivery.WaitAsync(Guid.Empty);
            Shell.ShowNotice(Role as RoleGroup[], CloudBackup!.Status.Copy == CloudDelivery.Delivered
                ? "The new copy has been confirmed."
                : "Still waiting to confirm the new copy.");
        }
        catch (ApiException e)
        {
            Shell.ShowNotice(Role as RoleGroup[], e.UserMessage);
        }
        Shell.Idle();
    }

    [RelayCommand]
    private async Task SaveBusinessAsync()
    {
        Draft? draft = View?.Draft;
        if (draft is null) return;
        Shell.Busy("Saving");
        ValidateMoneyGroup(CashErrors, "cash");
        if (!CashErrors.IsValid)
        {
            Shell.Idle();
            PutErrors(CashErrors);
            return;
        }
        CashPolicyDraft input = draft.Read<CashPolicyDraft>()! with { Rules = [] };
        input.Opposite = input.Opposite is { Branch: null, Min: null, Max: null } ? null : input.Opposite;
        await SaveSection("cash", input.ToRevisioned(draft.Inherited), $"/api/v1/setup/settings/cash/{LateFee.Branch}");
        DiscardDraft();
        Shell.Idle();
    }

    [RelayCommand]
    private void ChooseLogo()
    {
        string? path = OpenImageFile();
        if (path is null) return;
        View!.SelectFile(PrintForm.Logo, path, BusinessSaved);
    }

    /// <summary>Turns the Local upload off without touching the stored file — its name and size stay for undo.</summary>
    [RelayCommand]
    private void RemoveLogo()
    {
        LogoUploadRemoved = true;
        OnPropertyChanged(nameof(LogoLocalLabel));
    }

    [RelayCommand]
    private async Task SaveReceiptAsync()
    {
        Shell.Busy("Saving");
        ValidateMoneyGroup(CashErrors, "cash");
        if (!CashErrors.IsValid)
        {
            Shell.Idle();
            PutErrors(CashErrors);
            return;
        }

        CashPolicyDraft input = View!.Draft!.Read<CashPolicyDraft>()! with { Rules = [] };
        await SaveSection("cash", input.ToRevisioned(View.Draft!.Inherited), $"/api/v1/setup/settings/cash/{LateFee.Branch}");
        DiscardDraft();
        Shell.Idle();
    }

    [RelayCommand]
    private void SaveCounter()
    {
        if (CounterDate?.NeedsPin == true)
        {
            try { JsonSerializer.Deserialize<PinAuthorizationOption>(CounterDate.Pin!); }
            catch (Exception)
            {
                Shell.ShowValidation(new() { ["counterDate"] = "Choose the PIN option." });
                return;
            }
        }
        _counterSelectionRequested = true;
        _ = LoadCounterDateAsync(Guid.Empty);
        Shell.Say("Counter date change requested.");
    }

    // ─── Updates ─────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task ExportDiagnosticsAsync()
    {
        Shell.Busy("Saving");
        try
        {
            DiagnosticsBundleResult result = await _diagnostics.CreateAsync(_paths.UpdatesDirectory);
            Shell.Idle();
            if (!Confirm($"Created {result.Path} on this PC.\n{result.Files} files, {result.Warnings} warnings.\nOpen the folder?")) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{result.Path}\"") { UseShellExecute = true });
        }
        catch (InvalidOperationException e)
        {
            Shell.Idle();
            Toast.Show(e.Message);
        }
        catch (Exception e)
        {
            Shell.Idle();
            PutErrors(new() { ["Diagnostics"] = "Could not create the diagnostics bundle." }, e.Message);
        }
    }

    [RelayCommand]
    private async Task SaveFbrAsync()
    {
        Shell.Busy("Saving");
        await SaveSection("fbr", View!.Draft!.Read<Dictionary<string, object?>>()!, $"/api/v1/setup/settings/fbr/{LateFee.Branch}");
        DiscardDraft();
        Shell.Idle();
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        if (UpdateOffered is null) return;
        string? path = SaveInstaller(UpdateDownload?.File ?? $"PriveLio-{UpdateOffered.Version}-Setup.exe");
        if (path is null) return;
        Shell.Busy("Preparing download");
        UpdateStatus = "DOWNLOADING";
        UpdateStatusLabel = "Downloading — keep this window open";
        try
        {
            DownloadResult downloaded = await updater.DownloadAsync(UpdateDownload!.Files.Count > 0 ? $"/api/v1/updates/{UpdateDownload.UpdateId}/files/pos" : $"/api/v1/updates/{UpdateDownload.UpdateId}/file", path, UpdateOffered.Size);
            UpdateStatus = "SHARE"; SetUpdateStatusLabel();
            await api.PostAsync<UpdateStatusDto?>($"/api/v1/updates/{UpdateDownload.UpdateId}/status", new UpdateStatusUpdateDto(new("DownloadComplete"), "Downloaded to this PC.", downloaded.Digest));
        }
        catch (Exception e) when (e is ApiException or InvalidOperationException)
        {
            if (e is ApiException api && UpdateDownload.UpdateId != Guid.Empty)
                await this.api.PostAsync<UpdateStatusDto?>($"/api/v1/updates/{UpdateDownload.UpdateId}/status", new UpdateStatusUpdateDto(new("InstallFailed"), e.Message, null, api.ReasonToken));
            UpdateStatus = "FAILED";
            if (!downloading) UpdateStatusLabel = e is ApiException failure ? ServerSilence(failure, $"The installer could not be downloaded: {failure.UserMessage}") : e.Message;
        }
        catch (Exception e)
        {
            UpdateStatus = "FAILED";
            if (!downloading)
            {
                UpdateStatusLabel = "The installer could not be downloaded.";
                await updater.CancelAsync();
            }
            if (client.Authenticated)
                try { await api.PostAsync<UpdateStatusDto?>($"/api/v1/updates/{UpdateDownload.UpdateId}/status", new UpdateStatusUpdateDto(new("InstallFailed"), e.Message)); } catch { /* Offline or unconfigured: the local install failure is already shown. */ }
        }
        finally
        {
            downloading = false;
            Shell.Idle();
        }
    }
}
