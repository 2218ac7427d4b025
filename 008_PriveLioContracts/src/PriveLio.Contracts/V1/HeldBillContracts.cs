/*
 * Held-bill records: a discard request with a reason and optional approval, a move to another
 * counter, and a dated list of discarded bills with a value.
 */
namespace PriveLio.Contracts.V1;

public sealed record DiscardHeldBillRequest(Guid CounterId, string Reason, Guid? ApprovalId = null, bool ClearedAtTill = false);

public sealed record MoveHeldBillRequest(Guid ToCounterId);

public sealed record DiscardedHeldBillsDto(DateOnly From, DateOnly To, IReadOnlyList<HeldBillDto> Items, decimal Value);
