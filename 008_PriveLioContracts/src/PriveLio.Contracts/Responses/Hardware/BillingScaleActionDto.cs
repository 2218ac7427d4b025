namespace PriveLio.Contracts.V1;

/// <summary>Một trao đổi nhật ký (gửi / nhận / lỗi) của một lần nói chuyện với cân billing.</summary>
public sealed record BillingScaleExchangeDto(string Sent, string Reply, string? Error);

/// <summary>
/// Kết quả một thao tác trên cân kèm nhật ký giao tiếp
/// — để màn hình hiện BẰNG CHỨNG cân đã nói chuyện được, không chỉ câu kết luận.
/// </summary>
public sealed record BillingScaleActionDto(
    bool Ok, string Message,
    IReadOnlyList<BillingScaleExchangeDto> Exchanges, BillingScaleDto? Scale);
