using System.Text.Json;

namespace PriveLio.Application.Licensing;

/// <summary>The signed body of a grant (the "p" member of the token; signed over its canonical bytes).
/// Transient: never persisted.</summary>
public sealed record GrantPayload(
    Guid GrantId,
    Guid CloudTenantId,
    Guid StoreTenantId,
    Guid StoreBranchId,
    Guid DeviceId,
    string Status,                        // "active" | "suspended" | "expired"
    JsonElement? Plan,                    // informational / plan-derived
    IReadOnlyList<string> Features,       // sorted capability tags (signed effective set)
    int? MaxCounters,
    DateTime IssuedAtUtc,
    DateTime ValidFromUtc,
    DateTime ExpiresAtUtc,
    int GraceDays,
    string? Edition = null,               // "online" | "offline"; null = legacy grant, no edition concept
    string? PlanName = null,              // display name; decorative, never decides permission
    bool Trial = false,                   // snapshot of Plan; gates nothing extra (the plan's entitlements do)
    DateTime? PaidUntilUtc = null,        // set only for installment-paid rows
    GrantLimits? Limits = null,           // null = plan defaults/unlimited — the agent's UI must treat null as unlimited
    string? Licence = null,               // "paid" | "perpetual"; null = legacy grant, not perpetual
    DateTime? CloudUntilUtc = null,       // cloud add-on service window end; null = no cloud add-on
    int CloudGraceDays = 0,               // then this many more days in the lapsed state
    string? CloudPlanName = null,         // display-level add-on plan, informational
    DateTime? CareUntilUtc = null,        // care add-on; no local consequence
    DateTime? BackupUntilUtc = null,      // backup-only add-on; followed by backupGraceDays
    int BackupGraceDays = 0,
    DateTime? InstalmentDueUtc = null)    // first instalment due (cloud clock); null = fully prepaid
{
    /// <summary>Fixed capability tag for the hosted backup.</summary>
    public const string HostedBackupFeature = "hosted_backup";

    /// <summary>Cloud add-on window as of <paramref name="now"/>.
    /// Null = no add-on; Active = before cloudUntilUtc;
    /// Lapsed = within cloudGraceDays after it; Stale = past that.</summary>
    public CloudAddonState? CloudAddonAt(DateTime now) => !HasCloudAddon ? null
        : now < CloudUntilUtc!.Value ? CloudAddonState.Active
        : now < CloudSyncUntilUtc!.Value ? CloudAddonState.Lapsed
        : CloudAddonState.Stale;

    /// <summary>The cloud window ends here: cloudUntilUtc + cloudGraceDays. Null without cloudUntilUtc.</summary>
    public DateTime? CloudSyncUntilUtc => CloudUntilUtc?.AddDays(CloudGraceDays);

    /// <summary>Sync-to-cloud gate for THIS moment. Without the add-on an offline edition never
    /// syncs and any other edition does; with it, syncing follows the window (Active or Lapsed).</summary>
    public bool SyncsToCloud(DateTime now) => !HasCloudAddon ? !IsOfflineEdition
        : CloudAddonAt(now) is CloudAddonState.Active or CloudAddonState.Lapsed;

    /// <summary>Backup-only add-on window as of <paramref name="now"/>; null when the add-on is absent.</summary>
    public CloudAddonState? BackupOnlyAt(DateTime now) => BackupUntilUtc is not { } backupUntil ? null
        : now < backupUntil ? CloudAddonState.Active
        : now < backupUntil.AddDays(BackupGraceDays) ? CloudAddonState.Lapsed
        : CloudAddonState.Stale;

    /// <summary>Hosted backup is available while the backup-only add-on is Active or Lapsed, or while the
    /// grant syncs to the cloud and either carries the backup feature or has no backup-only add-on.</summary>
    public bool HostedBackupAt(DateTime now) =>
        BackupOnlyAt(now) is CloudAddonState.Active or CloudAddonState.Lapsed
        || (SyncsToCloud(now) && (Allows(HostedBackupFeature) || BackupUntilUtc is null));

    public string? PlanCode => Plan is { ValueKind: JsonValueKind.String } p ? p.GetString() : null;
    public bool IsOfflineEdition => string.Equals(Edition, "offline", StringComparison.Ordinal);
    public bool IsPerpetual => string.Equals(Licence, "perpetual", StringComparison.Ordinal);

    /// <summary>A cloud add-on applies only to offline or perpetual grants that carry a cloud window.</summary>
    public bool HasCloudAddon => CloudUntilUtc is not null && (IsOfflineEdition || IsPerpetual);

    /// <summary>Paid in instalments: an instalment due date is set and the licence is not perpetual.</summary>
    public bool PaidInInstalments => InstalmentDueUtc is not null && !IsPerpetual;

    /// <summary>Effective staff-account cap: the v2 limits block, falling back to maxCounters
    /// (covers grants from before this slice; missing counters = no new effective limit).</summary>
    public int? CounterLimit => Limits?.Counters ?? MaxCounters;

    /// <summary>Effective named-staff sub-limit; null without a limits block.</summary>
    public int? UserLimit => Limits?.Users;

    /// <summary>Licence-wide cap on named-staff accounts across all outlets ("staff seats"); null = no
    /// aggregate cap or grant predates this field (UI treats null as unlimited, same rule as every other
    /// field here).</summary>
    public int? StaffTotal => Limits?.StaffTotal;

    public bool Allows(string feature) =>
        Features.Contains(feature, StringComparer.Ordinal);

}
