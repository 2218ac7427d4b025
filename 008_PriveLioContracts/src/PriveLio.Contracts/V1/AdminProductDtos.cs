namespace PriveLio.Contracts.V1;

public sealed record UpdateStatusDto(
    string CurrentVersion,
    string Channel,
    string State,                       // UpdateState wire value
    DateTime? CheckedAtUtc,
    string Message,
    AvailableUpdateDto? Available,
    long DownloadedBytes,
    bool CanInstall,
    string? CannotInstallReason,
    string CheckedWith,                 // "direct" or "core"
    UpdateSettingsDto? Settings = null,
    string? Plan = null,
    LastUpdateDto? Last = null);

/// <summary>Update settings and the operation state the Settings page renders.</summary>
public sealed record UpdateSettingsDto(
    string Mode,          // manual | prompt-before-installing | install-when-idle
    string WindowStart,   // "HH:mm"
    string WindowEnd,
    int QuietMinutes,
    int Version)
{
    public static readonly UpdateSettingsDto Default = new("manual", "23:00", "05:00", 15, 1);
}

public sealed record SaveUpdateSettingsRequest(
    string Mode,
    string WindowStart,
    string WindowEnd,
    int Version);

public sealed record LastUpdateDto(
    string From,
    string To,
    string Outcome,                     // succeeded | rolledback | refused | failed
    DateTime AtUtc,
    bool Automatic,
    string? Message);

/// <summary>
/// Distribution surface is on the till itself, where it can be served even when
/// the store server is down (that is the point). Null Installer means this till
/// has no installer cached and the admin has to go get one.
/// </summary>
public sealed record TillUpdateDto(
    string StoreServerVersion,
    string MinimumClient,
    TillInstallerDto? Installer,
    string? Unavailable);

/// <summary>The till installer the store PC holds, with the signed manifest the till verifies it against.</summary>
public sealed record TillInstallerDto(string Version, string FileName, long Size, string Sha256, PriveLio.Contracts.Releases.SignedGrant Manifest);
