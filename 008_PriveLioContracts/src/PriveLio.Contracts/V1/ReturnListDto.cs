/*
 * Carries a page of return summaries with paging numbers and an aggregate summary.
 */
namespace PriveLio.Contracts.V1;

public sealed record ReturnListDto(IReadOnlyList<ReturnSummaryDto> Items, int Page, int PageSize, int Total, ReturnsSummaryDto Summary);
