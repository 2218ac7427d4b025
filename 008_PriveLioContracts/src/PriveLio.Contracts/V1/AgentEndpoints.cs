using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

// ── Agent ↔ Cloud integration ──
public sealed record JoinBusinessRequest(string CloudUrl, string PairingCode, string BranchName, string? BranchCode, string? Address, string? Phone, string? CounterName, string OwnerUsername, string OwnerDisplayName, string OwnerPassword);
public sealed record JoinBusinessResponse(string BusinessName, string BranchCode, CloudStatusDto Cloud);

// ── Branch-to-branch stock transfer ──
// A peer branch of the same business, as the dispatch picker sees it. This is the minimum a
// sending branch needs to address a receiving one: the CloudBranchId is what the cloud routes on,
// the code and name are how a human tells their own branches apart. Deliberately not a full branch
// record, so no address or phone.
public sealed record PeerBranchInfoDto(Guid CloudBranchId, string Code, string Name);
// One product line of a transfer being dispatched, from the posting branch's own UI: what it is,
// in which of that product's units it is being counted, and how many. No cost is carried here.
public sealed record BranchTransferLineInput(Guid ProductId, Guid UnitId, decimal Qty);
public sealed record DispatchBranchTransferRequest(
    Guid CommandId,
    Guid ToCloudBranchId,
    Guid? FromLocationId,
    IReadOnlyList<BranchTransferLineInput> Lines,
    string? Reason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ApprovalId = null);
