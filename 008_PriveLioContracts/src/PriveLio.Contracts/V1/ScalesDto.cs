namespace PriveLio.Contracts.V1;

/// <summary>
/// A built-in scale model: the connection, PLU, display, key and label settings the scale editor can start from.
/// </summary>
public sealed record BillingScaleModelDto(
    string Id, string Name, string Maker,
    string Protocol, int TcpPort, int BaudRate,
    int PluMin, int PluMax, int NameChars, int NameLines,
    string WeightUnit, int PriceDecimals, int AmountDecimals,
    int CollectEveryMinutes, bool ClearAfterSave, bool SetClockDaily,
    int KeyCount, int KeyColumns, string BarcodeFlag,
    ScaleLabelLayoutDto LabelLayout,
    IReadOnlyList<string> Unconfirmed,
    string Notes);
