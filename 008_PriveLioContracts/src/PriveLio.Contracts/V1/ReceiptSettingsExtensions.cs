using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Derived, non-persisted properties on <see cref="ReceiptSettingsDto"/>. <c>[JsonIgnore]</c>
/// keeps them out of the serialised blob, which holds only the record's own fields.
/// </summary>
public sealed partial record ReceiptSettingsDto
{
    /// <summary>
    /// True when logo printing is on <i>and</i> a logo is set.
    /// </summary>
    [JsonIgnore]
    public bool PrintsLogo => ShowLogo && Logo is not null;

    /// <summary>
    /// True when the receipt language is Urdu, which is written right to left.
    /// </summary>
    [JsonIgnore]
    public bool RightToLeft => Language == "ur";

    /// <summary>True when the large font size is selected.</summary>
    [JsonIgnore]
    public bool LargeText => FontSize == "large";
}
