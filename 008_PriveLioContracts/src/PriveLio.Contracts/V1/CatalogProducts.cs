using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// §95 — Inline edit updates the head row (title / brand / status).
/// §96 — full wizard save adds the editor fields (variant, URDU name, search
/// names, VAT rate, schedule, controlled substance, reorder level, scale code).
/// </summary>
/// <remarks>
/// Entity-backed since v1.0.4 (was a SQL stored procedure): the product HEAD
/// carries these columns directly now, so the editor fields are plain
/// optional members — null/absent = leave unchanged, exactly as the proc's
/// nullable parameters behaved. <c>Brand</c> remains a stored string column.
/// <c>PctCode</c> is the
/// primary-key FK to <c>tax_rate</c> since v1.0.8, so send a registry code
/// (<c>GET /api/tax-rates</c>) — callers that sent a percent (<c>0.18</c>)
/// must move to <c>code-18pct</c>. <c>TaxRate</c> (percent; a function on
/// the server) remains authoritative.
/// </remarks>
public sealed record ProductUpsertRequest(
    ProductKindDto Kind,
    string Title,
    string? Subtitle,
    string? UrduName,
    string? SearchNames,
    string? Brand,
    string? Variant,
    string? Category,
    string? ShelfLocation,
    bool AllowFractionalBase,
    string? Notes,
    string Status,
    int? ExpectedVersion,
    IReadOnlyList<UnitInput> Units,
    decimal? TaxRate = null,
    string? PctCode = null,
    bool? ThirdSchedule = null,
    decimal? ReorderLevel = null,
    string? ScaleItemCode = null,
    // §136 expiry tracking (v1.0.5). Absent = leave unchanged; the
    // grocery creation wizard always sends this explicitly per product
    // kind (standard grocery tracks, va-khairaat does not).
    bool? TrackExpiry = null,
    // §146 (v1.0.7) — transient, never persisted: a non-null value IS the
    // review action (§146). It uses the 6-field expected-version check,
    // not the 3-field product edit check.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? MarkReviewed = null,
    // Auto-restock projection — the same clamp rules as docs/restock-
    // projection-lifecycle.md, enforced by the SAME config-apply SP for
    // both paths: a currently-valid projection is left exactly as-is
    // (never fed to the rule engine), an empty/stale one is
    // recomputed/mopped. Also transient → 6-field check (the review
    // endpoint ignores both).
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? ReorderQuantity = null,
    // §141 — an expiry turn-OFF must prove it: either the product has no
    // expiring inventory, or this flag asserts a reason was recorded.
    // Required (else 409) whenever TrackExpiry is false. Used by the SP,
    // never persisted to a column.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? ConfirmExpiryOff = null,
    // Optional operator note audited with the §141 mop-up disposals.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ExpiryOffReason = null);

/// <summary>§119 — release a barcode from a live product so it can be
/// reassigned (the only path that tampers with a secured code). For a code
/// on a unit this DOWNGRADES the unit (its selling base moves to a sibling
/// unit or, with none left, the product goes draft) — shown as a named
/// warning; for a product's own code the product goes to draft. The send is
/// the confirmation. <c>UnitId</c> names the unit a caller missed the
/// barcode on; omit it for the product's own code.</summary>
public sealed record RemoveBarcodeRequest(
    string Barcode,
    Guid? UnitId,
    int ExpectedVersion,
    string? Reason = null);
