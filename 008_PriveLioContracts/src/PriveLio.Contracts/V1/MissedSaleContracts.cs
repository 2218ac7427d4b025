namespace PriveLio.Contracts.V1;

/// <summary>
/// Missed-Sale button. The operator pressed a product's button when a
/// customer asked for it, or typed a free-text note when no product matched.
/// </summary>
public sealed record MissedSaleDto(
    Guid Id,
    Guid? ProductId,
    string? Text,
    decimal? Qty,
    string? Reason,
    DateOnly BusinessDate,
    string StaffName);
