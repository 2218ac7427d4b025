namespace PriveLio.Contracts.V1;

/// <summary>One field from a decoded scale record (raw digits + meaning).</summary>
public sealed record BillingScaleFieldDto(string Field, string Digits, string Meaning);

/// <summary>Result of the read-one-record probe (raw record, decoded fields and exchanges).</summary>
public sealed record BillingScaleReadOneDto(
    bool Ok,
    string Message,
    string Raw,
    IReadOnlyList<BillingScaleFieldDto> Fields,
    IReadOnlyList<BillingScaleExchangeDto> Exchanges);

/// <summary>One collected scale sale record.</summary>
public sealed record BillingScaleRecordDto(
    Guid Id,
    Guid ScaleId,
    string ScaleName,
    int RecordNo,
    string Kind,
    DateTime SoldAtUtc,
    DateOnly BusinessDate,
    int Plu,
    string WeighMode,
    decimal? Qty,
    string UnitCode,
    decimal UnitPrice,
    decimal AmountBeforeDiscount,
    decimal Discount,
    decimal Amount,
    string Status,
    string? Problem,
    Guid? ProductId,
    string? ProductName,
    string? UrduName,
    Guid? DocumentId,
    string? DocumentNumber,
    decimal? PriveLioAmount,
    decimal? PriceDifference,
    string? Raw,
    DateTime CollectedAtUtc);
