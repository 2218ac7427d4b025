using PriveLio.Domain.Common;

namespace PriveLio.Domain.Inventory;

/// <summary>One movement of stock between two branches of a tenant - this instance is the source.</summary>
public sealed class BranchTransfer
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Number { get; set; } = string.Empty;
    public Guid ToCloudBranchId { get; set; }
    public string ToBranchCode { get; set; } = string.Empty;
    public string ToBranchName { get; set; } = string.Empty;
    public Guid ToStoreBranchId { get; set; }
    public Guid FromLocationId { get; set; }
    public string? Reason { get; set; }
    /// <summary>The SENDER's business day.</summary>
    public DateOnly BusinessDate { get; set; }
    public DateTime DispatchedAtUtc { get; set; }
    public BranchTransferStatus Status { get; set; }
    public decimal ValueTotal { get; set; }
    // the receiver's RESULT (null until it receives - a Dispatched transfer has none):
    public decimal? ReceivedValue { get; set; }
    public string? ReceiptNumber { get; set; }
    public DateTime? ReceivedAtUtc { get; set; }
    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }
    public string? ApprovedByName { get; set; }
    public List<BranchTransferLine> Lines { get; set; } = [];
}

/// <summary>A line in the SENDER's own units; Value at cost.</summary>
public sealed class BranchTransferLine
{
    public Guid Id { get; set; }
    public Guid TransferId { get; set; }
    public int LineNo { get; set; }
    /// <summary>THIS instance's product at dispatch.</summary>
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Factor { get; set; } = 1;
    public decimal BaseQty { get; set; }
    /// <summary>Cost of the line.</summary>
    public decimal Value { get; set; }
    // the RESULT (filled when the transfer comes in at the receiver, else null):
    public decimal? ReceivedBaseQty { get; set; }
    /// <summary>The lot split that left the sender; null = undated stock.</summary>
    public string? LotsJson { get; set; }
}

/// <summary>An incoming transfer filed from the cloud's transfer notice. Lines carry the sender's quantities and, once received, what landed.</summary>
public sealed class IncomingTransfer
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ChangeId { get; set; }
    public string Number { get; set; } = string.Empty;
    /// <summary>The cloud id of the sending branch.</summary>
    public Guid FromStoreBranchId { get; set; }
    /// <summary>The sender's branch code/name as the notice carried them.</summary>
    public string FromBranchCode { get; set; } = string.Empty;
    public string FromBranchName { get; set; } = string.Empty;
    public string? Reason { get; set; }
    /// <summary>The SENDER's timestamp.</summary>
    public DateTime ArrivedAtUtc { get; set; }
    public IncomingTransferStatus Status { get; set; }
    public decimal ValueTotal { get; set; }
    public decimal? ReceivedValue { get; set; }
    public decimal? ShortValue { get; set; }
    // the receive's RESULT (null until received):
    public string? ReceiptNumber { get; set; }
    /// <summary>The RECEIVER's note typed at receive.</summary>
    public string? Note { get; set; }
    public DateOnly? ReceivedBusinessDate { get; set; }
    public DateTime? ReceivedAtUtc { get; set; }
    public Guid? ReceiveCommandId { get; set; }
    public Guid? ReceivedBy { get; set; }
    public bool? SenderSharesBarcodeRules { get; set; }
    /// <summary>The SENDER's published in-store barcode prefix, as the notice carried it.</summary>
    public string? SenderInStorePrefix { get; set; }
    public List<IncomingTransferLine> Lines { get; set; } = [];
}

/// <summary>A line of an incoming transfer; <see cref="Sku"/>/<see cref="Title"/> are what the notice carried.</summary>
public sealed class IncomingTransferLine
{
    public Guid Id { get; set; }
    public Guid IncomingTransferId { get; set; }
    public int LineNo { get; set; }
    /// <summary>The CLOUD product id.</summary>
    public Guid ProductId { get; set; }
    /// <summary>THIS branch's product - linked when found at filing (the sender's product may not exist here).</summary>
    public Guid? LocalProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    /// <summary>"goods" / "service" - mirrors the notice's item kinds.</summary>
    public string Kind { get; set; } = "goods";
    /// <summary>The notice's title.</summary>
    public string Title { get; set; } = string.Empty;
    public string? Variant { get; set; }
    public string? UrduName { get; set; }
    public string BaseUnitCode { get; set; } = string.Empty;
    public string BaseUnitName { get; set; } = string.Empty;
    public bool SoldLoose { get; set; }
    public decimal? Retail { get; set; }
    public decimal? Wholesale { get; set; }
    /// <summary>The sales-tax rate (a fraction) of the product at filing.</summary>
    public decimal? TaxRate { get; set; }
    /// <summary>The PRA tax-type code of the product at filing.</summary>
    public string? PctCode { get; set; }
    public bool? ThirdSchedule { get; set; }
    // quantity in base units; Value stays what left:
    public decimal BaseQty { get; set; }
    public decimal Value { get; set; }
    // the RESULT (filled when received);
    public decimal? ReceivedBaseQty { get; set; }
    public decimal? ReceivedValue { get; set; }
    public string? LotsJson { get; set; }
    /// <summary>How the product was matched (null if not at all).</summary>
    public string? MatchedBy { get; set; }
    public string? UnitCode { get; set; }
    public string? Barcode { get; set; }
    public decimal? Factor { get; set; }
    /// <summary>Display copies the notice carried for a product that is foreign here (the local row overrides them).</summary>
    public string? Brand { get; set; }
    /// <summary>See <see cref="Brand"/>.</summary>
    public string? Category { get; set; }
}

/// <summary>Maps a sending branch's product to this branch's product.</summary>
public sealed class TransferItemMap
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid FromStoreBranchId { get; set; }
    public Guid SenderProductId { get; set; }
    public Guid LocalProductId { get; set; }
    public string SenderTitle { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public Guid? StaffId { get; set; }
}
