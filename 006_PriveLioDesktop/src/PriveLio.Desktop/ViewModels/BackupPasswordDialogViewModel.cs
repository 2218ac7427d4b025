/*
 * Asks for the new backup password twice and rejects the entry if the two differ. It then sends
 * the password to the store API and keeps the returned backup status before closing the dialog.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Sets the password the backup is locked with.</summary>
public sealed partial class BackupPasswordDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;

    public BackupPasswordDialogViewModel(StoreApi api)
    {
        _api = api;
        Password = string.Empty;
        Again = string.Empty;
    }

    public override string Title => "Backup password";
    public override double Width => 480;

    public string Password { get; set; }
    public string Again { get; set; }

    /// <summary>The backup's state once the password is set.</summary>
    public BackupStatusDto? Saved { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // This is ordinary string equality, so a difference in case or whitespace counts as a
        // mismatch, and two empty entries pass.
        if (Password != Again)
        {
            Error = "The two passwords are different.";
            return;
        }
        // Saved is assigned inside the lambda, so it already holds the result when Complete runs,
        // which happens only if TryAsync returns true.
        if (await TryAsync(async () => Saved = await _api.SetBackupPasswordAsync(Password)))
        {
            Complete();
        }
    }
}
