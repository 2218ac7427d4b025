/*
 * Immutable shift open and close requests; closing may omit denominations and notes.
 */
namespace PriveLio.Contracts.V1;

public sealed record OpenShiftRequest(Guid CounterId, decimal OpeningFloat);

public sealed record CloseShiftRequest(decimal CountedCash, IReadOnlyDictionary<string, int>? Denominations, string? Notes);
