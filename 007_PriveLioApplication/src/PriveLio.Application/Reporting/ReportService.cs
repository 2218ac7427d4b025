using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// §8.11 — every figure is derived from committed ledger rows (§7.1): trial balance
/// from journal lines, daily sales from committed sales/refunds. COGS is AVERAGE
/// COSTING per location (total value ÷ total quantity), stated on every P&L
/// (<see cref="CostingBasis"/>).
/// Returns nothing HTTP-specific.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>The costing method printed on every report that shows COGS.</summary>
    public const string CostingBasis = "Weighted average (total value ÷ total quantity) per location";

    private readonly IStoreDb _db;
    private readonly ILedgerQueries _ledger;
    private readonly IClock _clock;

    public ReportService(IStoreDb db, ILedgerQueries ledger, IClock clock)
    {
        _db = db;
        _ledger = ledger;
        _clock = clock;
    }

    public async Task<TrialBalanceDto> TrialBalanceAsync(Actor actor, DateOnly? asOf, CancellationToken ct)
    {
        actor.Require("accounting.view");
        DateOnly date = asOf ?? _clock.BusinessDate(_clock.UtcNow);
        IReadOnlyList<(string Code, decimal Debit, decimal Credit)> totals =
            await _ledger.AccountTotalsAsync(actor.TenantId, date, ct);
        Dictionary<string, (string Code, decimal Debit, decimal Credit)> byCode = totals.ToDictionary(t => t.Code);

        // Accounts with neither debits nor credits are left out.
        List<TrialBalanceRowDto> rows = AccountsService.Grouped(
                await _db.Accounts.AsNoTracking()
                    .Where(a => a.TenantId == actor.TenantId).ToListAsync(ct),
                a => byCode.GetValueOrDefault(a.Code) is { Debit: not 0m } or { Credit: not 0m })
            .Select(a =>
            {
                (string Code, decimal Debit, decimal Credit) t = byCode.GetValueOrDefault(a.Code);
                return new TrialBalanceRowDto(a.Code, a.Name, a.Type.ToString().ToLowerInvariant(),
                    t.Debit, t.Credit, t.Debit - t.Credit, a.ParentCode);
            })
            .ToList();
        decimal debit = rows.Sum(r => r.Debit), credit = rows.Sum(r => r.Credit);
        return new TrialBalanceDto(date, rows, debit, credit, debit == credit);
    }

    public async Task<DailySalesDto> DailySalesAsync(Actor actor, DateOnly? date, CancellationToken ct)
    {
        actor.Require("reports.view");
        DateOnly day = date ?? _clock.BusinessDate(_clock.UtcNow);
        List<Sale> sales = await _db.Sales.AsNoTracking()
            .Where(s => s.Status == DocumentStatus.Posted && s.TenantId == actor.TenantId && s.BusinessDate == day)
            .Include(s => s.Lines).Include(s => s.Payments).ToListAsync(ct);
        List<SaleReturn> returns = await _db.SaleReturns.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId && r.BusinessDate == day).ToListAsync(ct);
        List<SaleLine> lines = [.. sales.SelectMany(s => s.Lines)];
        decimal netSales = lines.Sum(l => l.Net), returnsNet = returns.Sum(r => r.NetTotal);
        decimal cogs = lines.Sum(l => l.Cost) - returns.Sum(r => r.CostTotal);
        // Later charges booked to the cost of this day's sales are added to COGS.
        Dictionary<DateOnly, decimal> residual =
            await AnalysisService.LaterChargesToCostOfSalesAsync(_db, actor.TenantId, day, day, ct);
        cogs += residual.GetValueOrDefault(day);
        var byTender = sales.SelectMany(s => s.Payments.Select(p => (p.Tender, p.Amount)))
            .Concat(returns.Select(r => (Tender: r.RefundTender, Amount: -r.Total)))
            .GroupBy(x => x.Tender).OrderBy(g => g.Key)
            .Select(g => new TenderTotalDto((TenderDto)g.Key, g.Sum(x => x.Amount))).ToList();
        // Profit is recognised REVENUE minus recognised COST OF SALES.
        return new DailySalesDto(day, sales.Count, returns.Count,
            lines.Sum(l => l.Gross), lines.Sum(l => l.Discount), netSales, returnsNet,
            netSales - returnsNet,
            // Tax on sale lines net of tax on returns.
            lines.Sum(l => l.Tax) - returns.Sum(r => r.TaxTotal),
            cogs, netSales - returnsNet - cogs, byTender, CostingBasis,
            // POS fees on the day's sales.
            sales.Sum(s => s.PosFee));
    }

    /// <summary>
    /// Stock on hand. COST IS AVERAGE, PER LOCATION: every row reports Qty×Avg for
    /// its own location — there is no pooled figure. Print the basis on every stock report.
    /// </summary>
    public async Task<Paged<StockBalanceDto>> StockAsync(
        Actor actor, string? q, int page, int pageSize, CancellationToken ct, ProductFilter? filter = null)
    {
        Actor a = actor;
        Paged<StockBalanceDto> r = await StockCoreAsync(actor, q, page, pageSize, ct, filter);
        return PriveLio.Application.Identity.CostMask.Apply(a, r);
    }

    /// <summary>
    /// Stock movements, filterable (§8.11): dated ledger lines with source document,
    /// for reconciliation. Tenant comes FROM THE ACTOR.
    /// </summary>
    public async Task<Paged<StockMovementRowDto>> StockMovementsAsync(
        Actor actor, DateOnly? from, DateOnly? to, string? type, Guid? productId,
        Guid? locationId, Guid? staffId, int page, int pageSize, CancellationToken ct)
    {
        Actor a = actor;
        Paged<StockMovementRowDto> r = await StockMovementsCoreAsync(
            actor, from, to, type, productId, locationId, staffId, page, pageSize, ct);
        return PriveLio.Application.Identity.CostMask.Apply(a, r);
    }

    /// <summary>
    /// One product's movements (§8.11), at most <paramref name="take"/> rows.
    /// </summary>
    public async Task<IReadOnlyList<MovementDto>> MovementsAsync(
        Actor actor, Guid productId, int take, CancellationToken ct)
    {
        Actor a = actor;
        IReadOnlyList<MovementDto> r = await MovementsCoreAsync(actor, productId, take, ct);
        return PriveLio.Application.Identity.CostMask.Apply(a, r);
    }

    private sealed record StockRow(
        Guid ProductId, Guid LocationId, StockState State, decimal QtyBase, decimal Value, string Title, string Sku);
}
