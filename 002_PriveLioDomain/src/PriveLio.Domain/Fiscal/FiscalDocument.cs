/*
 * A fiscal document tracked across attempts: it points to a sale or a sale return, stores the
 * payload as JSON, its status, attempt count and next attempt time, and has nullable slots for the
 * provider reference, Usin and seller tax numbers.
 */
namespace PriveLio.Domain.Fiscal;

public sealed class FiscalDocument
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public int Attempts { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? Environment { get; set; }
    public FiscalDocumentKind Kind { get; set; }
    public string? LastMessage { get; set; }
    public FiscalMode Mode { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public string PayloadJson { get; set; } = string.Empty;
    public decimal PosFee { get; set; }
    public string PosId { get; set; } = string.Empty;
    public string? ProviderReference { get; set; }
    public FiscalRoute Route { get; set; }
    /// <summary>
    /// SaleId and SaleReturnId are both nullable; nothing in this class requires exactly one to be
    /// set.
    /// </summary>
    public Guid? SaleId { get; set; }
    public string SaleNumber { get; set; } = string.Empty;
    public Guid? SaleReturnId { get; set; }
    public string? SellerNtn { get; set; }
    public string? SellerStrn { get; set; }
    public FiscalStatus Status { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public string? Usin { get; set; }
}
