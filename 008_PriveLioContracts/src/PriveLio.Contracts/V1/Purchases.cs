namespace PriveLio.Contracts.V1
{
    using System;
    using System.Collections.Generic;

    /// <summary>A posted purchase header as shown by the read endpoints.</summary>
    /// <param name="Id">Purchase id.</param>
    /// <param name="Number">Human format No.</param>
    /// <param name="SupplierId">Supplier id.</param>
    /// <param name="SupplierName">Supplier trade name (denormalised for the read path).</param>
    /// <param name="SupplierInvoiceNo">Supplier's own invoice number.</param>
    /// <param name="BusinessDate">Business date the purchase was booked on.</param>
    /// <param name="PostedAtUtc">When the row was posted.</param>
    /// <param name="GrossTotal">Sum of line totals before discount.</param>
    /// <param name="DiscountTotal">Total bill discount.</param>
    /// <param name="Total">Final purchase value.</param>
    /// <param name="PaidAmount">Amount paid at posting; 0 on-account.</param>
    /// <param name="PaidWith">Method when <see cref="PaidAmount"/> != 0; null when on-account.</param>
    /// <param name="Status">Purchase status.</param>
    /// <param name="Lines">The stocked lines.</param>
    /// <param name="Due">Amount still owed to the supplier.</param>
    /// <param name="Settlements">Every money movement — the on-account charge and each payment-to-supplier.</param>
    /// <param name="StaffName">Who did it.</param>
    /// <param name="Notes">Free-text note.</param>
    /// <param name="SupplierInvoiceDate">Supplier-invoice date.</param>
    /// <param name="PurchaseOrderNumber">The purchase order behind this delivery, if any.</param>
    /// <param name="Void">Who/when/why voided — null when active.</param>
    /// <param name="PaidMoneyAccountId">The till/wallet the cash part of payment left from.</param>
    /// <param name="PaidMoneyAccount">The till/wallet's trade name.</param>
    /// <param name="ChargesTotal">The charges added to the invoice.</param>
    /// <param name="ChargesOnBill">How much of it was paid at bill time.</param>
    /// <param name="ChargesMethod">How <see cref="ChargesOnBill"/> was paid.</param>
    /// <param name="Charges">The individual bill-level charges.</param>
    /// <param name="LaterCharges">Charges added to this purchase after posting.</param>
    /// <param name="SupplierChanges">Re-points of a purchase line's supplier after posting.</param>
    public sealed record PurchaseDto(
        Guid Id, string Number, Guid SupplierId, string SupplierName,
        string SupplierInvoiceNo, DateOnly BusinessDate, DateTime PostedAtUtc,
        decimal GrossTotal, decimal DiscountTotal, decimal Total,
        decimal PaidAmount, TenderDto? PaidWith, string Status,
        IReadOnlyList<PurchaseLineDto> Lines,
        decimal Due = 0m, IReadOnlyList<SettlementDto>? Settlements = null,
        string? StaffName = null, string? Notes = null,
        DateOnly? SupplierInvoiceDate = null, string? PurchaseOrderNumber = null,
        DocumentVoidDto? Void = null,
        Guid? PaidMoneyAccountId = null, string? PaidMoneyAccount = null,
        decimal ChargesTotal = 0m, decimal ChargesOnBill = 0m,
        string? ChargesMethod = null,
        IReadOnlyList<PurchaseChargeDto>? Charges = null,
        IReadOnlyList<LaterChargeDto>? LaterCharges = null,
        IReadOnlyList<PurchaseSupplierChangeDto>? SupplierChanges = null);
}
