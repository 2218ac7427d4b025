/*
 * Records how a later charge is split onto one received receipt line: the share, plus the amounts
 * sent to stock and to cost of sales. It is a plain data holder.
 */
namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseLaterChargeLine
{
    public Guid Id { get; set; }
    public string? BaseUnitCode { get; set; }
    public Guid ChargeId { get; set; }
    public string Description { get; set; } = string.Empty;
    public int LineNo { get; set; }
    public decimal OnHandBaseQty { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>
    /// ReceiptLineId and ProductId link the line back to what was received. The base quantities are
    /// kept beside the split amounts.
    /// </summary>
    public Guid ReceiptLineId { get; set; }
    public decimal ReceivedBaseQty { get; set; }
    public decimal Share { get; set; }
    public decimal ToCostOfSales { get; set; }
    public decimal ToStock { get; set; }
}
