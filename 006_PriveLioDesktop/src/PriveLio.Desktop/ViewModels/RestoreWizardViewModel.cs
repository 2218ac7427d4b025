using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Restore a backup (V-0019): choose the BACKUP FILE — either from this PC (sent to the
/// store server) or one already on the store server — see what it holds, then restore.
/// The backup password is required only for an encrypted backup (the file's own
/// "encrypted" flag) and the store owner's password is asked only while a store owner is
/// signed in; after the restore has started the wizard waits for the store server to
/// answer again.
/// </summary>
public sealed partial class RestoreWizardViewModel : DialogViewModel
{
    private readonly IRestoreApi _api;
    private readonly Func<Task<bool>> _ensureRunning;
    private readonly Func<Task> _finished;
    private readonly Guid _commandId = Guid.NewGuid();

    public RestoreWizardViewModel(
        IRestoreApi api,
        bool ownerSignedIn,
        Func<Task<bool>> ensureRunning,
        Func<Task> finished)
    {
        _api = api;
        OwnerSignedIn = ownerSignedIn;
        _ensureRunning = ensureRunning;
        _finished = finished;
    }

    public override string Title => "Restore a backup";
    public override double Width => 720;

    /// <summary>True while a store owner has a live session on this PC — that is what
    /// asks for their password on top of the backup password.</summary>
    public bool OwnerSignedIn { get; }

    /// <summary>Which screen of the flow is showing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChoose), nameof(IsReview), nameof(IsRestoring), nameof(IsDone), nameof(StepText))]
    private string _step = "choose";

    public bool InDialog { get; init; } = true;

    /// <summary>The backup files the store server knows about, newest first.</summary>
    public ObservableCollection<RestoreChoice> Choices { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsBackupPassword))]
    private RestoreChoice? _chosen;

    /// <summary>The backup file's own password — required when it is encrypted.</summary>
    public string BackupPassword { get; set; } = string.Empty;

    /// <summary>The store owner's password — required while one is signed in.</summary>
    public string OwnerPassword { get; set; } = string.Empty;

    [ObservableProperty]
    private string _authorityEpoch = string.Empty;

    [ObservableProperty]
    private string _cloudHighestSequence = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Holds), nameof(Made), nameof(HandoverText), nameof(ReplacesText))]
    private RestorePreviewDto? _preview;

    [ObservableProperty]
    private bool _understood;

    [ObservableProperty]
    private string? _progress;

    [ObservableProperty]
    private RestoreStatusDto? _outcome;

    [ObservableProperty]
    private ErrorBag _fieldErrors = ErrorBag.Empty;

    public bool IsChoose => Step == "choose";
    public bool IsReview => Step == "review";
    public bool IsRestoring => Step == "restoring";
    public bool IsDone => Step == "done";

    public string StepText => Step switch
    {
        "choose" => "Step 1 of 3 · Choose the backup",
        "review" => "Step 2 of 3 · Check what it holds",
        "restoring" => "Step 3 of 3 · Restoring",
        _ => "Restored",
    };

    public bool NeedsBackupPassword => Chosen?.Encrypted == true;

    public string Holds => Preview is { } p
        ? $"{p.BusinessName}, branch {p.BranchCode}: {Count(p.Sales, "bill", "bills")} (the last {p.LastBillNumber ?? "none"}" +
          (p.LastBillAtUtc is { } d ? $", {d.ToLocalTime():dd-MM-yyyy h:mm tt}" : string.Empty) + $"), " +
          $"{Count(p.Returns, "return", "returns")}, {Count(p.Products, "item", "items")}, {Count(p.Customers, "customer", "customers")}."
        : string.Empty;

    public string Made => Preview is { } p
        ? $"{(p.CreatedAtUtc is { } d ? $"Made {d.ToLocalTime():dd-MM-yyyy h:mm tt}" : "Date unknown")} ({p.Label}), " +
          $"{(p.Encrypted ? "encrypted" : "not encrypted")}, authority epoch {p.AuthorityEpoch}."
        : string.Empty;

    public string? ReplacesText => Preview is { ReplacesStore: true } p
        ? $"It replaces this store as it is now ({p.CurrentBusinessName}: {Count(p.CurrentSales, "bill", "bills")}, the last {p.CurrentLastBillNumber ?? "none"}). " +
          "A safety backup of the store as it is now is taken first."
        : null;

    /// <summary>The handover instruction (V-0019): a shop paired with the cloud cannot send
    /// anything until the PriveLio team hands the branch over to this PC; they give the
    /// authority epoch and highest sequence that are typed in below.</summary>
    public string? HandoverText => Preview is { CloudPaired: true } p
        ? $"This shop is paired with PriveLio Cloud. Before it can send anything again, the PriveLio team must hand the branch over to this PC. Tell them: " +
          $"\"Restoring {p.BusinessName}, branch {p.BranchCode}, from the backup of {p.CreatedAtUtc?.ToLocalTime():dd-MM-yyyy HH:mm} on a store PC" +
          (p.CloudTenantId is { } t ? $" (cloud account {t})" : string.Empty) + ".\" " +
          "They give you an authority epoch, the highest sequence and a pairing code. Type the two numbers below; after the restore, pair this PC again with their code " +
          "(Finish the restore) and recover what the old PC sent after the backup. Without the numbers the restore still works: nothing is billed until the restore is finished."
        : null;

    private static string Count(int n, string one, string many) => n == 1 ? "1 " + one : $"{n:#,##0} {many}";

    public async Task LoadAsync()
    {
        Choices.Clear();
        if (!OwnerSignedIn)
        {
            return;
        }

        await TryAsync(async () =>
        {
            var listed = await _api.BackupsAsync();
            foreach (var file in listed.Files
                         .Where(f => f.Label != "unreadable")
                         .OrderByDescending(f => f.CreatedAtUtc)
                         .Take(15))
            {
                Choices.Add(new RestoreChoice(
                    $"{file.CreatedAtUtc.ToLocalTime():dd-MM-yyyy h:mm tt} · {file.Label}",
                    $"{file.Name} · {file.Bytes / 1_048_576.0:0.0} MB" + (file.Encrypted ? " · encrypted" : " · not encrypted"),
                    BackupName: file.Name,
                    FilePath: null,
                    Encrypted: file.Encrypted));
            }
        });
    }

    /// <summary>A backup file chosen on this PC.</summary>
    public void ChooseFile(string path)
    {
        Choices.Insert(0, new RestoreChoice(
            System.IO.Path.GetFileName(path), path, BackupName: null, FilePath: path,
            Encrypted: System.IO.Path.GetExtension(path).Equals(".mpbak", StringComparison.OrdinalIgnoreCase)));
        Chosen = Choices[0];
    }

    [RelayCommand]
    private void BrowseFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a PriveLio backup",
            Filter = "PriveLio backups (*.mpbak;*.db)|*.mpbak;*.db|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() == true)
        {
            ChooseFile(dialog.FileName);
        }
    }

    /// <summary>Step 1 → 2: send the chosen file (if from this PC) and read what it holds.</summary>
    [RelayCommand]
    public async Task CheckAsync()
    {
        FieldErrors = ErrorBag.Empty;
        var file = Chosen;
        if (file == null)
        {
            Error = "Choose a backup first.";
            return;
        }

        if (file.Encrypted && string.IsNullOrEmpty(BackupPassword))
        {
            FieldErrors = new ErrorBag(new Dictionary<string, string>
            {
                ["backupPassword"] = "Type the backup password it was made with.",
            });
            return;
        }

        RestorePreviewDto? preview = null;
        if (await TryAsync(async () =>
            {
                string? uploadId = null;
                if (file.FilePath is { } path)
                {
                    Progress = "Sending the file to the store server…";
                    uploadId = (await _api.UploadBackupAsync(path, CancellationToken.None)).UploadId;
                }

                Progress = "Checking the backup…";
                preview = await _api.PreviewRestoreAsync(new RestorePreviewRequest(
                    file.BackupName, uploadId, file.Encrypted ? BackupPassword : null));
            }) && preview != null)
        {
            Preview = preview;
            Step = "review";
        }

        Progress = null;
    }

    [RelayCommand]
    private void Back()
    {
        Error = null;
        Step = "choose";
    }

    /// <summary>Step 2 → 3: the restore itself. The same command id is sent on every
    /// attempt, so after a lost reply the button can simply be pressed again.</summary>
    [RelayCommand]
    public async Task RestoreAsync()
    {
        FieldErrors = ErrorBag.Empty;
        var preview = Preview;
        if (preview is not { Unlocked: true })
        {
            Error = "Check the backup first.";
            return;
        }

        var errors = new Dictionary<string, string>();
        if (!Understood)
        {
            errors["understood"] = "Tick this to say you understand what is replaced.";
        }

        if (OwnerSignedIn && string.IsNullOrEmpty(OwnerPassword))
        {
            errors["ownerPassword"] = "Type the password you sign in with.";
        }

        // Optional epoch override, as the PriveLio team gave it.
        int? epoch = null;
        if (AuthorityEpoch.Trim() is { Length: > 0 } epochText)
        {
            if (int.TryParse(epochText, out var parsed) && parsed > 0)
            {
                epoch = parsed;
            }
            else
            {
                errors["authorityEpoch"] = "A whole number, as the PriveLio team gave it.";
            }
        }

        long? highest = null;
        if (CloudHighestSequence.Trim() is { Length: > 0 } highestText)
        {
            if (long.TryParse(highestText, out var parsed) && parsed >= 0)
            {
                highest = parsed;
            }
            else
            {
                errors["cloudHighestSequence"] = "A whole number, as the PriveLio team gave it.";
            }
        }

        if (errors.Count > 0)
        {
            FieldErrors = new ErrorBag(errors);
            return;
        }

        RestoreStatusDto? started = null;
        if (!await TryAsync(async () =>
                started = await _api.RestoreAsync(new RestoreRequest(
                    _commandId, preview.PreviewId, OwnerSignedIn ? OwnerPassword : null, epoch, highest))) || started == null)
        {
            return;
        }

        Outcome = started;
        Step = "restoring";
        Progress = started.CanRestartItself
            ? "The backup is checked and prepared, and a safety backup was taken. " +
              "The store server restarts now to put it in place…"
            : "The backup is checked and prepared, and a safety backup was taken. " +
              "The store server stops now; PriveLio starts it again to put the backup in place…";

        await WaitForRestartAsync();
    }

    /// <summary>Polls the store server every two seconds for up to three minutes until it
    /// answers again. While it cannot be reached after the first half minute, it is asked
    /// to be started.</summary>
    private async Task WaitForRestartAsync()
    {
        var started = DateTime.UtcNow;
        while (DateTime.UtcNow - started < TimeSpan.FromMinutes(3))
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            try
            {
                await _api.SetupStatusAsync();
                Step = "done";
                Progress = null;
                return;
            }
            catch (ApiException ex) when (ex.Status == 503)
            {
                // Still restarting: keep waiting.
            }
            catch (StoreUnreachableException)
            {
                if (DateTime.UtcNow - started > TimeSpan.FromSeconds(30))
                {
                    await _ensureRunning();
                }
            }
        }

        Error = "The store server has not come back yet. Restart this PC; the restore finishes when the store server starts.";
    }

    [RelayCommand]
    private async Task FinishAsync()
    {
        Complete();
        await _finished();
    }
}
