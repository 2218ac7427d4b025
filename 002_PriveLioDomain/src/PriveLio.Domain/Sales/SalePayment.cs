/*
 * Holds one payment toward a sale: amount, tender, status, money account and an optional gateway
 * intent link. It is a plain data holder.
 */
namespace PriveLio.Domain.Sales;

public sealed class SalePayment
{
    public Guid Id { get; set; }
    public decimal Amount { get; set; }
    public string? GatewayProvider { get; set; }
    public Guid? MoneyAccountId { get; set; }
    public string MoneyAccountName { get; set; } = string.Empty;
    public Guid? PaymentIntentId { get; set; }
    public string? Reference { get; set; }
    public Guid SaleId { get; set; }
    public PaymentStatus Status { get; set; }
    public Tender Tender { get; set; }
}
