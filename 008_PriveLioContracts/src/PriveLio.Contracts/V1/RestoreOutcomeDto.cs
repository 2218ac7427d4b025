namespace PriveLio.Contracts.V1;

/// <summary>
/// The outcome of restoring a backup snapshot: the snapshot that was put into place, the epoch before and after, and the
/// safety backup taken of the replaced database.
/// </summary>
public sealed record RestoreOutcomeDto(
    string BusinessName,
    string BranchCode,
    DateTime? BackupCreatedAtUtc,
    int PreviousEpoch,
    int NewEpoch,
    int Sales,
    DateOnly? LastSaleDate,
    long NumbersAdvancedBy,
    string SafetyBackup,
    string ReplacedDatabase,
    bool NeedsHandover,
    DateTime? RestoredAtUtc,
    int FiscalToCheck = 0,
    bool FinishPending = false
);
