/*
 * Dialog view model for finishing a restore. LoadAsync fetches a RestoreFinishDto, stores it in
 * State and copies its recovery items and counters into Items and Rows through Fill. Most display
 * properties are derived from State and are refreshed by the change notifications on it. Pairing,
 * batch recovery, marking an item handled, and checking or finishing each call the API through
 * TryAsync, then replace State and refill the collections from the answer. A non-preview finish
 * that comes back no longer pending runs the optional callback and then closes the dialog through
 * Complete.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Domain;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Finish a restore; after a cloud backup this is the second part.</summary>
public sealed partial class RestoreFinishViewModel : DialogViewModel
{
    private readonly IRestoreFinishApi _api;
    /// <summary>
    /// Optional callback, awaited just before Complete when a real finish comes back no longer
    /// pending.
    /// </summary>
    private readonly Func<Task>? _finished;

    /// <summary>
    /// Every property listed here reads State, so replacing State refreshes all of them at once;
    /// MarkText depends on Rows and is also raised in Fill.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCloud), nameof(NumbersHeading),
        nameof(NeedsPairing), nameof(CanRecover), nameof(RecoveryText),
        nameof(RecoveryTone), nameof(ShowSkip), nameof(MarkText), nameof(CloudNote),
        nameof(IsFinished), nameof(FinishedText))]
    private RestoreFinishDto? _state;

    /// <summary>
    /// True selects finishing with a restore mark. UseTyped is its inverse, so two radio buttons
    /// can bind to one field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseTyped))]
    private bool _useMark;

    /// <summary>
    /// Sent as the skip-recovery flag with every check and finish request.
    /// </summary>
    [ObservableProperty]
    private bool _skipRecovery;

    [ObservableProperty]
    private string _cloudUrl;

    [ObservableProperty]
    private string _pairingCode;

    /// <summary>What is being recovered right now, while it runs.</summary>
    [ObservableProperty]
    private string? _progress;

    public RestoreFinishViewModel(IRestoreFinishApi api, Func<Task>? finished = null)
    {
        _api = api;
        _finished = finished;
        // Both start empty so the Trim calls in PairAsync never see null. LoadAsync later sets
        // CloudUrl from the state.
        _cloudUrl = string.Empty;
        _pairingCode = string.Empty;
    }

    public override string Title => "Finish the restore";
    public override double Width => 820;

    /// <summary>Where each counter was, for checking the backup's numbers.</summary>
    public ObservableCollection<RestoreCounterRow> Rows { get; } = [];

    /// <summary>What the old PC sent to the cloud after the backup.</summary>
    public ObservableCollection<RecoveryItemDto> Items { get; } = [];

    public bool UseTyped
    {
        get => !UseMark;
        set => UseMark = !value;
    }

    public bool ShowCloud => State?.BackupWasPaired == true;

    /// <summary>"Bill numbers" when there is no cloud step, otherwise numbered 2.</summary>
    public string NumbersHeading => ShowCloud ? "2. Bill numbers" : "Bill numbers";

    /// <summary>
    /// Pairing is offered only for a pending restore of a paired backup that this PC has not paired
    /// again, and only before recovery has started or after it failed.
    /// </summary>
    public bool NeedsPairing => State is { BackupWasPaired: true, Paired: false, Pending: true }
        && State.Recovery.State is null or "failed";

    /// <summary>
    /// Recovery can start or resume once this PC is paired, including after a run reported running
    /// or failed. The done, partly and skipped states hide it.
    /// </summary>
    public bool CanRecover => State is { BackupWasPaired: true, Paired: true, Pending: true }
        && State.Recovery.State is null or "running" or "failed";

    /// <summary>
    /// Same recovery states as CanRecover, but shown whether or not this PC is paired yet.
    /// </summary>
    public bool ShowSkip => State is { BackupWasPaired: true, Pending: true }
        && State.Recovery.State is null or "running" or "failed";

    public bool IsFinished => State is { Pending: false };

    public string FinishedText
    {
        get
        {
            // Empty until the server reports the restore is no longer pending. FinishedAtUtc is
            // shown in local time, and if it is null the date part is simply blank.
            if (State is not { Pending: false } done)
            {
                return string.Empty;
            }
            return $"Finished {done.FinishedAtUtc?.ToLocalTime():dd-MM-yyyy h:mm tt} by "
                + $"{done.FinishedBy}"
                + (done.FinishedHow == "mark"
                    ? $", with restore mark {done.RestoreMark}."
                    : ", with the last numbers printed.")
                + " Bills can be made again.";
        }
    }

    public string? CloudNote => State?.CloudNote;

    /// <summary>
    /// Running, unknown states and a missing State all fall back to neutral.
    /// </summary>
    public string RecoveryTone => State?.Recovery.State switch
    {
        "done" => "success",
        "partly" or "skipped" => "warning",
        "failed" => "danger",
        _ => "neutral",
    };

    public string RecoveryText
    {
        get
        {
            var recovery = State?.Recovery;
            if (recovery is null)
            {
                return string.Empty;
            }
            // While running, Applied and Listed are added together, so 150 applied and 3 listed
            // reads "Recovering… 153 records so far." With no state yet, the text depends on
            // pairing: a paired PC is told to recover, and an unpaired one is told how to get a
            // pairing code.
            return recovery.State switch
            {
                "done" =>
                    $"Recovered from PriveLio Cloud: {Count(recovery.Applied, "record")} put back "
                    + "with their own numbers.",
                "partly" =>
                    $"Recovered from PriveLio Cloud: {Count(recovery.Applied, "record")} put back; "
                    + $"{Count(recovery.Listed, "record")} could not be put back by itself "
                    + "(below).",
                "skipped" =>
                    "Finished without recovering: what the old PC sent after the backup is only "
                    + "in PriveLio Cloud.",
                "failed" => recovery.Note ?? "The recovery stopped. Try again.",
                "running" =>
                    $"Recovering… {Count(recovery.Applied + recovery.Listed, "record")} so far.",
                _ => State is { Paired: true }
                    ? "This PC is paired again. Recover what the old store PC sent to PriveLio "
                      + "Cloud after the backup: bills, returns, payments, stock and khata come "
                      + "back with their own numbers. Do not type those bills in again."
                    : "This shop was paired with PriveLio Cloud. The PriveLio team hands the branch "
                      + "over to this PC and gives you a pairing code: pair this PC with it here, "
                      + "then recover.",
            };
        }
    }

    public string MarkText
    {
        get
        {
            // Only the first counter's next bill is quoted, so the text stays empty until counters
            // are loaded.
            if (Rows.Count == 0)
            {
                return string.Empty;
            }
            var first = Rows[0];
            return $"Every count goes on in a new block of numbers that nothing given before can "
                + $"be in: the next bill on {first.Name} is {first.MarkBill}. "
                + "Choose this when nobody can read the last bill numbers from the receipts or "
                + "FBR's records. Numbers get one digit longer.";
        }
    }

    /// <summary>
    /// Count(1, "record") gives "1 record"; 1500 gives "1,500 records", with separators from the
    /// current culture. Zero also takes the plural.
    /// </summary>
    private static string Count(int n, string one) => n == 1 ? $"1 {one}" : $"{n:#,##0} {one}s";

    public async Task LoadAsync()
    {
        // The assignment runs inside TryAsync, so the rows are refreshed only when the call
        // succeeded. CloudUrl is overwritten from the server on each load and is left blank when
        // the server has none.
        if (await TryAsync(async () => State = await _api.RestoreFinishAsync()) && State is not null)
        {
            Fill(State);
            CloudUrl = State.CloudUrl ?? string.Empty;
        }
    }

    private void Fill(RestoreFinishDto state)
    {
        // Items always mirror the latest state exactly.
        Items.Clear();
        foreach (var i in state.Recovery.Items)
        {
            Items.Add(i);
        }

        // Reload refreshes what is on screen; same counters keep what the person typed.
        if (Rows.Count == 0 || Rows.Count != state.Counters.Count)
        {
            // A different number of counters means the list changed, so the rows are rebuilt and
            // any typed values are lost.
            Rows.Clear();
            foreach (var counter in state.Counters)
            {
                Rows.Add(new RestoreCounterRow(counter));
            }
        }
        else
        {
            foreach (var row in Rows)
            {
                // When the counts match, each row is matched by CounterId and updated in place. A
                // row whose counter is no longer there keeps its old values.
                var counter = state.Counters.FirstOrDefault(c => c.CounterId == row.CounterId);
                if (counter is not null)
                {
                    row.Update(counter);
                }
            }
        }
        // MarkText reads Rows rather than State, so it needs its own notification after the rows
        // change.
        OnPropertyChanged(nameof(MarkText));
    }

    [RelayCommand]
    private async Task PairAsync()
    {
        // Both fields are trimmed before sending. On success the code is cleared and the whole
        // state is reloaded, so NeedsPairing and CanRecover switch over.
        if (await TryAsync(() => _api.PairCloudAsync(
                new PairStoreRequest(CloudUrl.Trim(), PairingCode.Trim()))))
        {
            PairingCode = string.Empty;
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task RecoverAsync()
    {
        // Apply batch by batch; shows what is happening while it runs.
        for (var i = 0; i < 2000; i++)
        {
            // Each pass sends a request carrying 200 and gets back the new state. The loop stops
            // on a failed call, a null answer, any state other than running, or after 2000 passes.
            RestoreFinishDto? step = null;
            if (!await TryAsync(async () => step =
                    await _api.RecoverFromCloudAsync(new RecoverFromCloudRequest(200)))
                || step is null)
            {
                break;
            }
            State = step;
            Fill(step);
            // Progress holds the running text only while recovery runs, and it is cleared after
            // the loop however the loop ended.
            Progress = step.Recovery.State == "running" ? RecoveryText : null;
            if (step.Recovery.State != "running")
            {
                break;
            }
        }
        Progress = null;
    }

    [RelayCommand]
    private async Task HandledAsync(RecoveryItemDto? item)
    {
        // A null item does nothing. Otherwise the server's answer after marking the item handled
        // replaces State and refills the lists.
        if (item is not null
            && await TryAsync(async () => State = await _api.RecoveryItemHandledAsync(item.Id))
            && State is not null)
        {
            Fill(State);
        }
    }

    [RelayCommand]
    private Task CheckAsync() => SendAsync(preview: true);

    [RelayCommand]
    private Task FinishAsync() => SendAsync(preview: false);

    private async Task SendAsync(bool preview)
    {
        // Old field errors are cleared first, so after OnFieldErrors runs only errors from this
        // answer stay visible.
        foreach (var row in Rows)
        {
            row.BillError = row.ReturnError = null;
        }

        // Blank turns empty or whitespace entries into null and trims the rest, so untyped
        // counters are sent as missing rather than as empty text.
        var request = new FinishRestoreRequest(
            UseMark ? "mark" : "typed",
            Rows.Select(r => new RestoreCounterInput(
                    r.CounterId, Blank(r.TypedBill), Blank(r.TypedReturn)))
                .ToList(),
            SkipRecovery, preview);

        RestoreFinishDto? answer = null;
        // Check sends preview true and only refreshes the screen. Finish leaves the dialog only
        // when the server reports the restore is no longer pending, and it awaits the callback
        // first.
        if (await TryAsync(async () => answer = await _api.FinishRestoreAsync(request))
            && answer is not null)
        {
            State = answer;
            Fill(answer);
            // Recovery still running: stay on screen. Finished: leave.
            if (!preview && !answer.Pending)
            {
                if (_finished is not null)
                {
                    await _finished();
                }
                Complete();
            }
        }
    }

    private static string? Blank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    protected override void OnFieldErrors(ApiException ex)
    {
        // Rows were sent in this order, so index i in keys such as counters[i].lastBill maps back
        // to row i. For the bill, a key built from the row name is the fallback.
        for (var i = 0; i < Rows.Count; i++)
        {
            Rows[i].BillError = ex.Field($"counters[{i}].lastBill")
                ?? ex.Field("counter." + Rows[i].Name);
            Rows[i].ReturnError = ex.Field($"counters[{i}].lastReturn");
        }

        // A required row left blank that still has no bill error gets the first counter detail
        // whose text contains the row name up to " (". For example, "Counter 1 (front)" is matched
        // as "Counter 1".
        foreach (var row in Rows.Where(r => r.BillError is null && r.Required
                                            && string.IsNullOrWhiteSpace(r.TypedBill)))
        {
            row.BillError = ex.Error.Details
                .Where(d => d.Key.StartsWith("counter", StringComparison.Ordinal))
                .Select(d => d.Value?.ToString())
                .FirstOrDefault(v => v is not null
                    && v.Contains(row.Name.Split(" (")[0], StringComparison.Ordinal));
        }
    }
}
