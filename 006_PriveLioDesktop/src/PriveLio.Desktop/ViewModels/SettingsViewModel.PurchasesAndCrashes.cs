/*
 * Continues the settings screen: purchase numbering with a delayed server preview, the branch
 * transfer rules, loading of the products, buying and business sections, crash reports, the idle
 * sign-out limits, and backups and restore. Opening a section raises OnSectionChanged, and
 * LoadExtrasAsync then picks that section's loader. Most loaders first fill from the session's
 * store payload, or from a Default when it is missing, and then re-read from the server for users
 * who may configure. For purchase numbers, each change is checked locally, then sent for a preview
 * after a 350 ms pause. _purchasePreviewWait cancels an earlier pending preview, and
 * _fillingPurchaseNumbers stops a Fill from counting as a change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel
{
    // 'Numbers you never retype': the next purchase, the next supplier
    // return and the next payment to a supplier, in the pattern each
    // document asked for.
    public bool CanChangePurchaseNumbers => _session.Store.PurchaseNumbers is not null;

    /// <summary>
    /// With no digits chosen 6 is sent, and with no restart chosen "never".
    /// </summary>
    public SavePurchaseNumberSettingsRequest PurchaseNumbersRequest() => new(
        PurchasePattern,
        SupplierReturnPattern,
        SupplierPaymentPattern,
        PurchaseDigits?.Value ?? 6,
        PurchaseRestart?.Value ?? "never",
        _purchaseNumbersVersion);

    public void FillPurchaseNumbers(PurchaseNumberSettingsDto numbers)
    {
        // While the flag is set, PurchaseRulesChanged returns at once. The finally block clears it
        // even if an assignment throws.
        _fillingPurchaseNumbers = true;
        try
        {
            PurchasePattern = numbers.PurchasePattern;
            SupplierReturnPattern = numbers.ReturnPattern;
            SupplierPaymentPattern = numbers.PaymentPattern;
            // Values the lists do not offer fall back to the 6-digit choice and to the first
            // restart choice.
            PurchaseDigits = DigitChoices.FirstOrDefault(d => d.Value == numbers.Digits)
                             ?? DigitChoices.First(d => d.Value == 6);
            PurchaseRestart = RestartChoices.FirstOrDefault(r => r.Value == numbers.Restart)
                              ?? RestartChoices[0];
        }
        finally
        {
            _fillingPurchaseNumbers = false;
        }
        // A preview still waiting is cancelled, so its answer cannot overwrite the numbers just
        // filled.
        _purchasePreviewWait?.Cancel();
        _purchaseNumbersVersion = numbers.Version;
        PurchaseNumberErrors = ErrorBag.Empty;
        // A null Next keeps the numbers already shown.
        NextPurchaseNumbers = numbers.Next ?? NextPurchaseNumbers;
        PurchasePreviewNote = null;
    }

    // The patterns are checked here first; a valid draft is then shown
    // to the store server, which passes over any number a document
    // already has.
    private void PurchaseRulesChanged()
    {
        // The dropdowns are filled from the server's own settings: that is
        // not the owner choosing, and it is no reason to ask the server
        // again.
        if (_fillingPurchaseNumbers)
        {
            return;
        }
        // Each change cancels the preview waiting from the previous one.
        _purchasePreviewWait?.Cancel();
        var draft = PurchaseNumbersRequest();
        var problems = PurchaseNumberFormat.Validate(
            draft.PurchasePattern, draft.ReturnPattern, draft.PaymentPattern,
            draft.Digits, draft.Restart, _session.Store.BranchCode);
        // The error bag is replaced on every change, so it empties once the patterns pass.
        PurchaseNumberErrors = new ErrorBag(problems);
        if (problems.Count > 0)
        {
            NextPurchaseNumbers = null;
            PurchasePreviewNote = "Correct the highlighted pattern to see the next numbers.";
            return;
        }
        PurchasePreviewNote = "Checking with the store server, which passes over any number a document already has…";
        // When the buying page is not on show, the note is set but the server is not asked.
        if (!IsBuying)
        {
            return;
        }
        // Each change gets its own token source, kept in _purchasePreviewWait so the next change
        // or a Fill can cancel it.
        var wait = new CancellationTokenSource();
        _purchasePreviewWait = wait;
        Background.RunAsync(async () =>
        {
            // Task.Delay throws when the token is cancelled, so changes arriving less than 350 ms
            // apart send only the last one. For example, three keystrokes 100 ms apart send one
            // preview.
            await Task.Delay(TimeSpan.FromMilliseconds(350), wait.Token);
            await AskStoreServerForPurchasePreviewAsync(wait.Token);
        }, "background: purchase number preview");
    }

    // The numbers the documents will carry, shown next to the pattern;
    // nothing is numbered until 'Save'.
    public async Task AskStoreServerForPurchasePreviewAsync(CancellationToken ct = default)
    {
        try
        {
            var preview = await _api.PreviewPurchaseNumbersAsync(PurchaseNumbersRequest());
            // The request itself is not given the token, so cancellation is checked once the
            // answer arrives; a stale answer is dropped.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            NextPurchaseNumbers = preview.Next;
            PurchasePreviewNote = null;
        }
        catch (ApiException ex) when (ex.Code == "validation.failed" && !ct.IsCancellationRequested)
        {
            PurchaseNumberErrors = ErrorBag.From(ex.Error.Details);
            NextPurchaseNumbers = null;
            PurchasePreviewNote = ex.Message;
        }
        catch (Exception ex) when ((ex is ApiException or StoreUnreachableException) && !ct.IsCancellationRequested)
        {
            PurchasePreviewNote = "The store server did not answer: the next numbers are shown once it does.";
        }
    }

    [RelayCommand]
    private Task SavePurchaseNumbersAsync() => SaveSectionAsync(
        "Purchase numbers",
        () => _api.SavePurchaseNumberSettingsAsync(PurchaseNumbersRequest()),
        bag => PurchaseNumberErrors = bag,
        _api.PurchaseNumberSettingsAsync,
        FillPurchaseNumbers,
        saved => (saved.Next is not null
                      ? $"Purchase numbers saved: the next purchase is {saved.Next.Purchase}."
                      : "Purchase numbers saved.")
                 + " Purchases, returns and payments already made keep their numbers.");

    // 'Transfers between branches': whether sending out needs a manager,
    // and whether goods from another branch may be counted in short.
    public bool CanChangeTransfers => _session.Store.Transfers is not null;
    // The opposite of TransferReceiveShort: both switches hold one fact.
    public bool TransferReceiveExact { get => !TransferReceiveShort; set => TransferReceiveShort = !value; }
    /// <summary>
    /// Each switch picks one sentence, and a fixed sentence about stock never going below zero is
    /// always added.
    /// </summary>
    public string TransfersNote
        => (TransferSendApproval
               ? "Sending goods to another branch needs a manager: owners and managers send them; anyone else asks a manager to approve that transfer with their PIN."
               : "Anyone who may adjust stock sends goods to another branch, as before.")
           + (TransferReceiveShort
               ? " Goods from another branch may be counted in short, with a note: the missing goods are written off as lost in transit, as before."
               : " Goods from another branch are counted in only in full: anything missing is then recorded as a stock adjustment by someone who may adjust stock.")
           + " A transfer never takes stock below zero: PriveLio refuses any stock movement that would.";

    /// <summary>
    /// The version is kept for the next save, and old errors are cleared.
    /// </summary>
    public void FillTransfers(TransferSettingsDto transfers)
    {
        TransferSendApproval = transfers.SendApproval;
        TransferReceiveShort = transfers.ReceiveShort;
        _transfersVersion = transfers.Version;
        TransferErrors = ErrorBag.Empty;
    }

    [RelayCommand]
    private Task SaveTransfersAsync() => SaveSectionAsync(
        "Transfers between branches",
        () => _api.SaveTransferSettingsAsync(
            new SaveTransferSettingsRequest(TransferSendApproval, TransferReceiveShort, _transfersVersion)),
        bag => TransferErrors = bag,
        _api.TransferSettingsAsync,
        FillTransfers,
        _ => "Saved: transfers between branches follow these rules from now on.");

    // The settings from the store payload are shown at once; where the
    // store server holds these settings, they are then read again from
    // it. A failed refresh keeps what is on screen.
    private async Task LoadProductsBuyingAndBusinessAsync(string section)
    {
        // The payload's parts are shown first, and a Default stands in for any the payload lacks.
        // The CanChange flags are raised because they read the session's store, which may have
        // changed since the page was last open.
        var store = _session.Store;
        switch (section)
        {
            case "products":
                FillBarcodes(store.Barcodes ?? BarcodeRulesDto.Default);
                FillItemDefaults(store.ItemDefaults ?? ItemDefaultsDto.Default);
                FillExpiry(store.Expiry ?? ExpirySettingsDto.Default);
                FillQuickAdd(store.QuickAdd ?? QuickAddSettingsDto.Default);
                FillTaxPrices(store.TaxPrices ?? TaxPricesSettingsDto.Default);
                OnPropertyChanged(nameof(CanChangeTaxPrices));
                OnPropertyChanged(nameof(CanChangeBarcodes));
                OnPropertyChanged(nameof(CanChangeItemDefaults));
                OnPropertyChanged(nameof(CanChangeExpiry));
                OnPropertyChanged(nameof(CanChangeQuickAdd));
                // Only a payload holding Barcodes leads to a server re-read. Quick add and tax
                // prices are read only when their own parts exist. The reads run one after
                // another, so a failure partway leaves the parts already read updated.
                if (store.Barcodes is not null)
                {
                    await RunAsync(async () =>
                    {
                        FillBarcodes(await _api.BarcodeRulesAsync());
                        FillItemDefaults(await _api.ItemDefaultsAsync());
                        FillExpiry(await _api.ExpirySettingsAsync());
                        if (store.QuickAdd is not null)
                        {
                            FillQuickAdd(await _api.QuickAddSettingsAsync());
                        }
                        if (store.TaxPrices is not null)
                        {
                            FillTaxPrices(await _api.TaxPricesAsync());
                        }
                    });
                }
                break;
            case "buying":
                FillBuying(store.Buying ?? BuyingSettingsDto.Default);
                FillPurchaseNumbers(store.PurchaseNumbers ?? PurchaseNumberSettingsDto.Default);
                FillTransfers(store.Transfers ?? TransferSettingsDto.Default);
                OnPropertyChanged(nameof(CanChangeBuying));
                OnPropertyChanged(nameof(CanChangePurchaseNumbers));
                OnPropertyChanged(nameof(CanChangeTransfers));
                // The presence of Buying alone decides whether all three buying reads are made.
                if (store.Buying is not null)
                {
                    await RunAsync(async () =>
                    {
                        var buying = await _api.BuyingSettingsAsync();
                        FillBuying(buying);
                        var numbers = await _api.PurchaseNumberSettingsAsync();
                        FillPurchaseNumbers(numbers);
                        var transfers = await _api.TransferSettingsAsync();
                        FillTransfers(transfers);
                    });
                }
                break;
            case "business":
                FillBusinessDay(store.BusinessDay ?? BusinessDaySettingsDto.Default);
                FillDocuments(store.Documents ?? DocumentSettingsDto.Default);
                FillOpeningHours(store.OpeningHours ?? OpeningHoursDto.Default);
                OnPropertyChanged(nameof(CanChangeBusinessDay));
                OnPropertyChanged(nameof(CanChangeDocuments));
                OnPropertyChanged(nameof(CanChangeOpeningHours));
                // The presence of BusinessDay alone decides whether the day, document and
                // opening-hours reads are made.
                if (store.BusinessDay is not null)
                {
                    await RunAsync(async () =>
                    {
                        var day = await _api.BusinessDaySettingsAsync();
                        FillBusinessDay(day);
                        var documents = await _api.DocumentSettingsAsync();
                        FillDocuments(documents);
                        var hours = await _api.OpeningHoursAsync();
                        FillOpeningHours(hours);
                    });
                }
                break;
        }
    }

    // Crash reports: the latest ones the store server holds, and whether
    // they are sent.
    public ObservableCollection<CrashReportRow> CrashRows { get; } = [];

    /// <summary>
    /// NoCrashReports needs a loaded payload, so before loading neither the list nor the "none"
    /// message shows.
    /// </summary>
    public bool HasCrashReports => CrashRows.Count > 0;

    public bool NoCrashReports => CrashReports is not null && CrashRows.Count == 0;

    /// <summary>
    /// The empty default covers the time before the payload loads and any Sending value not listed.
    /// </summary>
    public string CrashSendingText => CrashReports?.Sending switch
    {
        "on" => "Sending to the PriveLio team",
        "off" => "Kept on this store PC (sending is off)",
        "not_paired" => "Kept on this store PC (not paired with PriveLio Cloud)",
        "offline_edition" => "Kept on this store PC (Offline edition)",
        _ => string.Empty // loading
    };

    public string CrashSendingTone => CrashReports?.Sending == "on" ? "success" : "neutral";

    public string CrashExplanation => CrashReports?.Explanation ?? string.Empty;

    public string CrashLastSent
    {
        get
        {
            if (CrashReports is null)
            {
                return string.Empty;
            }
            // A non-empty last error takes precedence over the last sent time.
            if (CrashReports.LastError is { Length: > 0 } error)
            {
                return "The last try to send did not finish: " + error + " It is tried again later.";
            }
            return CrashReports.LastSentAtUtc is { } sent
                ? $"Last sent {sent.ToLocalTime():dd-MM-yyyy h:mm tt}."
                : string.Empty;
        }
    }

    // The crash reports this PC has not yet delivered to the store server.
    public string ThisPcWaiting
    {
        get
        {
            // A null or empty pending list gives an empty text. One report reads "1 crash report …
            // has", three read "3 crash reports … have".
            var pending = _crashes.Pending();
            return pending is { Count: > 0 }
                ? $"{pending.Count} crash report{(pending.Count == 1 ? string.Empty : "s")} from this PC {(pending.Count == 1 ? "has" : "have")} not reached the store server yet."
                : string.Empty;
        }
    }

    private async Task LoadCrashReportsAsync()
    {
        // This text reads only what is waiting on this PC, so it refreshes even for users who may
        // not configure.
        OnPropertyChanged(nameof(ThisPcWaiting));
        if (!CanConfigure)
        {
            return;
        }
        await RunAsync(async () => ShowCrashReports(await _api.CrashReportsAsync()));
    }

    [RelayCommand]
    private async Task SaveCrashSettingAsync()
    {
        // Saving needs a loaded payload, whose version is sent with the request.
        var current = CrashReports;
        if (current is null)
        {
            return;
        }
        CrashReportsDto? saved = null;
        // The rows and the message change only when Save succeeds and the server returned the new
        // settings. Errors are not shown in a bag here.
        if (await Save(
                async () => saved = await _api.SaveCrashReportSettingsAsync(
                    new SaveCrashReportSettingsRequest(CrashSendEnabled, current.Version)),
                _ => { }) && saved is not null)
        {
            ShowCrashReports(saved);
            Shell.Notify(saved.SendEnabled
                    ? "Crash reports will be sent to the PriveLio team, without customer details."
                    : "Crash reports now stay on this store PC.",
                ToastKind.Success);
        }
    }

    [RelayCommand]
    private void CopyCrashDetails(CrashReportRow? row)
    {
        if (row is null)
        {
            return;
        }
        // Clip.Set reports whether the copy worked, and the message follows that.
        Shell.Notify(Clip.Set(row.Details)
                ? "Copied. Paste it into a message to PriveLio support, or read it out on the phone."
                : "Another program is using the clipboard. Try again.",
            ToastKind.Info);
    }

    private void ShowCrashReports(CrashReportsDto reports)
    {
        CrashRows.Clear();
        // At most 30 reports are listed, in the order the server sends them.
        foreach (var report in reports.Reports.Take(30))
        {
            CrashRows.Add(new CrashReportRow(report));
        }
        CrashSendEnabled = reports.SendEnabled;
        CrashReports = reports;
        OnPropertyChanged(nameof(ThisPcWaiting));
    }

    // The additional tabs: 'Automatic lock' and 'Backups'.
    public bool IsSecurity => Section.Key == "security";

    public bool IsBackups => Section.Key == "backups";

    public IReadOnlyList<NumberChoice> IdleChoices { get; }

    public string ThisPcIdle
    {
        get
        {
            // A null limit means the server keeps none, so this PC never signs out.
            var limit = Shell.IdleMinutes;
            if (limit is null)
            {
                return "The store server keeps no sign-out limit yet: this PC stays signed in.";
            }
            // A till on another PC, or a user who only bills, falls under the counters' limit; any
            // other PC falls under the back office's.
            var whose = _terminal.IsLanTill || Shell.OnlyBills
                ? "the counters' limit: a till on another PC, or someone who only bills"
                : "the back office's limit";
            return $"This PC signs out after {IdleLimit.Words(limit.Value)} without a key or a click ({whose}).";
        }
    }

    [RelayCommand]
    private async Task SaveSecurityAsync()
    {
        SecurityErrors = ErrorBag.Empty;
        // Both dropdowns need a choice, or nothing is sent.
        if (IdleMinutes is not { } backOffice || CounterIdleMinutes is not { } counters)
        {
            return;
        }
        SecuritySettingsDto? saved = null;
        if (await Save(async () => saved = await _api
                    .SaveSecuritySettingsAsync(new SaveSecuritySettingsRequest(backOffice.Value, counters.Value, _securityVersion)),
                bag => SecurityErrors = bag) && saved is not null)
        {
            // After saving, the shell status is refreshed so that Shell.IdleMinutes, which
            // ThisPcIdle reads, follows the new limit.
            FillSecurity(saved);
            await Shell.RefreshStatusAsync();
            OnPropertyChanged(nameof(ThisPcIdle));
            Shell.Notify(
                $"Saved: back-office PCs sign out after {IdleLimit.Words(saved.IdleMinutes)} without use, counters after {IdleLimit.Words(saved.CounterIdleMinutes)}.",
                ToastKind.Success, "Every PC follows it from its next check.");
        }
    }

    private void FillSecurity(SecuritySettingsDto s)
    {
        // Minute values the list does not offer fall back to the default limits' entries.
        IdleMinutes = IdleChoices.FirstOrDefault(c => c.Value == s.IdleMinutes)
                      ?? IdleChoices.First(c => c.Value == SecuritySettingsDto.Default.IdleMinutes);
        CounterIdleMinutes = IdleChoices.FirstOrDefault(c => c.Value == s.CounterIdleMinutes)
                             ?? IdleChoices.First(c => c.Value == SecuritySettingsDto.Default.CounterIdleMinutes);
        _securityVersion = s.Version;
    }

    // ---------------- Backups ----------------

    public System.Collections.ObjectModel.ObservableCollection<BackupFileDto> BackupFiles { get; }

    /// <summary>
    /// Without a schedule summary the text falls back to "Every N hours". The copy folder appears
    /// only when one is set.
    /// </summary>
    public string BackupSummary
    {
        get
        {
            var b = Backups;
            return b is null
                ? string.Empty
                : (b.LastBackupAtUtc is { } last
                      ? $"Last backup {last.ToLocalTime():dd-MM-yyyy h:mm tt} ({b.LastBackupFile})."
                      : "No backup yet.")
                  + " " + (b.Schedule?.Summary ?? $"Every {b.EveryHours:0} hours") + ", kept in " + b.Folder
                  + (b.CopyTo is not null ? " and copied to " + b.CopyTo + "." : ".");
        }
    }

    public string BackupTone => Backups is { Encrypted: true } ? "success" : "warning";

    public string BackupLabel => Backups is { Encrypted: true } ? "Encrypted" : "Not encrypted";

    [RelayCommand]
    private async Task BackUpNowAsync()
    {
        BackupFileDto? made = null;
        // The list of backups is re-read only after a backup was made and returned.
        if (await RunAsync(async () =>
            {
                made = await _api.BackUpNowAsync();
            }) && made is not null)
        {
            Shell.Notify(
                "Backup " + made.Name + " saved" + (made.Encrypted ? ", encrypted." : ". Set a backup password to encrypt backups."),
                made.Encrypted ? ToastKind.Success : ToastKind.Info);
            await RunAsync(async () =>
            {
                Backups = await _api.BackupsAsync();
            });
        }
    }

    /// <summary>
    /// Restoring needs the backup.restore right and the store server running on this PC.
    /// </summary>
    public bool CanRestore => _session.Can("backup.restore") && StoreServerIsHere;

    /// <summary>
    /// The last-restore note shows only for a finished or failed restore, not for one still
    /// running.
    /// </summary>
    public bool ShowLastRestore => LastRestore is { State: "done" or "failed" };

    public string LastRestoreTone => LastRestore?.State == "done" ? "success" : "danger";

    public string LastRestoreText
    {
        get
        {
            // A completed restore with a result names what was restored. NeedsHandover adds the
            // step of pairing with the cloud again.
            if (LastRestore is { State: "done", Result: { } result })
            {
                return $"Last restore: {result.BusinessName} ({result.BranchCode}) from the backup of {result.BackupCreatedAtUtc?.ToLocalTime():dd-MM-yyyy h:mm tt}, restored {result.RestoredAtUtc?.ToLocalTime():dd-MM-yyyy h:mm tt}. "
                       + (result.NeedsHandover
                           ? "Pair this PC with PriveLio Cloud again with the handover code, and set the backup password again."
                           : "Set the backup password again on this PC.");
            }
            return LastRestore is { State: "failed" } failed
                ? "The last restore did not finish: " + failed.Message
                : string.Empty;
        }
    }

    public bool CanFinishRestore => _session.Store.Restore is { FinishPending: true } && _session.Can("backup.restore");

    [RelayCommand]
    private async Task FinishRestoreAsync()
    {
        // The dialog is given the shell's status refresh to call itself, and CanFinishRestore is
        // raised again once it closes.
        var dialog = new RestoreFinishViewModel(_api, Shell.RefreshStatusAsync);
        await dialog.LoadAsync();
        await Shell.ShowDialogAsync(dialog);
        OnPropertyChanged(nameof(CanFinishRestore));
    }

    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        var wizard = Shell.Main.RestoreWizard();
        await wizard.LoadAsync();
        await Shell.ShowDialogAsync(wizard);
    }

    [RelayCommand]
    private async Task BackupPasswordAsync()
    {
        var dialog = new BackupPasswordDialogViewModel(_api);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Saved is { } saved)
        {
            Backups = saved;
            Shell.Notify("Backup password set: new backups are encrypted. Keep the password written down away from the shop.", ToastKind.Success);
        }
    }

    /// <summary>
    /// The load is started and not awaited, so opening a section does not wait on the server.
    /// </summary>
    partial void OnSectionChanged(SettingsSection value) => _ = LoadExtrasAsync(value.Key);

    // The sections re-read when they open. 'Automatic lock' shows the
    // saved values at once, then the store server's own.
    private async Task LoadExtrasAsync(string section)
    {
        // Security and preset load even for users who may not configure; security shows the
        // payload at once before re-reading.
        if (section == "security")
        {
            FillSecurity(_session.Store.Security ?? SecuritySettingsDto.Default);
            OnPropertyChanged(nameof(ThisPcIdle));
            if (CanConfigure)
            {
                await RunAsync(async () => FillSecurity(await _api.SecuritySettingsAsync()));
            }
        }
        else if (section == "preset")
        {
            await LoadPresetAsync();
        }
        else if (section is "payments" or "sales" or "cash" or "alerts" or "money-accounts"
                 && CanConfigure)
        {
            await LoadShopAsync(section);
        }
        else if (section is "business" or "products" or "buying" && CanConfigure)
        {
            await LoadProductsBuyingAndBusinessAsync(section);
        }
        else if (section == "scales" && CanConfigure)
        {
            await Scales.ActivateAsync();
        }
        else if (section == "labels")
        {
            await Labels.ActivateAsync();
        }
        else if (section == "printer")
        {
            Printers.Refresh();
        }
        else if (section == "backups" && CanConfigure)
        {
            // The restore status is read only for users who may restore.
            await RunAsync(async () => Backups = await _api.BackupsAsync());
            if (CanRestore)
            {
                await RunAsync(async () => LastRestore = await _api.RestoreStatusAsync());
            }
        }
        // The remaining sections load last.
        await PrefetchSectionAsync(section);
    }
}
