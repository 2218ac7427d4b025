using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One data-import session, surfaced to the Import page — also present
/// offline from the cached list. Carries the numbered trail ("#0001")
/// that every agent error bears, so a counter and an agent speak the
/// same reference.
/// </summary>
public sealed record ImportBatchDto(
    Guid Id,
    string Number,
    ImportKindDto Kind,
    string FileName,
    string FileHash,
    string Status,                       // received, running, done, failed
    int Rows, int Processed, int Created, int Skipped, int Failed,
    string? Error,
    string? StaffName,
    DateTime CreatedAtUtc,
    DateTime? CompletedAtUtc,
    IReadOnlyList<ImportIssueDto> Issues);

/// <summary>
/// One inherited section's standing on a branch — and the only thing
/// that decides how a branch manager sees it. The section's content
/// arrives on the assigned config; this is the part that decides what
/// the edit affordance says (ENGINEERING_STANDARDS §24).
/// </summary>
public sealed record InheritedSectionDto(
    /// <summary>tax, commissions, receipts …</summary>
    string Key,
    string Title,
    /// <summary>The Settings page that owns it: Tax, Receipts.</summary>
    string Page,
    /// <summary><see cref="Follows"/> or <see cref="Own"/>.</summary>
    string State,
    /// <summary>Bumps on every phase — the client applies one only when
    /// this exceeds its own.</summary>
    int Revision,
    string? Reason,
    DateTime ChangedAtUtc,
    string? ChangedBy,
    /// <summary>The section's last branch-owned phase — kept across a
    /// Follow, so re-opting-out always has a last value to fall back to.</summary>
    string? BranchOwn)
{
    /// <summary>The business's value — written on PriveLio Cloud, not here.</summary>
    public const string Follows = "follows";
    public const string Own = "own";

    /// <summary>Follows the business: editing it would be a lie, since the
    /// next business push overwrites it.</summary>
    [JsonIgnore] public bool IsFollowing => State == Follows;
    [JsonIgnore] public string Label => IsFollowing
        ? "Follows the business (set on PriveLio Cloud)"
        : "This branch only";
}

/// <summary>
/// Everything this branch's settings page needs in one read: which
/// sections are paired and their standing, answered from the already
/// assigned config — so a branch checks its own standing with no extra
/// request (you cannot see what you cannot re-fetch).
/// </summary>
public sealed record SettingsInheritanceDto(
    bool Paired,
    /// <summary>Every section the business owns, in display order.</summary>
    IReadOnlyList<InheritedSectionDto> Sections)
{
    public static SettingsInheritanceDto None { get; } = new(false, []);
}
