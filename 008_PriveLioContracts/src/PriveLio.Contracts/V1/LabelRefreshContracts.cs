namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

/// <summary>One per-unit row captured at print time (client → server when
/// saving a running-afternoon receipt). SKU / title / unit code are snapshotted
/// so the record keeps its identity even if the master data changes later.
///
/// `PrintedPrice` is retail only (`Unit.SellingPrice` at print time).
/// `PrintedWholesale` is the optional wholesale snapshot (`Unit.WholesalePrice`)
/// for units that had one; null when the unit didn't print a wholesale line.
/// `RetailPrinted` flags whether the retail line was emitted — false for the
/// wholesale-only conditional row.
/// </summary>
public sealed record LabelRefreshRowDto(
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Title,
    string Variant,
    string UnitCode,
    decimal PrintedPrice,
    decimal? CurrentPrice,
    DateTime PrintedAtUtc,
    int Copies = 1,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? PrintedWholesale = null,
    // Current wholesale price on this device at query time, so the printed
    // wholesale can be compared with what it costs now.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? CurrentWholesale = null,
    // False means this receipt emitted a wholesale-only conditional row — the
    // retail line did not print.
    bool RetailPrinted = true);

public sealed record LabelRefreshDto(
    IReadOnlyList<LabelRefreshRowDto> Rows);

/// <summary>
/// One missed-sale press. `ProductId` null = no item selected, the press is
/// described by `Text` instead.
/// </summary>
public sealed record RecordMissedSaleRequest(
    Guid? ProductId,
    string? Text,
    decimal? Qty,
    string? Reason,
    Guid? CounterId);
