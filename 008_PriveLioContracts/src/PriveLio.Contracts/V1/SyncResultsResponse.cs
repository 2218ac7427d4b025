/*
 * Immutable response record that carries a single integer count, Updated.
 */
namespace PriveLio.Contracts.V1;

public sealed record SyncResultsResponse(int Updated);
