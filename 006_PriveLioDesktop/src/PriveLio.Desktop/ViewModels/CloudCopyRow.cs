using System.Globalization;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One held copy, for the settings grid: when it was made, its size, why it exists, and where those copies are.</summary>
public sealed record CloudCopyRow(CloudBackupCopyDto Copy)
{
    public string Made => Copy.BackupCreatedAtUtc.ToLocalTime().ToString("dd-MM-yyyy h:mm tt", CultureInfo.InvariantCulture);

    public string Size => SettingsViewModel.Size(Copy.Bytes);

    public string Kind => Copy.Label switch
    {
        "daily" => "Scheduled",
        "shift" => "After a shift",
        "manual" => "Back up now",
        _ => Copy.Label,
    };

    /// <summary>Says whether the copy is also on this PC, or only on PriveLio Cloud.</summary>
    public string Where => Copy.OnThisPc
        ? $"Also on this PC ({Copy.LocalFile})"
        : "Only on PriveLio Cloud";

    /// <summary>What an older password says next to a copy, or nothing when the copy uses the one in force. The date is the
    /// password's own; the copy's date is already its Made cell.</summary>
    public string? PasswordNote => Copy.OlderPassword
        ? Copy.PasswordSetAtUtc is { } set
            ? $"Made with the backup password set on {set.ToLocalTime():dd MMM yyyy}, not today's."
            : "Made with an earlier backup password."
        : null;
}
