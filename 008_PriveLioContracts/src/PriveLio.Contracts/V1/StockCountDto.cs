/*
 * Describes one stock count as an immutable record with its status, timestamps, summary totals,
 * gain and loss values, version and line items, plus optional location and user fields.
 */
namespace PriveLio.Contracts.V1;

public sealed record StockCountDto(
    Guid Id, string Number, string Name,
    string Status, DateTime CreatedAtUtc, DateTime? PostedAtUtc,
    string? Reason,
    int Lines, int Counted, int WithVariance,
    decimal GainValue, decimal LossValue, int Version,
    IReadOnlyList<StockCountLineDto> Items,
    Guid? LocationId = null, string? Location = null,
    string? CreatedBy = null, string? PostedBy = null);
