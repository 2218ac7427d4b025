/*
 * Holds the bindable state for the security, crash-report, backup, payment-gateway simulator,
 * relay and held-bill parts of the settings page. The CommunityToolkit source generator turns each
 * partial property into one that raises change notification when its value changes. Where
 * NotifyPropertyChangedFor is listed, assigning the source property also raises notifications for
 * the listed derived properties, so bound views re-read them without those properties tracking
 * their inputs themselves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Assigning a new snapshot re-raises six derived display properties at once; changing fields
    /// inside the existing DTO raises nothing, so a fresh instance must be assigned to update the
    /// view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(CrashSendingText), nameof(CrashSendingTone), nameof(CrashExplanation),
        nameof(CrashLastSent), nameof(HasCrashReports), nameof(NoCrashReports))]
    public partial CrashReportsDto? CrashReports { get; set; }

    [ObservableProperty]
    public partial bool CrashSendEnabled { get; set; }

    [ObservableProperty]
    public partial NumberChoice IdleMinutes { get; set; }

    [ObservableProperty]
    public partial NumberChoice CounterIdleMinutes { get; set; }

    [ObservableProperty]
    public partial ErrorBag SecurityErrors { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(BackupSummary), nameof(BackupTone), nameof(BackupLabel))]
    public partial BackupStatusDto? Backups { get; set; }

    /// <summary>
    /// The visibility flag, text and tone for the last restore are re-raised together, so they stay
    /// in step in the view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(ShowLastRestore), nameof(LastRestoreText), nameof(LastRestoreTone))]
    public partial RestoreStatusDto? LastRestore { get; set; }

    /// <summary>
    /// Toggling this flag also re-raises ShowsGatewaySection, so views bound to it re-evaluate.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsGatewaySection))]
    public partial bool HasGatewaySettings { get; set; }

    [ObservableProperty]
    public partial ChoiceItem? SimulatorBehaviour { get; set; }

    [ObservableProperty]
    public partial string SimulatorDelay { get; set; } = "0";

    [ObservableProperty]
    public partial string SimulatorMerchantId { get; set; } = "";

    [ObservableProperty]
    public partial string SimulatorSecretKey { get; set; } = "";

    [ObservableProperty]
    public partial bool ClearSimulatorCredentials { get; set; }

    [ObservableProperty]
    public partial string SimulatorMerchantHint { get; set; } = "";

    [ObservableProperty]
    public partial string SimulatorKeyHint { get; set; } = "";

    [ObservableProperty]
    public partial string? GatewayLifetimeText { get; set; } = "";

    [ObservableProperty]
    public partial ErrorBag GatewayErrors { get; set; }

    [ObservableProperty]
    public partial string? GatewayTestResult { get; set; } = "";

    [ObservableProperty]
    public partial bool GatewayTestOk { get; set; }

    [ObservableProperty]
    public partial bool RelayOn { get; set; }

    [ObservableProperty]
    public partial string RelayUrl { get; set; } = "";

    [ObservableProperty]
    public partial string RelaySecret { get; set; } = "";

    [ObservableProperty]
    public partial bool ClearRelaySecret { get; set; }

    [ObservableProperty]
    public partial string RelaySecretHint { get; set; } = "";

    [ObservableProperty]
    public partial string RealMoneyConfirmation { get; set; } = "";

    /// <summary>
    /// Changing who sees held bills, the limit switch or the maximum each re-raises HeldBillsNote,
    /// so the note stays in step with all three inputs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(HeldThisCounter), nameof(HeldAnyCounter), nameof(HeldBillsNote))]
    public partial string HeldSeenBy { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HeldNoLimit), nameof(HeldBillsNote))]
    public partial bool HeldLimited { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HeldBillsNote))]
    public partial string HeldMax { get; set; }
}
