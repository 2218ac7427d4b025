namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

/// <summary>PUT /api/v1/stockcounts/{id}/count: whole-sheet sync (upsert-by-barcode, soft-delete / restore
/// rows dropped from the payload). ExpectedVersion gates the optimistic concurrency pair
/// (sheetVersion, updatedAt) used by the Stock_Count UI.</summary>
public sealed record RecordStockCountRequest(
    IReadOnlyList<StockCountEntry> Entries, int ExpectedVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTime? CountedAtUtc = null);
