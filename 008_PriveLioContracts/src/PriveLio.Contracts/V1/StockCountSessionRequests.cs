namespace PriveLio.Contracts.V1;
/// <summary>POST /api/v1/stockcounts/{id}/post (runs Phase 2 with a StockCount key).</summary>
public sealed record PostStockCountRequest(Guid CommandId, string Reason);
