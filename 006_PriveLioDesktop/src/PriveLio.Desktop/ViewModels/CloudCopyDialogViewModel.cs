/*
 * Backs the dialog that asks whether each backup is also copied to PriveLio Cloud. It shows fixed
 * explanation and plan text, plus a password line built from the given backup status. The dialog
 * completes only after the owner ticks that the backup password is kept.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Asks whether a store's backups are kept on PriveLio Cloud as well. It can be confirmed only once the owner ticks that
/// the backup password is kept, since without it no copy can be restored.</summary>
public sealed partial class CloudCopyDialogViewModel : DialogViewModel
{
    private readonly BackupStatusDto _status;

    public CloudCopyDialogViewModel(BackupStatusDto status)
    {
        _status = status;
    }

    public override string Title => "Keep a copy of each backup on PriveLio Cloud?";

    public override double Width => 580;

    public string Explanation =>
        "After each backup, the store PC sends the backup file to PriveLio Cloud as it is: already encrypted with this shop's backup "
        + "password. PriveLio Cloud stores it but cannot open it: the password and its key never leave this PC.";

    /// <summary>
    /// When the status carries PasswordSetAtUtc, the line gives that date in local time as day,
    /// short month and year. With a null status or no date, it falls back to the undated wording.
    /// </summary>
    public string PasswordText => _status?.PasswordSetAtUtc is { } set
        ? $"To restore a copy on any PC you need the backup password set on {set.ToLocalTime():dd MMM yyyy}. "
          + "Nobody can recover it, not PriveLio Cloud and not Fenrelia: without it a copy cannot be restored."
        : "To restore a copy on any PC you need this shop's backup password. "
          + "Nobody can recover it: without it a copy cannot be restored.";

    public string PlanText =>
        "Only for a business that syncs to PriveLio Cloud (a Cloud plan, also one on a lifetime licence). "
        + "Copies count against the business's space on PriveLio Cloud; the oldest go first.";

    /// <summary>
    /// The generated PasswordKept property also raises a change for CanConfirm, so a bound confirm
    /// button follows the tick.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private bool _passwordKept;

    public bool CanConfirm => PasswordKept;

    [RelayCommand]
    private void Confirm()
    {
        // The tick is checked again here, so running the command directly cannot complete the
        // dialog while the box is unticked.
        if (PasswordKept)
        {
            Complete();
        }
    }
}
