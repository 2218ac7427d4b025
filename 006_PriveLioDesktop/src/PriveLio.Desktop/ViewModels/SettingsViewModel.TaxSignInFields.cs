/*
 * Holds the editable state of the settings page's tax and pricing, sign-in and PC access, backup,
 * and Urdu sections as observable fields. The CommunityToolkit source generator turns each field
 * into a public property that raises PropertyChanged. Where a field has NotifyPropertyChangedFor,
 * setting it also raises change for the listed summary properties, such as SignInNote or
 * BackupScheduleNote, so bound text refreshes with any input. Each section also has its own
 * ErrorBag property.
 */
using System.IO.Compression;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Desktop.Controls;
using PriveLio.Domain.Auth;
using PriveLio.Domain.Settings;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    // ── Tax & pricing ───────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PricesBeforeTax), nameof(TaxPricesNote),
        nameof(ItemDefaultsNote))]
    private bool _pricesIncludeTax;

    /// <summary>
    /// The field starts as null; null! only silences the nullable warning, so bindings see null
    /// until it is assigned.
    /// </summary>
    [ObservableProperty]
    private ErrorBag _taxPricesErrors = null!;

    // ── Sign-in & PC access ─────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private NumberChoice _passwordMinLength;

    /// <summary>
    /// Like the other eight sign-in fields, this one re-raises SignInNote, so the note follows all
    /// nine inputs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private bool _passwordLettersAndDigits;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private NumberChoice _passwordExpiry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private NumberChoice _pinMinLength;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private bool _refuseObviousPins;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private NumberChoice _lockoutTries;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private NumberChoice _lockoutMinutes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private NumberChoice _passwordHistory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignInNote))]
    private NumberChoice _pinHistory;

    /// <summary>
    /// This property has no NotifyPropertyChangedFor, so replacing the bag does not refresh
    /// SignInNote.
    /// </summary>
    [ObservableProperty]
    private ErrorBag _signInErrors = null!;

    /// <summary>
    /// This bag is kept apart from SignInErrors, so each binds to its own property.
    /// </summary>
    [ObservableProperty]
    private ErrorBag _pcAccessErrors = null!;

    // ── Backup & storage ────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private bool _backupDaily;

    /// <summary>
    /// Backup times are plain strings with no parsing here, and each of the four slots re-raises
    /// BackupScheduleNote.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private string _backupTime = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private string _backupTime2 = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private string _backupTime3 = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private string _backupTime4 = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private bool _backupOnShiftClose;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private string _backupKeepCount = null!;

    /// <summary>
    /// The toggle and the day count are separate fields, and both re-raise the schedule note.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private bool _backupKeepDaysOn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupScheduleNote))]
    private string _backupKeepDays = null!;

    /// <summary>
    /// BackupCopyTo and BackupWarnAfter lack NotifyPropertyChangedFor, so changing them leaves
    /// BackupScheduleNote as it was.
    /// </summary>
    [ObservableProperty]
    private string _backupCopyTo = null!;

    [ObservableProperty]
    private NumberChoice _backupWarnAfter;

    [ObservableProperty]
    private ErrorBag _backupScheduleErrors = null!;

    // ── Urdu ────────────────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UrduTill), nameof(UrduEverywhere), nameof(UrduOff))]
    private string _urduNames = null!;
}
