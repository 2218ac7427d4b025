namespace PriveLio.Application.Sync;

/// <summary>One entry of ProductUpdatePayload.Prices.</summary>
internal sealed record PriceChangePayload(Guid UnitId, decimal? Retail, decimal? Wholesale);
