/*
 * Holds one sale record read from a scale. It keeps the raw text and body, packed and raw integer
 * values next to their decimal amounts, and its status. It also records mapping, dismissal,
 * posting and any price difference against PriveLio's own amount. The fields that are filled only
 * after the record is read are nullable.
 */
namespace PriveLio.Domain.Scales;

public sealed class BillingScaleRecord
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public decimal Amount { get; set; }
    public decimal AmountBeforeDiscount { get; set; }
    /// <summary>
    /// The long Raw and Packed fields keep the figures as read, beside the decimal Amount,
    /// AmountBeforeDiscount and Discount. Nothing in this class converts one into the other.
    /// </summary>
    public long AmountBeforeDiscountRaw { get; set; }
    public long AmountRaw { get; set; }
    public int Attempts { get; set; }
    public string Body { get; set; } = string.Empty;
    public DateOnly BusinessDate { get; set; }
    public DateTime CollectedAtUtc { get; set; }
    public Guid CollectionId { get; set; }
    public int Department { get; set; }
    public decimal Discount { get; set; }
    public long DiscountPacked { get; set; }
    /// <summary>
    /// The dismissal fields, like the mapping and posting ones, stay null until that step happens.
    /// </summary>
    public string? DismissReason { get; set; }
    public DateTime? DismissedAtUtc { get; set; }
    public string? DismissedBy { get; set; }
    /// <summary>
    /// DocumentId and DocumentNumber stay null until the record is posted into a document.
    /// </summary>
    public Guid? DocumentId { get; set; }
    public string? DocumentNumber { get; set; }
    public string Epoch { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public DateTime? LastAttemptAtUtc { get; set; }
    public string? MappedBy { get; set; }
    public int Plu { get; set; }
    /// <summary>
    /// PriceDifference and PriveLioAmount are nullable, so a record not yet compared to a price
    /// leaves both null.
    /// </summary>
    public decimal? PriceDifference { get; set; }
    public long PriceRaw { get; set; }
    public decimal? PriveLioAmount { get; set; }
    public string? Problem { get; set; }
    public Guid? ProductId { get; set; }
    public decimal? QtyBase { get; set; }
    public string Raw { get; set; } = string.Empty;
    public int RecordNo { get; set; }
    public Guid ScaleId { get; set; }
    public int Shop { get; set; }
    /// <summary>
    /// SoldAtLocal is kept as text beside SoldAtUtc, and this class does not parse it.
    /// </summary>
    public string SoldAtLocal { get; set; } = string.Empty;
    public DateTime SoldAtUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public int WeighMode { get; set; }
    public DateTime? MappedAtUtc { get; set; }
    public DateTime? PostedAtUtc { get; set; }
    public long WeightRaw { get; set; }
}
