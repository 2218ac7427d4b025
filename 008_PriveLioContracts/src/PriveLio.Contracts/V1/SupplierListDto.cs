/*
 * Carries one page of supplier items with paging numbers and three decimal amounts.
 */
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

public sealed record SupplierListDto(
    IReadOnlyList<SupplierDto> Items,
    int Page,
    int PageSize,
    int Total,
    decimal Payable,
    decimal Advances,
    decimal OpenClaims);
