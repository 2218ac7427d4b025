namespace PriveLio.Contracts.V1;

/// <summary>Một dòng bán hoặc nhập của hàng Hóa.</summary>
public sealed record ProductHistoryRowDto(
    Guid DocumentId,
    string Number,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    string Party,
    string By,
    string UnitCode,
    decimal Qty,
    decimal FreeQty,
    decimal BaseQty,
    decimal UnitPrice,
    string PriceSource,
    decimal Discount,
    decimal Net,
    decimal ReturnedBaseQty,
    string? Reference = null);

/// <summary>Một trang lịch sử, cùng tổng số lượng quy về gốc và tổng tiền.</summary>
public sealed record ProductHistoryDto(
    string Kind,
    IReadOnlyList<ProductHistoryRowDto> Items,
    int Page,
    int PageSize,
    int Total,
    decimal BaseQty,
    decimal Net);
