/*
 * Holds a posted sale as mutable data. It carries the header totals, the buyer and customer
 * details, the ledger limit and override fields, its lines and payments, fiscal status, and void
 * information. Lines and Payments start as empty lists. Status defaults to Posted. Totals,
 * rounding and returned amounts are stored values that nothing here recomputes from the lines.
 */
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Fiscal;

namespace PriveLio.Domain.Sales;

public sealed class Sale
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public string? BuyerName { get; set; }
    public string? BuyerPhone { get; set; }
    /// <summary>
    /// CashTendered and ChangeGiven are stored as given. Nothing in this class checks them against
    /// Total.
    /// </summary>
    public decimal CashTendered { get; set; }
    public decimal ChangeGiven { get; set; }
    public Guid CommandId { get; set; }
    public Guid? CounterId { get; set; }
    /// <summary>
    /// The balance and ledger-limit fields are nullable, so a sale without a customer account can
    /// leave them all null.
    /// </summary>
    public decimal? CustomerBalanceAfter { get; set; }
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public decimal DiscountTotal { get; set; }
    public FiscalStatus FiscalStatus { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal? KhataLimit { get; set; }
    public decimal? KhataOverLimitBy { get; set; }
    public int? KhataOverdueDays { get; set; }
    public string? KhataOverride { get; set; }
    public string? KhataOverrideBy { get; set; }
    public List<SaleLine> Lines { get; set; } = [];
    public Guid LocationId { get; set; }
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public decimal OnAccountAmount { get; set; }
    /// <summary>
    /// OrderId links the sale to a customer order when it was delivered from one. It is null
    /// otherwise.
    /// </summary>
    public Guid? OrderId { get; set; }
    public List<SalePayment> Payments { get; set; } = [];
    public decimal PosFee { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public PriceTier PriceTier { get; set; }
    public bool PricesIncludeTax { get; set; }
    /// <summary>
    /// ReturnedTotal is a running stored figure. Returns update it from outside this class.
    /// </summary>
    public decimal ReturnedTotal { get; set; }
    public decimal Rounding { get; set; }
    public Guid? ShiftId { get; set; }
    public Guid StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public DocumentStatus Status { get; set; } = DocumentStatus.Posted;
    public decimal TaxTotal { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// The void fields stay null until a caller voids the sale.
    /// </summary>
    public string? VoidReason { get; set; }
    public Guid? VoidShiftId { get; set; }
    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? VoidedByName { get; set; }
}
