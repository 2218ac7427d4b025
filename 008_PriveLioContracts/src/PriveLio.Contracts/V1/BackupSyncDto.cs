using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The backup copies of this company's data: the live copies (each with when it was made, which
/// device, and whether its encryption password is older than the one on file here), what is stored
/// (<see cref="UsedBytes"/>/<see cref="QuotaBytes"/>), or <see cref="Problem"/> when the list could
/// not be fetched.
/// </summary>
public sealed record CloudBackupListDto(IReadOnlyList<CloudBackupCopyDto> Copies, long UsedBytes, long QuotaBytes, string? Problem = null);

/// <summary>
/// One live backup copy: what it is, when it was made (UTC), when the encryption password last
/// changed, whether it is on this PC, whether its password is an older one, and — for a copy on
/// this PC — the path of the file itself.
/// </summary>
public sealed record CloudBackupCopyDto(
    Guid Id,
    string FileName,
    string Label,
    long Bytes,
    DateTime BackupCreatedAtUtc,
    DateTime? CompletedAtUtc,
    DateTime? PasswordSetAtUtc,
    bool OnThisPc,
    bool OlderPassword,
    string? LocalFile = null);

/// <summary>
/// The company's resend of records to the other copy: its state, who started it and when, and how
/// far it has come.
/// </summary>
public sealed record ResendStatusDto(
    string State,           // "running" | "stopping" | "completed" | "stopped"
    Guid Id,
    DateTime StartedAtUtc,
    string StartedBy,
    int Total,              // how many it set out to resend (at the moment it was asked)
    int Sent,               // the resends that were actually sent
    int Accepted,           // what the other copy took (new registrations and already-known)
    int Known,              //   — the already-known ones among them
    int Conflicts,          // how many times the other copy would not take a row as written
    DateTime? FinishedAtUtc,
    string? Note)
{
    /// <summary>A run still going (running or stopping).</summary>
    [JsonIgnore]
    public bool Active => State is "running" or "stopping";

    /// <summary>Percent resent (of what it set out to).</summary>
    [JsonIgnore]
    public int Percent => Total > 0 ? (int)Math.Min(100, Sent * 100L / Total) : Active ? 0 : 100;
}
