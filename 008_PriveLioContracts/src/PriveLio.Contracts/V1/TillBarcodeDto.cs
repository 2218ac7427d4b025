/*
 * Immutable positional record for one barcode entry, compared by value across all five fields.
 */
using System;

namespace PriveLio.Contracts.V1;

public sealed record TillBarcodeDto(
    string Barcode,
    string UnitCode,
    DateTime AddedAtUtc,
    string AddedBy,
    bool NeedsReview
);
