namespace PriveLio.Contracts.V1;

/// <summary>
/// Result of inspecting a backup *before* importing it. Lets the cashier
/// confirm the right business, and warns when importing would replace a
/// different store that already has sales on it.
/// </summary>
public sealed record RestorePreviewDto(
    string PreviewId,
    string FileName,
    bool Encrypted,
    /// <summary>
    /// True when decrypted metadata was returned (Windows or correct key). False means the
    /// opaque payload is held but metadata is unknown until a correct key is supplied.
    /// </summary>
    bool Unlocked,
    DateTime? CreatedAtUtc,
    string? Label,
    string? BusinessName,
    string? BranchCode,
    int AuthorityEpoch,
    string SchemaVersion,
    int Sales,
    int Returns,
    int Products,
    int Customers,
    string? LastBillNumber,
    DateTime? LastBillAtUtc,
    bool CloudPaired,
    string? CloudUrl,
    Guid? CloudTenantId,
    /// <summary>True when this machine already has data that restoring would replace.</summary>
    bool ReplacesStore,
    string CurrentBusinessName,
    string? CurrentLastBillNumber,
    int CurrentSales,
    IReadOnlyList<string> Notes);

/// <summary>
/// Starts a restore by frozen preview identity. The native host releases its database lock,
/// copies the already-validated candidate, writes and verifies a pre-restore safety backup,
/// and then promotes the candidate atomically before restarting itself.
/// </summary>
public sealed record RestoreRequest(
    Guid CommandId,
    /// <summary>PreviewId from <see cref="RestorePreviewDto"/>; never a Windows path.</summary>
    string PreviewId,
    /// <summary>Owner/Admin password; required for encrypted backups.</summary>
    string? OwnerPassword,
    int? AuthorityEpoch,
    long? CloudHighestSequence);

/// <summary>Restore lifecycle. On success, <see cref="RestoreOutcomeDto"/> carries sidecar evidence.</summary>
public sealed record RestoreStatusDto(
    string State,
    Guid? CommandId = null,
    string? Message = null,
    RestoreOutcomeDto? Result = null,
    bool CanRestartItself = false);
