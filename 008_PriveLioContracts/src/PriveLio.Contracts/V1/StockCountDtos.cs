using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Ephemeral stock take: <paramref name="Query"/> is <c>all</c> (whole catalog — phone use) or
/// <c>search:&lt;term&gt;</c>; <paramref name="ProductIds"/>, when given, overrides it.
/// <paramref name="LocationId"/> pins where the count counts (TR-014, D-037): when set the take is
/// per-LOCATION (Counted = qty AT that location, compared to qty at that location) — the P1-19 open
/// question § 2.1 preference. NULL keeps the legacy system-wide rows (existing data) and stamps the
/// POS location (epoch 15 → 16).
/// </summary>
public sealed record CreateStockCountRequest(
    string Name,
    string Query,
    IReadOnlyList<Guid> ProductIds,
    Guid? LocationId = null);

/// <summary>
/// One counted product (P1-21 latent gap: lot-tracked products carry their own counts per lot).
/// Clients that don't know about lots can still send <paramref name="Counted"/>; but when any
/// <paramref name="Lots"/> are present they are authoritative (DD-15).
/// <paramref name="CountedAtUtc"/> is the device's compute time — a line is discarded server-side
/// when it predates a stock change to that product, and the client uses it to detect its own
/// already-synced lines after a retry. <paramref name="ShownLots"/> (P1-21) is the lot set this
/// device was rendering when it counted — the server refuses the take with LOTS_CHANGED when the
/// product's live lot keys differ, so a lot received between render and save can't be reported as 0
/// against an all-count (POS-P1-21-IOS-02). Effects apply only to synced lines. Only populated when
/// non-empty (no spurious nulls in recorded responses).
/// </summary>
public sealed record StockCountEntry(
    Guid ProductId,
    decimal? Counted,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<LotCountInput>? Lots = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTime? CountedAtUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<LotKeyInput>? ShownLots = null);

/// <summary>Identity of a product's lot — how a device names the lot set it saw (DD-13). Only
/// populated when used. <paramref name="ExpiryDate"/> is an ISO date (<c>yyyy-MM-dd</c>); null
/// means the product's no-expiry bucket.</summary>
public sealed record LotKeyInput(DateOnly? ExpiryDate, string? BatchNo);

/// <summary>
/// One counted lot (P1-21). <paramref name="ExpiryDate"/> is an ISO date (<c>yyyy-MM-dd</c>);
/// null for the product's no-expiry bucket. Only populated when used.
/// </summary>
public sealed record LotCountInput(DateOnly? ExpiryDate, string? BatchNo, decimal Counted);
