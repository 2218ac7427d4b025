namespace PriveLio.Contracts.V1;

/// <summary>
/// Mode cân billing cục bộ — kênh, DB cân và tham số hiển thị. Mã cân (ScaleNo)
/// do quầy gán; phiên bản optimistic (0 khi tạo, >0 khi sửa).
/// </summary>
public sealed record SaveBillingScaleRequest(
    string Model, string Name, int ScaleNo,
    string Connection, string? Host, int? Port, string? ComPort, int? BaudRate, Guid CounterId,
    int PluMin, int PluMax, int NameChars, int NameLines, string WeightUnit,
    int PriceDecimals, int AmountDecimals, int CollectEveryMinutes, bool ClearAfterSave,
    bool SetClockDaily, string BarcodeFlag, int ShelfLifeDays, string RecordsMode,
    bool Active, int KeyCount, int KeyColumns, int ExpectedVersion = 0)
{
    /// <summary>Tạo request từ mẫu cân — màn Thêm mới.</summary>
    public static SaveBillingScaleRequest FromModel(BillingScaleModelDto m, string name, Guid counterId,
        string connection, string? host = null, string? comPort = null) => new(
            m.Id, name, 1, connection, host, m.TcpPort, comPort, m.BaudRate, counterId,
            m.PluMin, m.PluMax, m.NameChars, m.NameLines, m.WeightUnit,
            m.PriceDecimals, m.AmountDecimals, m.CollectEveryMinutes, m.ClearAfterSave,
            m.SetClockDaily, m.BarcodeFlag, 0, "post", false, m.KeyCount, m.KeyColumns);

    /// <summary>Dựng lại request từ DTO server — giữ nguyên Version.</summary>
    public static SaveBillingScaleRequest Of(BillingScaleDto d) => new(
        d.Model, d.Name, d.ScaleNo,
        d.Connection, d.Host, d.Port, d.ComPort, d.BaudRate, d.CounterId,
        d.PluMin, d.PluMax, d.NameChars, d.NameLines, d.WeightUnit,
        d.PriceDecimals, d.AmountDecimals, d.CollectEveryMinutes, d.ClearAfterSave,
        d.SetClockDaily, d.BarcodeFlag, d.ShelfLifeDays, d.RecordsMode,
        d.Active, d.KeyCount, d.KeyColumns, d.Version);
}
