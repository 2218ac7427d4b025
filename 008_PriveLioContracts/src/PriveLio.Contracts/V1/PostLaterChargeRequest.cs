namespace PriveLio.Contracts.V1;

/// <summary>
/// Post landed costs after the goods were received.
/// <para>
/// Each charge is split over the receipt lines: the share for goods still
/// on hand goes to stock, the rest to cost of sales.
/// </para>
/// </summary>
public sealed record PostLaterChargeRequest(
    Guid CommandId,
    IReadOnlyList<PurchaseChargeInput> Charges,
    string? Method = null,
    Guid? CounterId = null,
    string? Reference = null,
    string? Notes = null);

/// <summary>What a later charge did to one receipt line.</summary>
public sealed record LaterChargeLineDto(
    Guid ReceiptLineId,
    Guid ProductId,
    string Description,
    string BaseUnitCode,
    decimal ReceivedBaseQty,
    decimal OnHandBaseQty,
    decimal Share,
    decimal ToStock,
    decimal ToCostOfSales);
