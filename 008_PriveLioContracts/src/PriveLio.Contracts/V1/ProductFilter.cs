/*
 * Holds optional product criteria, each left null when unset, and reports whether any criterion is
 * given at all.
 */
namespace PriveLio.Contracts.V1;

public sealed record ProductFilter(
    string? Kind = null, Guid? BrandId = null, string? Category = null,
    bool? Loose = null, string? Status = null, string? Stock = null,
    Guid? LocationId = null, bool? NeedsReview = null)
{
    /// <summary>
    /// An empty string still counts as set.
    /// </summary>
    public bool IsEmpty =>
        Kind is null && BrandId is null && Category is null &&
        Loose is null && Status is null && Stock is null &&
        LocationId is null && NeedsReview is null;
}
