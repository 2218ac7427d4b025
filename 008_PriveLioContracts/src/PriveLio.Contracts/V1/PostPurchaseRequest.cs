using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>One charge line as the client sends it (<c>POST /api/v1/purchases</c>,
/// <c>POST /api/v1/purchase-drafts</c>).</summary>
public sealed record PurchaseChargeInput(
    string Kind,
    decimal Amount,
    bool OnSupplierBill,
    string? Description = null,
    TenderDto? Tender = null,
    Guid? MoneyAccountId = null);

/// <summary>One charge as drawn on the header -> the purchase detail.</summary>
public sealed record PurchaseChargeDto(
    string Kind, string Description, decimal Amount, bool OnSupplierBill, TenderDto? Tender = null, string? MoneyAccount = null);

public sealed record PostPurchaseRequest(
    Guid CommandId,
    Guid SupplierId,
    string? SupplierInvoiceNo,
    DateOnly? SupplierInvoiceDate,
    IReadOnlyList<PurchaseLineInput> Lines,
    decimal PaidAmount,
    // V2#7: a purchase is a payment too - paying with no counter is refused.
    /// <summary>Null = an open bill, settled later.</summary>
    TenderDto? PaidWith,
    // U7: a purchase is paid through a counter's till or a bank deposit - never nowhere.
    Guid? CounterId,
    string? Notes,
    Guid? PurchaseOrderId = null,
    // V4: when this post is PROMOTING a saved draft, the draft's id + the version the
    // client last saw - the stale draft is swept in-transaction (closed Superseded) so no
    // orphaned blue draft survives. Null = a plain post (legacy clients unaffected).
    Guid? DraftId = null,
    int? DraftVersion = null,
    /// <summary>The money account the payment is taken into (V1#45).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? PaidMoneyAccountId = null,
    /// <summary>The cost structure - delivery/loading/other charges (V1#64). Omit = no charges.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<PurchaseChargeInput>? Charges = null,
    /// <summary>"amount" or "quantity" - how the charges share spreads over the lines (V2#30).</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ChargesMethod = null);
