namespace PriveLio.Contracts.V1;

/// <summary>The request that pairs a store with the cloud.</summary>
public sealed record PairStoreRequest(string CloudUrl, string PairingCode);

/// <summary>
/// Supplier return as returned to the desk: creation echoes the row just
/// posted; list/detail include its credit notes.
/// </summary>
/// <param name="ApprovedBy">Who approved the claim past the shop limit — null unless it went past the limit.</param>
/// <param name="PastShopLimit">Posted past the shop limit.</param>
public sealed record SupplierReturnDto(
    Guid Id,
    string Number,
    Guid SupplierId,
    string SupplierName,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    string Reason,
    string? Reference,
    bool OutsideWindow,
    string? WindowOverrideReason,
    decimal ClaimTotal,
    decimal CostTotal,
    decimal Credited,
    decimal WrittenOff,
    decimal OpenClaim,
    string Status,
    string StaffName,
    IReadOnlyList<SupplierReturnLineDto> Lines,
    IReadOnlyList<SupplierCreditNoteDto> CreditNotes,
    string? ApprovedBy = null,
    bool PastShopLimit = false,
    DocumentVoidDto? Void = null);

/// <summary>Sync result — also the status the desk polls.</summary>
/// <param name="Received">Frames the cloud took this time around (0 for a poll).</param>
public sealed record SyncResultDto(
    int Sent,
    int Acknowledged,
    int Rejected,
    long CloudLastContiguousSequence,
    string State,
    string Detail,
    int Received = 0,
    bool Resending = false);
