/*
 * Bundles optional sale-list filters with paging settings, which default to page 1 of 50 rows.
 */
namespace PriveLio.Application.Trade;

public sealed record SaleListQuery(
    DateOnly? From = null, DateOnly? To = null, string? Q = null,
    Guid? CustomerId = null, Guid? StaffId = null, Guid? CounterId = null,
    string? Status = null, int Page = 1, int PageSize = 50, string? Tier = null);
