namespace PriveLio.Contracts.V1;

/// <summary>
/// The backup-to-recovery handoff evidence POS persists on finish and
/// the operator GETs after a restore to reconcile it (SPEC §9.4·§9.5·§9.7).
/// </summary>
public sealed record RestoreRecoveryDto(
	string State,
	DateTime? StartedAtUtc,
	DateTime? FinishedAtUtc,
	long BackupSequence,
	long ThroughSequence,
	long CloudHighest,
	int Applied,
	int Listed,
	string? Note,
	string? By,
	IReadOnlyList<RecoveryItemDto> Items);

/// <summary>One listed post-backup event, with its handling notes.</summary>
public sealed record RecoveryItemDto(
	Guid Id,
	long Sequence,
	string EventType,
	string Number,
	DateOnly? BusinessDate,
	DateTime OccurredAtUtc,
	string Summary,
	string? Reason,
	DateTime? HandledAtUtc,
	string? HandledBy);

/// <summary>Body of <c>POST /pos/restore</c>.</summary>
public sealed record FinishRestoreRequest(
	string Mode,
	IReadOnlyList<RestoreCounterInput> Counters,
	bool SkipRecovery = false,
	bool Preview = false);

/// <summary>
/// One counter's counter-state floor, supplied by the surviving counter
/// host (SPEC §9.5).
/// </summary>
public sealed record RestoreCounterInput(
	Guid CounterId,
	string? LastBill,
	string? LastReturn);

/// <summary>Body of <c>POST /admin/pos/{posId}/recover</c> (SPEC §9.4).</summary>
public sealed record RecoverFromCloudRequest(int MaxEvents = 200);
