using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

public sealed record CustomerListDto(
    IReadOnlyList<CustomerDto> Items,
    int Page,
    int PageSize,
    int Total,
    // Run totals over the FILTERED set (all pages, not just this one):
    // receivable = Σ positive balances · advances = Σ |negative balances|.
    decimal Receivable,
    decimal Advances);
