/*
 * Immutable record carrying two restore flags and a recovery state given as text.
 */
namespace PriveLio.Contracts.V1;

public sealed record RestoreNoticeDto(
    bool FinishPending,
    bool BackupWasPaired,
    string RecoveryState
);
