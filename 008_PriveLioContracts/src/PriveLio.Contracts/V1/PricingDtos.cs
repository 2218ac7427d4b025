using System;
using System.Collections.Generic;
namespace PriveLio.Contracts.V1
{
    /// <summary>
    /// One customer's contract + markup prices (Settings → Pricing, org-wide).
    /// Retail sale stays “lowest wins”; contract/markup have explicit precedence
    /// (contract list price → customer markup % → retail). <c>Version</c> is the
    /// concurrency token for the edit.
    /// </summary>
    /// <param name="Items">Sellable SKU → contract per-unit price.</param>
    public sealed record ContractPriceListDto(
        Guid CustomerId,
        string CustomerName,
        int Version,
        IReadOnlyList<ContractPriceDto> Items);
}
