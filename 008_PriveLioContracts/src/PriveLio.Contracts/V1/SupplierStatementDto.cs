using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

// Contract DTOs for the supplier statement — a read-only ledger derived from the sync journal. See
// ISupplierStatementService and docs/SUPPLIERS.md.

/// <summary>One line of a supplier statement: a bill (a purchase invoice), a cash payment on one, or a
/// credit (a supplier return) — one journal entry, in posting order, with a running balance.</summary>
/// <param name="Date">The statement date — the purchase-invoice date, or the payment/return's
/// backdatable event date.</param>
/// <param name="PostedAtUtc">True posting time (ties broken by journal id).</param>
/// <param name="SourceType">PurchaseInvoice | SupplierReturn | SupplierPayment.</param>
/// <param name="SourceId">The source entity's id (the supplier payment's invoices are in Settles).</param>
/// <param name="DocumentNumber">The bill's invoice #, the credit note's return #, or the voucher's payment #.</param>
/// <param name="Kind">Bill | Payment | Credit (payment adjustment) | Debit (payable adjustment) |
/// Invoice (supplier bill office discount).</param>
/// <param name="Description">The bill's supplier + value, the credit note's total, or the voucher's method + invoices.</param>
/// <param name="Reference">The supplier's own bill #, or the voucher's note.</param>
/// <param name="Charge">Added to the payable — the amount.</param>
/// <param name="Credit">Reduces the payable — the amount.</param>
/// <param name="Balance">Running balance after this line (charge added, credit deducted).</param>
/// <param name="Voided">The source document has been voided.</param>
/// <param name="FromAdvance">Part of this payment applied against advances rather than invoices (else 0).</param>
/// <param name="Settles">The invoices a Payment settles, each with the amount applied and the invoice's
/// remaining unpaid balance right after; null on every other line (and on a Payment line when settlement
/// detail wasn't requested).</param>
public sealed record SupplierStatementLineDto(
    DateOnly Date,
    DateTime PostedAtUtc,
    string SourceType,
    Guid SourceId,
    string? DocumentNumber,
    string Kind,
    string Description,
    string? Reference,
    decimal Charge,
    decimal Credit,
    decimal Balance,
    bool Voided = false,
    decimal FromAdvance = 0m,
    IReadOnlyList<SettlementDto>? Settles = null);

/// <summary>A supplier-statement total that isn't a page of lines: the opening balance (one Kind=Opening
/// row: its net charge = the opening payable, its credit the opening advance) or a payable adjustment
/// (one row per AdjustmentDirection: Payment = credit, Bill = debit, Invoice = a supplier bill's office
/// discount or void reversal, Payable = the residual payable adjustment).</summary>
/// <param name="Kind">Opening | Payment | Bill | Invoice | Payable.</param>
/// <param name="Count">The number of entries.</param>
public sealed record SupplierStatementTotalDto(string Kind, int Count, decimal Charge, decimal Credit);
