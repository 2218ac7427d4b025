namespace PriveLio.Contracts.V1;

/// <summary>
/// One payment mode's cash movement over a period.
/// <see cref="Received"/> is cash in, <see cref="Refunded"/> is cash out,
/// <see cref="Net"/> their difference.
/// </summary>
public sealed record TenderPeriodRowDto(
    TenderDto Tender,
    int Bills,
    decimal Received,
    decimal Refunded,
    decimal Net);

/// <summary>
/// Payment-mode totals for a date range, with the overall received,
/// refunded and net totals.
/// </summary>
public sealed record SalesByTenderDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<TenderPeriodRowDto> Rows,
    decimal Received,
    decimal Refunded,
    decimal Net);
