using System;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One just-expired open batch line on the dated-items screen (AD-09e). Owned stock
/// is left frozen for losses recording.
/// </summary>
public sealed record ExpiredItemDto(
    Guid ProductId,
    string Name,
    decimal ExpiredQty,
    string BaseUnitCode,
    DateOnly ExpiredOn,
    string ReceiptNumber,
    string? BatchNo = null);
