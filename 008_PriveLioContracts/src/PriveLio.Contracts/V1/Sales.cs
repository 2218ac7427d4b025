using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>The app's atomic sale commit. All stock decrements, ledger
/// debits, allocations and drawer events share one transaction — all
/// commit or none.</summary>
/// <remarks>
/// Prices, totals, change and the receipt number are server-derived, not
/// submitted: the app's last displayed total is a display aid only, and
/// a total mismatch refuses the sale. Two rules the server enforces,
/// surfaced here so the app doesn't have to learn them by 409: a bill may
/// carry at most one balance leg, and an insufficient cash tender never
/// 409s — it returns an <c>UnderPayment</c>.
/// <para>
/// <c>ApprovalId</c> pre-authorises over-credit-limit giving a retailer
/// alone cannot grant: <c>RequestOverLimitApproval</c> returns
/// <c>{ ApprovalId }</c>, the shopkeeper approves from the Controls
/// rail, and the app polls <c>GetOverLimitApproval</c> and submits the
/// id. One approval buys exactly one sale — consumed atomically with the
/// sale's credit debit, and the server re-validates it against the
/// cart's ceiling right before consuming, so an edit that raises the
/// bill refuses with a fresh ask.
/// </para>
/// <para>
/// <c>BuyerName</c> / <c>BuyerPhone</c> are identity for an
/// unregistered or cash-only walk-in: on a credit sale they (over)write
/// the khata buyer snapshot. An explicit <c>CustomerId</c> still wins
/// and the Buyer is ignored. The contact joins <c>Notes</c> in the
/// bill's note exactly as a cheque slip does. Left out of the JSON
/// when null.
/// </para>
/// <para>
/// <c>HeldBillId</c> resumes a bill parked with <c>HoldBill</c>: the
/// server tombstones the hold after the bill booked, keyed by this
/// call's own <c>CommandId</c>, so a connection drop proves it
/// committed — replay by the same id and read the receipt. A hold whose
/// cart changed since parking refuses with a conflict; nothing slips.
/// </para>
/// <para>
/// Two ask-first opt-ins mirror the app's stance:
/// <c>AcceptCreditWarning = true</c> detaches the over-credit-limit
/// refusal for a device the shopkeeper has verbally cleared — the bill
/// books and the notification stream carries the narrative (the
/// server's emissions are authoritative, so the app must not also post
/// a local warning or the bell double-rings). <c>CreditApprovalId</c>
/// is the durable alternative: the shopkeeper approved from the
/// Controls rail and the app polls <c>GetCreditAllowance</c>, then
/// submits the id — one approval buys exactly one sale, consumed
/// atomically with the debit. Both are ignored without overshoot and
/// when the approval's numbers no longer admit the bill.
/// </para>
/// <para>
/// <c>AcceptExpiryWarning = true</c> is the post-expiry ask-first opt-in: the
/// cart holds lots past their expiry and the app has shown the blocking hard
/// warning and the shopkeeper has confirmed, so the server books with the
/// expired lines flagged and the <c>sale.expired_stock_sold</c> signal fires.
/// Required to book expired stock at all; <c>ExpiryApprovalId</c> is the
/// durable post-expiry sale approval consumed atomically with the booking —
/// one approval buys exactly one sale, re-validated against the cart's
/// expired lines and consumed only when the sale books. Both are ignored on
/// a sale with no expired line.
/// </para>
/// </remarks>
public sealed record PostSaleRequest(
    Guid CommandId,
    Guid CounterId,
    Guid? CustomerId,
    PriceTierDto? PriceTier,
    IReadOnlyList<SaleLineInput> Lines,
    IReadOnlyList<PaymentInput> Payments,
    decimal CashTendered,
    string? Notes,
    Guid? ApprovalId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? BuyerName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? BuyerPhone = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? HeldBillId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? AcceptCreditWarning = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? CreditApprovalId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? AcceptExpiryWarning = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ExpiryApprovalId = null);

/// <summary>
/// The bill-was-witnessed marker's "who told us" — the side channel
/// <c>GetSaleReceipt</c> carries for the khata note's second half (the
/// own-pass cosigner apology). The receipt itself stays the
/// counter's FROZEN snapshot: under multi-counter shops the blessing
/// device and the receipt's counter are usually different counters,
/// and the frozen-receipt contract must not change to a chorus. Null
/// on an unwitnessed bill (the default), a counter-ledger witness, and
/// always outside a witness scope — the endpoint emits it only on the
/// viewer's OWN pass, where "your manager wasn't physically there" is
/// the apology the staffer earned.
/// </summary>
public sealed record SaleKhataNoteDto(
    string How,
    string By,
    decimal? Limit,
    decimal? OverLimitBy,
    int? OverdueDays);
