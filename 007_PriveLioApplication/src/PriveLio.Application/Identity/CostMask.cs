namespace PriveLio.Application.Identity;

using PriveLio.Contracts.V1;

/// <summary>
/// Strips cost from reads an actor may not see in cost. Every money field cost
/// shapes on a view goes through here, whichever query served it.
/// </summary>
public static class CostMask
{
    public static ProductDetailDto Apply(Actor actor, ProductDetailDto d) =>
        actor.Can("cost.view")
            ? d
            : d with { StockValue = 0, AverageCost = 0 }; // dto-ok: masks the dossier's shape-derived value, not a fresh read

    public static ProductStockDto Apply(Actor actor, ProductStockDto d) =>
        actor.Can("cost.view")
            ? d
            : d with
            {
                Value = 0,
                AverageCost = 0,
                LastCost = null,
                Places = d.Places.Select(p => p with { Value = 0 }).ToList(), // dto-ok: re-masks a page's shape-derived per-store values, not fresh reads
            };

    public static Paged<StockBalanceDto> Apply(Actor actor, Paged<StockBalanceDto> d) =>
        actor.Can("cost.view")
            ? d
            : d with { Items = d.Items.Select(r => r with { Value = 0, AverageCost = 0 }).ToList() }; // dto-ok: re-masks a page's shape-derived values, not fresh reads

    public static IReadOnlyList<MovementDto> Apply(Actor actor, IReadOnlyList<MovementDto> d) =>
        actor.Can("cost.view")
            ? d
            : d.Select(r => r with { Value = 0 }).ToList(); // dto-ok: re-masks the ledger page's shape-derived values, not fresh reads

    public static LowStockDto Apply(Actor actor, LowStockDto d) =>
        actor.Can("cost.view")
            ? d
            : d with { SuggestedValue = 0, Rows = d.Rows.Select(r => r with { LastCost = null }).ToList() }; // dto-ok: re-masks the rows' shape-derived values, not fresh reads

    public static Paged<StockMovementRowDto> Apply(Actor actor, Paged<StockMovementRowDto> d) =>
        actor.Can("cost.view")
            ? d
            : d with { Items = d.Items.Select(r => r with { Value = 0 }).ToList() }; // dto-ok: re-masks the page's shape-derived values, not fresh reads
}
