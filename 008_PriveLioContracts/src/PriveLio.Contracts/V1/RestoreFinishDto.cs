/*
 * Immutable record reporting a restore's pairing state, recovery data, counter entries, marks and
 * notes.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Record equality compares the list fields by reference, not by their contents.
/// </summary>
public sealed record RestoreFinishDto(bool Pending, bool BackupWasPaired, bool Paired, string? CloudUrl, RestoreRecoveryDto Recovery, IReadOnlyList<RestoreCounterDto> Counters, int CloudNumbers, string? CloudNote, int RestoreMark, int NextMark, DateTime? FinishedAtUtc, string? FinishedBy, string? FinishedHow, IReadOnlyList<string> Notes);
