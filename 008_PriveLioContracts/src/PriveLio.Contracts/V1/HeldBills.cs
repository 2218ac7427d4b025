namespace PriveLio.Contracts.V1;

// ---------------------------------------------------------------------------
// Held bills (V1 surface).
//
// Open cart baskets parked for later settlement, listed across counters.
//
//   - HeldBy / HeldByYou: who currently holds the basket, and whether that is the caller.
//   - Claim: the claim state of the held basket.
//   - DiscardsAtUtc: the discard threshold for the held bill.
//   - SaleId / SaleNumber: the sale the held bill was settled into; null on un-settled bills.
//   - ClosedAtUtc: UTC instant the held bill left the live list (settled or discarded);
//     null while the bill is still live.
//   - DiscardedBy / DiscardReason / DiscardHow: details of a discarded held bill; null on
//     live and settled bills.
//   - ApprovedBy: display name of the approving manager, where one applies.
// ---------------------------------------------------------------------------

/// <summary>
/// One row in the Held Bills list.
/// </summary>
#pragma warning disable IDE1006
#pragma warning disable CA1707
public sealed record HeldBillDto(
    Guid Id,
    Guid CounterId,
    string CounterCode,
    string CounterName,
    string Status,
    string? Note,
    Guid? CustomerId,
    string? CustomerName,
    PriceTierDto? PriceTier,
    string? BuyerName,
    string? BuyerPhone,
    IReadOnlyList<HeldBillLineDto> Lines,
    decimal? Value,
    string HeldBy,
    bool HeldByYou,
    DateTime FirstHeldAtUtc,
    DateTime HeldAtUtc,
    bool HeldOffline,
    HeldBillClaimDto Claim,
    DateTime? DiscardsAtUtc = null,
    Guid? SaleId = null,
    string? SaleNumber = null,
    DateTime? ClosedAtUtc = null,
    string? DiscardedBy = null,
    string? DiscardReason = null,
    string? DiscardHow = null,
    string? ApprovedBy = null);
#pragma warning restore IDE1006

/// <summary>Held Bills list response -- flat items + counter count + settings.</summary>
#pragma warning disable IDE1006
#pragma warning disable CA1707
public sealed record HeldBillListDto(
    IReadOnlyList<HeldBillDto> Items,
    int CounterCount,
    HeldBillSettingsDto Settings);
#pragma warning restore IDE1006

/// <summary>Claim a held bill for a counter.</summary>
#pragma warning disable IDE1006
#pragma warning disable CA1707
public sealed record ClaimHeldBillRequest(Guid CounterId);
#pragma warning restore IDE1006
