using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The tenant's receipt layout + printer behaviour, kept as one record per tenant.
/// </summary>
public sealed partial record ReceiptSettingsDto(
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

    /// <summary>
    /// Optimistic concurrency token for the whole settings record.
    /// </summary>
    int Version,

    /// <summary>
    /// Whole-of-bill rounding, applied after every line and discount: <c>none</c> | <c>1</c> |
    /// <c>0.5</c>.
    /// </summary>
    /// <remarks>
    /// A string rather than an enum so the value survives a JSON round-trip unchanged.
    /// Defaults to <c>none</c>.
    /// </remarks>
    string Rounding = "none",

    /// <summary>
    /// Printed as the last receipt line when one is set.
    /// </summary>
    string? ReturnPolicy = null,

    /// <summary>
    /// Prints the customer's running balance as a receipt footer line. Off by default.
    /// </summary>
    bool ShowCustomerBalance = false,

    /// <summary>
    /// Receipt language: <c>"en"</c> or <c>"ur"</c>. English is the default.
    /// </summary>
    string Language = "en",

    /// <summary>
    /// The wording of the item names: <c>"english"</c> or <c>"urdu"</c>.
    /// </summary>
    string ItemNames = "english",

    /// <summary>Receipt font size: <c>"normal"</c> or <c>"large"</c>.</summary>
    string FontSize = "normal",

    /// <summary>Whether a logo is printed on the receipt.</summary>
    bool ShowLogo = false,

    /// <summary>The logo to print, when one is set.</summary>
    ReceiptLogoInfoDto? Logo = null)
{
    /// <summary>The settings used when a tenant has saved none.</summary>
    public static ReceiptSettingsDto Default { get; } = new(
        80, 0, 1, 4,
        true, true, true,
        null, "Thank you for shopping with us.",
        true, true, true, true, false,
        0, "1", null, false, "en", "english", "normal", false, null);
}
