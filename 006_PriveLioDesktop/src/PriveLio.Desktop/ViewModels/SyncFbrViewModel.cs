using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Sync &amp; FBR page: what this store is paired with and since when, the pairing
/// fields, the sync state, pause and daily schedule, the resend of everything, records the cloud
/// refused, the cloud's changes to settle, the fiscal documents and profile, backups and the
/// licence line.</summary>
public sealed partial class SyncFbrViewModel : PageViewModel
{
    private readonly Session session;
    private readonly StoreApi api;

    [ObservableProperty]
    private LicenceDto? _licence;
    [ObservableProperty]
    private BackupStatusDto? _backups;
    /// <summary>The store's saved tax profile: its fiscal mode (<c>pral</c>, <c>mock</c> or off),
    /// read when the page loads and after the fiscal setup form is saved.</summary>
    [ObservableProperty]
    private TaxProfileDto? _taxProfile;

    public SyncFbrViewModel(ShellViewModel shell, Session session, StoreApi api)
        : base(shell)
    {
        this.session = session;
        this.api = api;
    }

    public override string Title => "Sync & FBR";
    public override string Subtitle => "Cloud connection, fiscal integration and this store's identity";

    public StoreInfoDto Store => session.Store;
    public CloudStatusDto Cloud => session.Store.Cloud;

    /// <summary>The most recent fiscal documents for this store, eight at most, each with its
    /// status and its own action.</summary>
    public ObservableCollection<FiscalDocumentDto> FiscalDocuments { get; } = [];
    /// <summary>The cloud's changes that were not clean: conflicts waiting for a decision and the
    /// other outcomes listed with them.</summary>
    public ObservableCollection<CloudChangeRow> CloudChanges { get; } = [];
    public int ConflictCount => CloudChanges.Count(c => c.Status == "conflict");

    /// <summary>Conflicts first, then everything else that was not clean; twelve rows at most.
    /// Each row knows whether this session may settle it.</summary>
    private async Task LoadChangesAsync()
    {
        var conflicts = await api.CloudChangesAsync("conflict");
        var other = await api.CloudChangesAsync();
        CloudChanges.Clear();
        foreach (var c in conflicts.Concat(other.Where(r => r.Status != "conflict")).Take(12))
        {
            CloudChanges.Add(new CloudChangeRow(c, session.Can(CloudChangeRow.SettlePermission(c.Kind))));
        }

        OnPropertyChanged(nameof(ConflictCount));
    }

    /// <summary>"Keep the cloud's": the cloud's change is applied on top of this PC's; a settings
    /// change refreshes the store status right away.</summary>
    [RelayCommand]
    private Task UseCloudChangeAsync(CloudChangeRow? change) => SettleAsync(change, use: "cloud");

    /// <summary>"Keep this PC's": the outcome is recorded locally and the cloud is told at the
    /// next sync.</summary>
    [RelayCommand]
    private Task KeepLocalAsync(CloudChangeRow? change) => SettleAsync(change, use: "local");

    private async Task SettleAsync(CloudChangeRow? row, string use)
    {
        if (row is null)
        {
            return;
        }

        var change = row.Change;
        var ok = await RunAsync(async () =>
        {
            await api.ResolveCloudChangeAsync(change.Id, use);
        });
        if (!ok)
        {
            return;
        }

        Shell.Notify(
            use == "cloud"
                ? $"{change.Subject}: the cloud's change is applied on top of this PC's."
                : $"{change.Subject}: this PC's version is kept.",
            ToastKind.Success,
            "PriveLio Cloud is told at the next sync.");
        if (use == "cloud" && row.IsSettings)
        {
            await Shell.RefreshStatusAsync();
        }

        await RunAsync(LoadChangesAsync);
    }

    /// <summary>Whether the saved tax profile is in test mode (the mock).</summary>
    public bool IsFiscalTestMode => TaxProfile?.Mode == "mock";
    /// <summary>Whether this store runs as an FBR POS of its own (<c>pral</c> mode).</summary>
    public bool IsFbrPos => session.Store.Fiscal.Mode == "pral";
    /// <summary>Name of the store's fiscal mode, for the headline.</summary>
    public string FiscalLabel => session.Store.Fiscal switch
    {
        { Mode: "pral", Environment: "sandbox" } => "FBR sandbox",
        { Mode: "pral" } => "FBR POS",
        { Mode: "mock" } => "Test mode",
        _ => "Not configured",
    };
    /// <summary>Tone of the fiscal headline: success when live on FBR, accent for the sandbox or
    /// test mode, warning otherwise.</summary>
    public string FiscalTone => session.Store.Fiscal.Mode switch
    {
        "pral" when session.Store.Fiscal.Environment != "sandbox" => "success",
        "pral" or "mock" => "accent",
        _ => "warning",
    };
    /// <summary>Invoices still waiting to go to FBR.</summary>
    public int FbrWaiting => session.Store.Fiscal.Waiting;
    /// <summary>Whether an FBR POS store has invoices waiting to go to FBR.</summary>
    public bool HasFbrWaiting => IsFbrPos && FbrWaiting > 0;
    /// <summary>Jumps to Sales filtered to invoices still waiting for FBR.</summary>
    [RelayCommand]
    private async Task ShowNotYetWithFbrAsync()
    {
        await Shell.NavigateAsync("sales");
        if (Shell.Page is SalesViewModel sales)
        {
            sales.NotYetWithFbr = true;
        }
    }

    /// <summary>Jumps to Settings on the FBR section.</summary>
    [RelayCommand]
    private async Task FbrSettingsAsync()
    {
        await Shell.NavigateAsync("settings");
        if (Shell.Page is SettingsViewModel settings)
        {
            settings.Section = settings.Sections.Single(s => s.Key == "fbr");
        }
    }

    private async Task LoadFiscalAsync()
    {
        TaxProfile = await api.TaxProfileAsync();
        FiscalDocuments.Clear();
        foreach (var document in (await api.FiscalDocumentsAsync()).Take(8))
        {
            FiscalDocuments.Add(document);
        }
    }

    partial void OnTaxProfileChanged(TaxProfileDto? value)
    {
        OnPropertyChanged(nameof(IsFiscalTestMode));
        OnPropertyChanged(nameof(IsFbrPos));
        OnPropertyChanged(nameof(FiscalLabel));
        OnPropertyChanged(nameof(FiscalTone));
        OnPropertyChanged(nameof(FbrWaiting));
        OnPropertyChanged(nameof(HasFbrWaiting));
    }

    /// <summary>Opens the fiscal profile form for the saved tax profile; once saved, the store
    /// status and the fiscal documents are read again.</summary>
    [RelayCommand]
    private async Task FiscalSetupAsync()
    {
        var current = TaxProfile;
        if (current is null)
        {
            return;
        }

        var dialog = new FiscalProfileDialogViewModel(api, current);
        if (!await Shell.ShowDialogAsync(dialog))
        {
            return;
        }

        await Shell.RefreshStatusAsync();
        await RunAsync(LoadFiscalAsync);
        Shell.Notify(IsFiscalTestMode ? "Fiscal test mode is on: new sales go to the mock. Nothing is sent to FBR." : "Fiscal handling is off.", ToastKind.Success);
    }

    /// <summary>One fiscal document's own action: "Send now" for a failed one, "Check now" for one
    /// whose outcome is unknown. An FBR document with an unknown outcome is resolved through its
    /// own dialog.</summary>
    [RelayCommand]
    private async Task FiscalActionAsync(FiscalDocumentDto? doc)
    {
        if (doc is null)
        {
            return;
        }

        FiscalDocumentDto? done = null;
        if (doc is { Status: "unknown_outcome", Mode: "pral" })
        {
            var dialog = new ResolveFiscalDialogViewModel(api, doc);
            if (!await Shell.ShowDialogAsync(dialog))
            {
                return;
            }

            done = dialog.Resolved;
        }
        else if (!await RunAsync(async () =>
                 {
                     done = doc.Status == "unknown_outcome"
                         ? await api.ReconcileFiscalAsync(doc.Id)
                         : await api.SendFiscalNowAsync(doc.Id);
                 }))
        {
            await RunAsync(LoadFiscalAsync);
            return;
        }

        if (done is not null)
        {
            Shell.Notify(
                $"{done.Usin ?? done.SaleNumber}: {done.Status.Replace('_', ' ')}. {done.LastMessage}",
                done.Status == "accepted" ? ToastKind.Success : ToastKind.Info);
            await Shell.RefreshStatusAsync();
            await RunAsync(LoadFiscalAsync);
        }
    }

    public string BackupSummary
    {
        get
        {
            if (Backups is not { } b)
            {
                return string.Empty;
            }

            var last = b.LastBackupAtUtc is { } at
                ? $"Last backup {at.ToLocalTime():dd-MM-yyyy h:mm tt} ({b.LastBackupFile})."
                : "No backup yet.";
            return last + $" Every {b.EveryHours:0} hours, kept in {b.Folder}"
                + (b.CopyTo is null ? "." : $" and copied to {b.CopyTo}.");
        }
    }

    public string BackupTone => Backups is not { Encrypted: true }
        ? "warning"
        : "success";

    public string BackupLabel => Backups is not { Encrypted: true }
        ? "Not encrypted"
        : "Encrypted";

    partial void OnBackupsChanged(BackupStatusDto? value)
    {
        OnPropertyChanged(nameof(BackupSummary));
        OnPropertyChanged(nameof(BackupTone));
        OnPropertyChanged(nameof(BackupLabel));
    }

    [RelayCommand]
    private async Task BackUpNowAsync()
    {
        BackupFileDto? made = null;
        var ok = await RunAsync(async () => { made = await api.BackUpNowAsync(); });
        if (!ok || made is null)
        {
            return;
        }

        Shell.Notify(
            "Backup " + made.Name + " saved" + (made.Encrypted ? ", encrypted." : ". Set a backup password to encrypt backups."),
            made.Encrypted ? ToastKind.Success : ToastKind.Warning);
        await RunAsync(async () => { Backups = await api.BackupsAsync(); });
    }

    /// <summary>Sets, changes or removes the backup password through its own dialog; the saved
    /// backup status comes back from it.</summary>
    [RelayCommand]
    private async Task BackupPasswordAsync()
    {
        var dialog = new BackupPasswordDialogViewModel(api);
        if (!await Shell.ShowDialogAsync(dialog))
        {
            return;
        }

        if (dialog.Saved is { } status)
        {
            Backups = status;
            Shell.Notify("Backup password set: new backups are encrypted. Keep the password written down away from the shop.", ToastKind.Success);
        }
    }

    public string LicenceLine => LicenceWords.StatusLine(Licence);
    public string LicenceTone => LicenceWords.Tone(Licence);

    partial void OnLicenceChanged(LicenceDto? value)
    {
        OnPropertyChanged(nameof(LicenceLine));
        OnPropertyChanged(nameof(LicenceTone));
    }

    /// <summary>Whether this session may open the plan page from here.</summary>
    public bool CanOpenPlan => session.Can("account.manage");

    /// <summary>Whether this session may ask for the current licence instead: it cannot open the
    /// plan, but may configure a paired store.</summary>
    public bool CanCheckLicence => !CanOpenPlan && CanConfigure && IsPaired;

    [RelayCommand]
    private Task OpenPlanAsync() => Shell.NavigateAsync("plan");

    [RelayCommand]
    private Task RefreshLicenceAsync() => RunAsync(async () => Licence = await api.RefreshLicenceAsync());

    public bool CanConfigure => session.Can("store.configure");
    public bool IsPaired => Cloud.State != "not_connected";
    public bool ShowPairForm => CanConfigure && (!IsPaired || Repairing);

    public string StateLabel => Freshness.Label(Cloud.State);
    public string StateTone => Freshness.Tone(Cloud);

    /// <summary>When sync last talked to the cloud, or that it never did.</summary>
    public string LastSyncText => Cloud.LastSyncUtc is { } at
        ? $"Last successful sync {at.ToLocalTime():d MMM yyyy, h:mm tt} ({Freshness.Ago(at)})."
        : IsPaired ? "Paired. Nothing has been sent yet." : "Last sync: never.";

    public string ExplainText => Cloud.State switch
    {
        "connected" => "Sales, returns, purchases, payments and stock changes are sent to PriveLio Cloud in the background. Billing never waits for it.",
        "licence_only" => "Offline edition: this store is paired with PriveLio Cloud only to activate and renew its licence. Sales, stock and khata stay on this PC and are not sent to the cloud.",
        "cloud_expired" => (Cloud.Detail ?? "The cloud plan ended: syncing stopped.") + " Billing, returns, purchases, reports, exports and backups carry on as before.",
        "stale" => "The store keeps working. Records wait on this PC and are sent as soon as the cloud answers again.",
        "paused" => "Billing, returns, purchases, the day book and backups carry on as always. Records wait on this PC and go to PriveLio Cloud in order once sync is resumed.",
        "error" => "The store keeps working and nothing is lost. The last attempt did not complete; it is retried automatically.",
        _ => "This store works fully without internet: billing, returns, purchases, day book and printing all run on the store PC. Pair it with PriveLio Cloud to see its figures remotely.",
    };

    /// <summary>Records the cloud refused for good: they stay in the outbox with the reason and are
    /// not sent again by themselves.</summary>
    public ObservableCollection<OutboxEventDto> DeadLetters { get; } = [];
    public bool HasDeadLetters => DeadLetters.Count > 0;

    public override async Task LoadAsync()
    {
        await Shell.RefreshStatusAsync();
        Licence = session.Store.Licence;
        if (CanConfigure)
        {
            await RunAsync(async () => { Backups = await api.BackupsAsync(); });
            await RunAsync(LoadFiscalAsync);
        }

        if (Cloud.CloudUrl is { } url)
        {
            CloudUrl = url;
            await RunAsync(LoadChangesAsync);
        }

        DeadLetters.Clear();
        if (CanConfigure && Cloud.DeadLetters > 0)
        {
            await RunAsync(async () =>
            {
                foreach (var item in await api.CloudEventsAsync("dead_letter", 100))
                {
                    DeadLetters.Add(item);
                }
            });
        }

        Changed();
    }

    #region Pairing

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPairForm))]
    private bool _repairing;
    [ObservableProperty]
    private string _cloudUrl = "https://";
    [ObservableProperty]
    private string _pairingCode = string.Empty;
    [ObservableProperty]
    private ErrorBag _fieldErrors = ErrorBag.Empty;

    [RelayCommand]
    private void StartRepair()
    {
        Repairing = true;
    }

    [RelayCommand]
    private void CancelRepair()
    {
        Repairing = false;
        FieldErrors = ErrorBag.Empty;
    }

    [RelayCommand]
    private async Task PairAsync()
    {
        FieldErrors = ErrorBag.Empty;
        if (string.IsNullOrWhiteSpace(PairingCode))
        {
            FieldErrors = new ErrorBag(new Dictionary<string, string> { ["pairingCode"] = "Enter the code shown in PriveLio Cloud." });
            return;
        }

        var ok = await RunAsync(
            async () =>
            {
                try
                {
                    await api.PairCloudAsync(new PairStoreRequest(
                        CloudUrl.Trim(),
                        PairingCode.Trim()));
                }
                catch (ApiException ex) when (ex.Code == "validation.failed")
                {
                    FieldErrors = ErrorBag.From(ex.Error.Details);
                    throw;
                }
            },
            "Store paired with PriveLio Cloud. Sending waiting records now.");

        if (ok)
        {
            PairingCode = string.Empty;
            Repairing = false;
            await SyncNowAsync();
        }
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        await RunAsync(async () =>
        {
            // A big outbox drains a batch at a time; keep going until nothing waits (or stops helping).
            var total = 0;
            SyncResultDto result;
            do
            {
                result = await api.SyncCloudAsync();
                total += result.Acknowledged;
            }
            while (result.State == "connected" && result.Sent > 0 && total < 20000);

            if (result.State == "connected")
            {
                Shell.Notify(
                    total == 0 ? "Everything is already in the cloud." : $"Sent {total} record(s) to PriveLio Cloud.",
                    ToastKind.Success,
                    result.Received > 0 ? $"{result.Received} change(s) came from the cloud; see below." : null);
            }
            else if (result.State != "not_connected")
            {
                Shell.Notify(result.Detail ?? "The cloud did not accept everything.", ToastKind.Warning, "Records stay on this PC and are retried.");
            }
        });
        await LoadAsync();
    }

    private void Changed()
    {
        foreach (var name in new[] { nameof(Store), nameof(Cloud), nameof(IsPaired), nameof(ShowPairForm), nameof(StateLabel), nameof(StateTone), nameof(LastSyncText), nameof(ExplainText), nameof(HasDeadLetters), nameof(IsFbrPos), nameof(FiscalLabel), nameof(FiscalTone), nameof(FbrWaiting), nameof(HasFbrWaiting) })
        {
            OnPropertyChanged(name);
        }

        SyncControlsChanged();
    }

    /// <summary>The resend of everything to the cloud, as the cloud status reports it.</summary>
    public ResendStatusDto? Resend => Cloud.Resend;
    public bool ShowResend => Resend is not null;
    public bool CanResend => IsPaired && CanConfigure && session.Can("account.manage")
        && Store.Sync is not null
        && !Cloud.Paused
        && Cloud.State is not ("licence_only" or "cloud_expired")
        && Resend?.Active != true;
    public bool CanStopResend => Resend is { State: "running" } && session.Can("account.manage");
    public bool ResendRunning => Resend?.Active == true;
    public int ResendPercent => Resend?.Percent ?? 0;

    /// <summary>Tone of the resend line: info while it runs and while the cloud rebuilds, success
    /// once it is done, warning if it was stopped, danger if it did not finish, muted
    /// otherwise.</summary>
    public string ResendTone => Resend?.State switch
    {
        "running" or "stopping" or "rebuilding" => "info",
        "done" => "success",
        "stopped" => "warning",
        "failed" => "danger",
        _ => "muted",
    };

    public string ResendLabel => Resend?.State switch
    {
        "running" => "Sending",
        "stopping" => "Stopping",
        "rebuilding" => "Cloud rebuilding",
        "done" => "Sent again",
        "stopped" => "Stopped",
        "failed" => "Did not finish",
        _ => string.Empty,
    };

    /// <summary>What the resend did, in plain words: how much was sent, what the cloud did not
    /// have, what it already had and what it holds differently.</summary>
    public string ResendText
    {
        get
        {
            if (Resend is not { } r)
            {
                return string.Empty;
            }

            var head = $"Started {r.StartedAtUtc.ToLocalTime():dd MMM, h:mm tt}" + (string.IsNullOrEmpty(r.StartedBy) ? "" : $" by {r.StartedBy}") + ".";
            var tail = $"{r.Sent:N0} of {r.Total:N0} records sent: {r.Accepted:N0} the cloud did not have, {r.Known:N0} it already had (kept once, never counted twice)"
                + (r.Conflicts > 0 ? $", {r.Conflicts:N0} it holds differently (kept on this PC)." : ".");
            var what = Resend.State switch
            {
                "running" => $"Sending everything again, between the normal sync rounds. {tail} {head}",
                "stopping" => $"Stopping: PriveLio Cloud is told at the next round. {tail}",
                "rebuilding" => $"All sent. PriveLio Cloud is rebuilding this branch's figures from everything it holds now. {tail}",
                "done" => $"Sent again {r.FinishedAtUtc?.ToLocalTime():dd MMM, h:mm tt}. {tail}" + (r.Accepted != 0 ? " The portal's figures were rebuilt." : " The cloud had everything already: nothing changed there."),
                "stopped" => $"Stopped {r.FinishedAtUtc?.ToLocalTime():dd MMM, h:mm tt}. {tail} The cloud rebuilt its figures from what it got.",
                _ => $"Did not finish. {tail}",
            };
            return what + (string.IsNullOrEmpty(r.Note) ? string.Empty : " " + r.Note);
        }
    }

    [RelayCommand]
    private async Task ResendAsync()
    {
        var confirmed = await Shell.ShowDialogAsync(new ConfirmDialogViewModel(
            "Send everything to PriveLio Cloud again?",
            "For when PriveLio Cloud lost records, or this branch was paired again. The store PC sends every record it holds again, from the first, in small batches between the normal sync rounds; billing goes on. PriveLio Cloud keeps what it already has once (nothing is counted twice), takes what it lost, and rebuilds this branch's figures. Fresh copies of the items, settings and staff list go too. It carries on after a restart, and you can stop it.",
            "Send everything again"));
        if (!confirmed)
        {
            return;
        }

        if (await RunAsync(() => api.StartResendAsync()))
        {
            Shell.Notify("Sending everything to PriveLio Cloud again. It carries on by itself; this page shows how far it is.", ToastKind.Success);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task StopResendAsync()
    {
        if (await RunAsync(() => api.StopResendAsync()))
        {
            Shell.Notify("Stopping: PriveLio Cloud rebuilds its figures from what it got so far. You can start again later.", ToastKind.Warning);
            await LoadAsync();
        }
    }

    /// <summary>Tells the UI about the resend bindings that a refreshed store head or a command
    /// finish can change without the whole page reloading.</summary>
    private void ResendChanged()
    {
        foreach (var name in new[]
        {
            nameof(Resend), nameof(ShowResend), nameof(CanResend), nameof(CanStopResend),
            nameof(ResendRunning), nameof(ResendPercent), nameof(ResendTone), nameof(ResendLabel), nameof(ResendText),
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>What is holding the cloud link up, in plain words; only for the error and stale
    /// states.</summary>
    public string? ProblemText => Cloud.State is "error" or "stale"
        ? SyncProblems.Explain(Cloud.Detail)
        : null;

    /// <summary>Whether the raw detail is shown: there is one and sync is not paused.</summary>
    public bool ShowDetail => !string.IsNullOrEmpty(Cloud.Detail) && !Cloud.Paused;

    #endregion

    #region Pause

    /// <summary>Whether sync is paused.</summary>
    public bool IsPaused => Cloud.Paused;

    /// <summary>Pausing needs the power to configure the store, a paired store with sync settings,
    /// and a connection that is neither licence-only nor on an ended cloud plan.</summary>
    public bool CanPause => CanConfigure && IsPaired && Store.Sync is not null
        && Cloud.State is not ("licence_only" or "cloud_expired");
    public bool CanResume => CanConfigure && IsPaused;
    public bool CanPauseNow => CanPause && !IsPaused;
    public string PausedText
    {
        get
        {
            if (Cloud is { Paused: true, PausedUntilUtc: var until } && until is { } untilResume)
            {
                return $"Sync is paused until {PakistanTime.Clock(untilResume)} by the shop's daily hours (below). It resumes by itself then and sends what waited; billing goes on. Resume sync to send now, until the hours end.";
            }

            if (!Cloud.Paused)
            {
                return string.Empty;
            }

            var by = Cloud.PausedBy is null ? string.Empty : $" by {Cloud.PausedBy}";
            var when = Cloud.PausedAtUtc is { } at ? $" since {at.ToLocalTime():dd MMM, h:mm tt}" : string.Empty;
            return $"Sync is paused{by}{when}. Nothing is sent to PriveLio Cloud or fetched from it until it is resumed; billing goes on and records wait safely on the store PC. The licence is still checked.";
        }
    }

    #endregion

    #region Schedule

    /// <summary>The daily hours in which sync pauses by itself; editable where pausing is allowed
    /// and the sync settings carry a schedule.</summary>
    public bool CanSchedule => CanPause && Store.Sync?.Schedule is not null;

    public string ScheduleNote => ScheduleOn
        ? $"Every day sync pauses by itself at {ScheduleFrom.Trim()} and resumes at {ScheduleTo.Trim()} (Pakistan time), then sends what waited. "
          + "Pause and Resume above still work; resuming during the hours sends until they end. Billing never waits for sync."
        : "Off: sync runs all day unless someone pauses it. For a metered connection, choose the hours it should not use the internet.";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleNote))]
    private bool _scheduleOn;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScheduleNote))]
    private string _scheduleFrom = SyncScheduleDto.Default.From;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScheduleNote))]
    private string _scheduleTo = SyncScheduleDto.Default.To;
    [ObservableProperty]
    private ErrorBag _scheduleErrors = ErrorBag.Empty;
    private int _scheduleShownVersion = -1;

    /// <summary>Fills the form from the saved settings once per saved version, so reopening
    /// the page shows what is actually scheduled, and a failed save keeps what was typed.</summary>
    private void ScheduleFromStore()
    {
        if (Store.Sync is not { Schedule: { } schedule, Version: var version } || version == _scheduleShownVersion)
        {
            return;
        }

        _scheduleShownVersion = version;
        (ScheduleOn, ScheduleFrom, ScheduleTo) = (schedule.On, schedule.From, schedule.To);
        ScheduleErrors = ErrorBag.Empty;
    }

    [RelayCommand]
    private async Task SaveScheduleAsync()
    {
        var (schedule, errors) = BuildSchedule(ScheduleOn, ScheduleFrom, ScheduleTo);
        ScheduleErrors = new ErrorBag(errors);
        if (schedule is null)
        {
            return;
        }

        var ok = await RunAsync(
            async () =>
            {
                try
                {
                    // A fresh read of the settings, so the save carries the current version and pause state.
                    var current = await api.SyncSettingsAsync();
                    await api.SaveSyncSettingsAsync(new SaveSyncSettingsRequest(
                        current.Paused,
                        current.Version,
                        schedule));
                }
                catch (ApiException ex) when (ex.Code == "validation.failed")
                {
                    ScheduleErrors = ErrorBag.From(ex.Error.Details);
                    throw;
                }
            });

        if (ok)
        {
            Shell.Notify(
                schedule.On ? $"Saved: sync pauses by itself every day from {schedule.From} to {schedule.To}. Billing goes on; records wait on the store PC." : "Saved: sync no longer pauses by itself.",
                ToastKind.Success);
            _scheduleShownVersion = -1;
            await LoadAsync();
        }
    }

    /// <summary>The schedule form's own rules: both times recognised and not the same. Parsing
    /// is culture-independent and accepts hours with or without a zero (<see cref="CleanTime"/>).</summary>
    public static (SyncScheduleDto? Schedule, IReadOnlyDictionary<string, string> Errors) BuildSchedule(bool on, string from, string to)
    {
        var errors = new Dictionary<string, string>();
        var cleanFrom = CleanTime(from);
        var cleanTo = CleanTime(to);
        if (cleanFrom is null)
        {
            errors["from"] = "Enter a time such as 09:00.";
        }

        if (cleanTo is null)
        {
            errors["to"] = "Enter a time such as 21:00.";
        }
        else if (cleanFrom == cleanTo)
        {
            errors["to"] = "Choose another time than the pause.";
        }

        return errors.Count > 0 ? (null, errors) : (new SyncScheduleDto(on, cleanFrom!, cleanTo!), errors);
    }

    /// <summary>"09:00" or "9:00"; the saved text is the two-digit form, so a setting reads the
    /// same whoever typed it.</summary>
    internal static string? CleanTime(string text) => System.TimeOnly.TryParseExact(
            text.Trim(),
            new[] { "HH:mm", "H:mm" },
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var time)
        ? time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        : null;

    #endregion

    #region Unpair

    /// <summary>Whether the link to PriveLio Cloud can be removed from this store: a paired store,
    /// a session that may configure it and manage the account, and sync settings to write the
    /// removal into.</summary>
    public bool CanUnpair => IsPaired && CanConfigure && session.Can("account.manage")
        && Store.Sync is not null;

    /// <summary>"Unpaired ..." while no pairing is held: the day the link was removed.</summary>
    public string? UnpairedText => !IsPaired && Cloud.UnpairedAtUtc is { } at
        ? $"Unpaired from PriveLio Cloud on {at.ToLocalTime():dd MMM yyyy, h:mm tt}. Everything is still on this PC; pair again with a new code to carry on where it stopped."
        : null;

    [RelayCommand]
    private async Task RetryRefusedAsync()
    {
        RetryDeadLettersDto? done = null;
        if (!await RunAsync(async () =>
            {
                done = await api.RetryDeadLettersAsync(new RetryDeadLettersRequest(null));
            }) || done is null)
        {
            return;
        }

        Shell.Notify(
            done.Retried == 0
                ? "No refused records to send again."
                : $"{done.Retried} refused {(done.Retried == 1 ? "record goes" : "records go")} to PriveLio Cloud again, as {(done.Retried == 1 ? "it was" : "they were")}.",
            ToastKind.Info,
            "If the cloud still refuses one, it comes back here with the reason.");

        // A push right away, so the result reads on this page.
        if (!IsPaused)
        {
            await SyncNowAsync();
        }
        else
        {
            await LoadAsync();
        }
    }

    /// <summary>Records refused by the cloud can be started again by hand.</summary>
    public bool CanRetryRefused => CanConfigure && HasDeadLetters;

    [RelayCommand]
    private Task PauseSyncAsync() => SetPausedAsync(true);

    [RelayCommand]
    private Task ResumeSyncAsync() => SetPausedAsync(false);

    private async Task SetPausedAsync(bool paused)
    {
        var ok = await RunAsync(async () =>
        {
            // Based on a fresh read of the settings version, never the session head.
            var current = await api.SyncSettingsAsync();
            await api.SaveSyncSettingsAsync(new SaveSyncSettingsRequest(paused, current.Version));
        });
        if (ok)
        {
            Shell.Notify(
                paused
                    ? "Sync paused: nothing goes to PriveLio Cloud until you resume it. Billing goes on; records wait on the store PC."
                    : $"Sync resumed{(session.Store.Sync?.ResumedUntilUtc is { } until ? $" until {PakistanTime.Clock(until)}, when the shop's daily hours pause it again" : string.Empty)}: what waited is being sent now.",
                paused ? ToastKind.Warning : ToastKind.Success);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task UnpairAsync()
    {
        // The store status is read again first, so the dialog works from the latest cloud and licence state.
        await Shell.RefreshStatusAsync();
        var dialog = new UnpairDialogViewModel(api, session.Store.Cloud, session.Store.Licence);
        if (!await Shell.ShowDialogAsync(dialog))
        {
            return;
        }

        if (dialog.Unpaired is { } done)
        {
            Shell.Notify(
                done.Message,
                done.CloudTold ? ToastKind.Success : ToastKind.Warning);
            await LoadAsync();
        }
    }

    #endregion

    public void ShowStoreAgain() => Changed();

    /// <summary>Fields a schedule or resend change can touch without the page reloading, raised
    /// here at the end of a refresh.</summary>
    private void SyncControlsChanged()
    {
        foreach (var name in new[]
        {
            nameof(ProblemText), nameof(IsPaused), nameof(CanPause), nameof(CanResume), nameof(CanPauseNow),
            nameof(PausedText), nameof(CanUnpair), nameof(UnpairedText), nameof(CanRetryRefused), nameof(ShowDetail),
            nameof(CanSchedule),
        })
        {
            OnPropertyChanged(name);
        }

        ScheduleFromStore();
        ResendChanged();
    }
}
