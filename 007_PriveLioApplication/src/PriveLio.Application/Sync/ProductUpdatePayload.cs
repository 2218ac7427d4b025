using System.Text.Json;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Sync;

/// <summary>
/// Shape of a product_update inbound change's payload.
/// </summary>
internal sealed record ProductUpdatePayload(
    Guid ProductId,
    int BaseVersion,
    string? Subject,
    string Title,
    string? Variant,
    string? Category,
    string Status,
    IReadOnlyList<PriceChangePayload> Prices);
