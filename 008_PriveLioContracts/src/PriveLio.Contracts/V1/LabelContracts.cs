/*
 * Holds the label request and per-label record shapes exchanged as JSON, leaving optional members
 * out when they hold default or null values. LabelDto.CodeFor chooses the code to print for a
 * given symbology, checking the Codes map before falling back to the primary Code and Symbology
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Offsets and gap default to zero and are left out of serialized JSON while zero.
/// </summary>
public sealed record LabelRequest(
    IReadOnlyList<LabelItemInput> Items,
    string Layout,
    bool ShowPrice,
    int SkipPositions = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] decimal OffsetXMm = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] decimal OffsetYMm = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] decimal GapMm = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? PackedOn = null);

public sealed record LabelDto(
    string Title,
    string Detail,
    string UnitName,
    decimal? Price,
    string Code,
    string Symbology,
    string Caption,
    int Copies,
    string UrduName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Sku = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? WholesalePrice = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string UnitLabel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? ExpiryDate = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string BatchNo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? PackedOn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string, LabelCodeDto> Codes = null)
{
    public LabelCodeDto CodeFor(string symbology)
    {
        // A matching entry in Codes wins over the primary pair.
        if (Codes?.GetValueOrDefault(symbology) is { } code) return code;
        // The fallback applies only for "auto" or the label's own symbology, when that symbology
        // isn't "none" and Code is non-empty; e.g. Symbology "ean13" asked for "qr" with no Codes
        // entry yields null.
        return (symbology == "auto" || symbology == Symbology) && Symbology != "none" && Code.Length > 0
            ? new LabelCodeDto(Code, Symbology) : null;
    }
}
