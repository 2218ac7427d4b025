/*
 * Holds one scale label read: layout, kind, item code, optional values and problem.
 */
namespace PriveLio.Contracts.V1;

public sealed record ScaleLabelReadDto(string Layout, string Kind, string ItemCode, decimal? WeightKg, decimal? Price, decimal? BaseQty, string? Problem);
