using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The licensing state of a branch's POS, as far as the till UI needs to
/// explain it.
/// </summary>
public sealed record LicenceDto(
    /// <summary>active | offline_grace | expired | invalid | none</summary>
    string State,
    bool CanPost,
    System.DateTime? IssuedAtUtc,
    System.DateTime? ExpiresAtUtc,
    System.DateTime? GraceEndsAtUtc,
    IReadOnlyList<string> Features,
    System.DateTime? CheckedAtUtc,
    string? Detail,
    /// <summary>desktop | cloud</summary>
    string? Edition = null,
    /// <summary>
    /// desktop_core | desktop_pro | cloud_online | cloud_multi_branch
    /// </summary>
    string? Plan = null,
    /// <summary>
    /// The customer-facing plan name — "Desktop Core", "Desktop Pro",
    /// "Cloud Mart", "Cloud Supermarket". Paired with <see cref="Plan"/>;
    /// clients title it with <see cref="LicenceNames.PlanTitle"/>.
    /// </summary>
    string? PlanName = null,
    /// <summary>True while the tenant runs a trial. The trial end rides in
    /// <see cref="PaidUntilUtc"/>.</summary>
    bool Trial = false,
    /// <summary>UTC end of the paid or trial period.</summary>
    System.DateTime? PaidUntilUtc = null,
    /// <summary>Whole days left in the current trial or paid period.</summary>
    int? TrialDaysLeft = null,
    /// <summary>The caps from the shop's Cloud plan.</summary>
    int? MaxBranches = null,
    int? MaxCounters = null,
    int? MaxUsers = null,
    /// <summary>
    /// Which licence is installed:
    /// desktop | online_hire | tenant_mart | branch_mart | tenant_supermarket |
    /// branch_supermarket | perpetual | desktop_pro_perpetual | desktop_pro_hire |
    /// cloud_supermarket_perpetual.
    /// </summary>
    string? LicenceKind = null,
    /// <summary>
    /// UTC end of the paid Online period.
    /// </summary>
    System.DateTime? CloudUntilUtc = null,
    /// <summary>The add-on bought standalone, when there is one:
    /// <c>cloud_online</c> (Online) | <c>cloud_sync</c> (Sync) | null.</summary>
    string? CloudAddon = null,
    /// <summary>UTC end of the branch-to-cloud sync cover.</summary>
    System.DateTime? CloudSyncUntilUtc = null,
    /// <summary>The tenant's total staff ceiling across all branches. Null means
    /// no cap.</summary>
    int? MaxStaffTotal = null,
    /// <summary>
    /// The shop's allowance of owner logins, from its Cloud plan cap.
    ///
    /// Tri-state on the wire: null = unlimited, 0 = none, n = at most n.
    /// </summary>
    int? OwnerSeats = null,
    /// <summary>The tenant's Cloud plan name for the UI ("Cloud Online", "Cloud
    /// Starter", "Cloud Plus", "Cloud Mart", "Cloud Beyond").</summary>
    string? CloudPlanName = null,
    /// <summary>UTC end of the hired Care (updates + support).</summary>
    System.DateTime? CareUntilUtc = null,
    /// <summary>UTC end of hired backup cover. Null = none.</summary>
    System.DateTime? BackupUntilUtc = null,
    /// <summary>Set when this tenant can hire backup but has not bought a sales plan.</summary>
    string? BackupOnly = null,
    /// <summary>True when a hired backup-only licence belongs to the operator's hosted
    /// backup service.</summary>
    bool? HostedBackup = null,
    /// <summary>
    /// Next instalment due (UTC), when the active hire tier is in instalment mode —
    /// drives the client's "instalment due in N days" banner. Null when cash.
    /// </summary>
    System.DateTime? InstalmentDueUtc = null);
