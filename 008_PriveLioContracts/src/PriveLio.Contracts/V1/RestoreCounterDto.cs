/*
 * Immutable record pairing a counter's identity with optional bill and return strings.
 */
namespace PriveLio.Contracts.V1;

public sealed record RestoreCounterDto(Guid CounterId, string Code, string Name, string? LastBill, string? LastReturn, string? NextBill, string? NextReturn, string? MarkBill, string? MarkReturn, bool BillRequired);
