namespace PriveLio.Contracts.V1;

/// <summary>
/// A lot for intake. <c>ExpiryDate</c> and <c>BatchNo</c> are null where the
/// goods carry none.
/// </summary>
public sealed record LotInput(DateOnly? ExpiryDate, string? BatchNo, decimal Qty);

public sealed record LotDto(DateOnly? ExpiryDate, string? BatchNo, decimal Qty);

/// <summary>One lot of an item at a location.</summary>
public sealed record StockLotDto(
    Guid LocationId,
    string Location,
    string State,
    DateOnly? ExpiryDate,
    string? BatchNo,
    decimal Qty,
    int? DaysLeft,
    DateOnly FirstReceivedOn,
    string? FirstDocument);
