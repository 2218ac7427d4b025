/*
 * Holds optional date, text and sale filters, plus paging that defaults to page 1 with 50 items
 * per page.
 */
using System;

namespace PriveLio.Application.Trade;

public sealed record ReturnListQuery(
    DateOnly? From = null,
    DateOnly? To = null,
    string? Q = null,
    Guid? SaleId = null,
    int Page = 1,
    int PageSize = 50)
{
}
