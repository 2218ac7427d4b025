namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

/// <summary>
/// Request to persist receipt layout settings. <see cref="Rounding"/>, <see cref="ReturnPolicy"/>
/// and <see cref="ShowCustomerBalance"/> are nullable so an older client that still sends its
/// original payload shape can keep calling without those values being wiped.
/// </summary>
public sealed record SaveReceiptSettingsRequest(
    int PaperWidthMm,
    int CharsPerLine,
    int Copies,
    int FeedLines,
    bool AutoPrint,
    bool AutoCut,
    bool OpenDrawer,
    string? HeaderNote,
    string? Footer,
    bool ShowCashier,
    bool ShowCustomer,
    bool ShowSavings,
    bool ShowBarcode,
    bool ShowNtn,
    int ExpectedVersion,
    string? Rounding = null,
    string? ReturnPolicy = null,
    bool? ShowCustomerBalance = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Language = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ItemNames = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? FontSize = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? ShowLogo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? LogoPng = null);
