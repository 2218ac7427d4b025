namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

// === Branch transfers (ADL: Transfers Overhaul) — receiving =================
// Server-validated contract. The branch records RECEIPT only — quantity +
// lots as confirmed. Receipt lines carry NO price deltas and NO new prices
// (ADL §2.3 Received Basis / Prices rule): every send and receive UoM is an
// independent product the source registered, so nothing is derived across
// them. [ADL: DL-55] [ADL: DL-74]

/// <summary>
/// One received row.
///
/// [ADL: DL-77] The branch's third row state. A row that is neither confirmed
/// (<see cref="ReceivedLineInput.ReceivedBaseQty"/>) nor marked added-new is an
/// UNRESOLVED row — the receive is refused listing each unresolved row; nothing
/// invents a resolution. MapToProductId and AddAsNew are mutually exclusive.
/// </summary>
public sealed record ReceivedLineInput(
    Guid LineId,
    decimal ReceivedBaseQty,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<LotInput>? Lots = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        Guid? MapToProductId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? AddAsNew = null);

/// <summary>
/// POST /api/branch-transfers/{id}/receive. CommandId is minted once per
/// open-review-confirm session. Note appends into the transfer's ONE note
/// thread (the chain is one document, ADL §2.3); null/blank writes nothing.
/// No prices here, new or otherwise — every receive-side UoM is an independent
/// product with its own price (ADL §2.3 Received Basis).
/// </summary>
public sealed record ReceiveBranchTransferRequest(
    Guid CommandId,
    IReadOnlyList<ReceivedLineInput> Lines,
    string? Note);
