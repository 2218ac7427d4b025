using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>An additional selling unit, as submitted (code, name, factor to base, optional flags);
/// barcode/retail/wholesale ride along as the unit's first barcode/price tiers.</summary>
internal sealed record NewUnitPayload(
    string Code, string Name, decimal Factor, bool IsBase,
    bool? IsSellable, bool? IsPurchasable, decimal? Retail, decimal? Wholesale,
    IReadOnlyList<string> Barcodes);
