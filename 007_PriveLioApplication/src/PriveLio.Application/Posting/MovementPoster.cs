using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>What moved stock: the invoice, adjustment or transfer, and which line of it.</summary>
/// <param name="LineId">The invoice-line GUID behind a SALE/RETURN row; null for other sources.</param>
/// <param name="BusinessDate">The trading date to stamp the row with.</param>
/// <param name="Number">The human invoice/adjustment number, when there is one.</param>
public sealed record MovementSource(string Type, Guid Id, Guid? LineId, DateOnly BusinessDate, string? Number = null);

/// <summary>One unit of a conversion: its code and how much a sale of 1 of it decrements the base stock.</summary>
/// <param name="UnitQty">The unit's <c>qty_in_base_unit</c> (packing size), stamped on the line.</param>
/// <param name="Factor">base decrement per 1 of this unit = <c>UnitQty × conversion</c>.</param>
public sealed record UnitSnapshot(string? Code, decimal UnitQty, decimal Factor);

public sealed record LotPlan(IReadOnlyList<LotSpec>? Lots = null, LotRest Rest = LotRest.NoDate)
{
    public static LotPlan Into(IEnumerable<LotSpec> lots, LotRest rest = LotRest.NoDate)
        => new(lots.ToList(), rest);

    public static LotPlan NoDate { get; } = new();
    public static LotPlan Earliest { get; } = new(Rest: LotRest.Earliest);
}
