using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One row in the cashier's POS search list and the same shape served from the
/// POS-read catalog cache. Carries the parent's stock in its base unit plus the
/// selling units and retail price, so the client can quote a line total without
/// round-tripping each time.
/// </summary>
/// <param name="RetailPrice">The item's flat retail price. It is nullable only
/// for forward compatibility with the old price-less shape.</param>
/// <param name="SoldLoose"><c>true</c> when the parent sells loose, so a
/// fractional quantity is a normal sale.</param>
/// <param name="TrackExpiry"><c>true</c> when the parent is received with an
/// expiry date. Defaults to <c>false</c>.</param>
/// <param name="NeedsReview"><c>true</c> when catalog enrichment left the parent
/// needing review. Defaults to <c>false</c>.</param>
/// <param name="ReorderQuantity">Omitted from the wire entirely when it has never
/// been set.</param>
public sealed record ProductSummaryDto(
    Guid Id,
    string Sku,
    ProductKindDto Kind,
    string Title,
    string Variant,
    string UrduName,
    string Brand,
    string Category,
    string Status,
    string BaseUnitCode,
    decimal OnHandBase,
    decimal? RetailPrice,
    IReadOnlyList<UnitDto> Units,
    decimal? ReorderLevel = null,
    decimal? OnHandAllPlaces = null,
    bool SoldLoose = false,
    bool TrackExpiry = false,
    bool NeedsReview = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? ReorderQuantity = null);
