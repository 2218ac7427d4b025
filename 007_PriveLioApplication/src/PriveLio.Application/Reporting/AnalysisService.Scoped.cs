namespace PriveLio.Application.Reporting;

using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

// Moved out of AnalysisService.cs (the piece that holds the constructor): these reports are written against
// another schema (branch scopes, PermissionGrants, PurchaseInvoices, SaleTender, Sale.SaleDate); the pieces
// beside them hold the same reports over IStoreDb.
public sealed partial class AnalysisService
{
    // Profit & Loss = revenue class − cost of sales − trade-in value. The classes are resolved BY TYPE, not by a
    // hard-coded code; the revenue class leaves out 4000 and 4100, the expense class leaves out 5000 and 5050.
    /// <summary>P&amp;L for a period: accrual sales, cost of sales and trade-in value — revenue class, net of subtotals.</summary>
    public async Task<ProfitLossDto> ProfitLossAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        PermissionGrants.Ensure(await actor.ResolveAsync(ActionPermissions.AnalysisView, ct));
        var scope = actor.BranchScope;
        Period(from, to);
        var from0 = from.ToDateTime(TimeOnly.MinValue);
        var to0 = to.AddDays(1).ToDateTime(TimeOnly.MinValue); // exclusive
        // The revenue class EXCEPT 4000 and 4100: amount = Cr − Db, so a return shows negative.
        var revenue = (await db.Accounts.AsNoTracking()
            .Where(a => a.TenantId == actor.TenantId && a.Type == AccountType.Revenue && a.Code != "4000" && a.Code != "4100")
            .OrderBy(a => a.Code).ToListAsync(ct))
            .Select(a => new { a.Code, a.Name })
            .ToList();
        var revenueCodes = revenue.Select(a => a.Code).ToHashSet();
        var rev = (await Net(actor.TenantId, from0, to0, revenueCodes, scope, ct))
            .Select(x => new AmountLineDto(
                x.Code, revenue.FirstOrDefault(a => a.Code == x.Code)?.Name ?? x.Code, x.Amount))
            .Where(x => x.Amount != 0)
            .ToList();
        var netSales = rev.Sum(x => x.Amount);
        var tradeInAmt = await db.SumCreditMinusDebitAsync(qb => qb
            .Where(l => l.TenantId == actor.TenantId && l.AccountCode == AccountSeeds.TradeIn
                && l.Post.Kind == JournalKind.Sale && l.Post.BusinessDate >= from && l.Post.BusinessDate <= to && !l.Post.IsReversed
                && scope.IsIn(l.Post.BranchId)), ct);

        // Cost of sales: the expense class EXCEPT 5000 and 5050, plus later charges posted to cost of sales.
        var expenses = (await db.Accounts.AsNoTracking()
            .Where(a => a.TenantId == actor.TenantId && a.Type == AccountType.Expense && a.Code != "5000" && a.Code != "5050")
            .OrderBy(a => a.Code).ToListAsync(ct))
            .Select(a => new { a.Code, a.Name })
            .ToList();
        var expenseCodes = expenses.Select(a => a.Code).ToHashSet();
        var cogs = (await Net(actor.TenantId, from0, to0, expenseCodes, scope, ct))
            .Select(x => new AmountLineDto(
                x.Code, expenses.FirstOrDefault(a => a.Code == x.Code)?.Name ?? x.Code, x.Amount))
            .Where(x => x.Amount != 0)
            .ToList();

        var cost = cogs.Sum(x => x.Amount)
            + (await LaterChargesToCostOfSalesAsync(actor.TenantId, from, to, ct)).Values.Sum();

        return new ProfitLossDto(netSales, cost, tradeInAmt, netSales - cost - tradeInAmt, rev, cogs);
    }

    /// <summary>Sales by title — per product for the period (quantity + net sales, returns out): the "top titles" list,
    /// most-sold first. The period sales lines + product name/SKU/brand.</summary>
    public async Task<SalesByTitleDto> SalesByTitleAsync(Actor actor, DateOnly from, DateOnly to, int take, CancellationToken ct)
    {
        PermissionGrants.Ensure(await actor.ResolveAsync(ActionPermissions.AnalysisReports, ct));
        var scope = actor.BranchScope;
        Period(from, to);
        var from0 = from.ToDateTime(TimeOnly.MinValue);
        var to0 = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var lines = await db.Set<PriveLio.Domain.Sales.SaleLine>().AsNoTracking()
            .Where(l => l.TenantId == actor.TenantId && (l.Sale.Status == SaleStatus.Completed || l.Sale.Status == SaleStatus.Returned)
                && l.Sale.SaleDate >= from0 && l.Sale.SaleDate < to0 && scope.IsIn(l.Sale.BranchId))
            .Select(l => new { l.ProductId, l.QtyBase, l.NetAmount })
            .ToListAsync(ct);
        var byProduct = lines.GroupBy(l => l.ProductId).Select(g => new
        {
            ProductId = g.Key,
            QtySold = Math.Max(0, g.Sum(l => l.QtyBase)), // net of returns
            NetSales = g.Sum(l => l.NetAmount),
        })
            .Where(r => r.QtySold > 0 || r.NetSales > 0m)
            .OrderByDescending(r => r.QtySold).ThenByDescending(r => r.NetSales)
            .Take(take <= 0 ? 20 : Math.Min(take, 200)).ToList();
        var ids = byProduct.Select(r => r.ProductId).Distinct().ToList();
        var meta = (await db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId && ids.Contains(p.Id)).ToListAsync(ct))
            .ToDictionary(p => p.Id);
        var brandIds = meta.Values.Where(m => m.BrandId is { } b).Select(m => (Guid)m.BrandId!).Distinct().ToList();
        var brandName = brandIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await db.Brands.AsNoTracking().Where(b => b.TenantId == actor.TenantId && brandIds.Contains(b.Id)).ToListAsync(ct)).ToDictionary(p => p.Id, p => p.Name);
        var rows = byProduct.Select(r => meta.TryGetValue(r.ProductId, out var p)
            ? new TitleSalesRowDto(r.ProductId, p.Sku.Value, p.Name, p.BrandId is { } b && brandName.TryGetValue(b, out var n) ? n : null, r.QtySold, r.NetSales)
            : new TitleSalesRowDto(r.ProductId, "", "", null, r.QtySold, r.NetSales)).ToList();

        // Gross profit per title: NetSales − the period's cost of sales of that product.
        var costOf = (await CostOfSalesAsync(actor.TenantId, from, to, scope, ct))
            .Where(x => x.ToCostOfSales != 0)
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.ToCostOfSales));
        var rowsWithProfit = rows.Select(r => r with { GrossProfit = r.NetSales - (costOf.TryGetValue(r.ProductId, out var c) ? c : 0m) })
            .OrderByDescending(r => r.QtySold).ThenByDescending(r => r.NetSales).ThenBy(r => r.Title)
            .ToList();
        return new SalesByTitleDto(from, to, rowsWithProfit.Sum(r => r.NetSales), rowsWithProfit.Sum(r => r.GrossProfit), rowsWithProfit);
    }

    /// <summary>Sales by payment method — completed-sale tenders for the period, net of change and returns (a
    /// Returned sale's NEGATIVE refund tenders subtract).</summary>
    public async Task<SalesByTenderDto> SalesByTenderAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        PermissionGrants.Ensure(await actor.ResolveAsync(ActionPermissions.AnalysisReports, ct));
        var scope = actor.BranchScope;
        Period(from, to);
        var from0 = from.ToDateTime(TimeOnly.MinValue);
        var to0 = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var pairs = await db.Set<PriveLio.Domain.Sales.SaleTender>().AsNoTracking()
            .Where(t => t.TenantId == actor.TenantId && t.Sale.BranchId != null
                && (t.Sale.Status == SaleStatus.Completed || t.Sale.Status == SaleStatus.Returned)
                && t.Sale.SaleDate >= from0 && t.Sale.SaleDate < to0 && scope.IsIn(t.Sale.BranchId))
            .Select(t => new { t.SaleId, t.Tender, t.Amount })
            .ToListAsync(ct);
        var pay = pairs.GroupBy(p => p.Tender).Select(g => new
        {
            Tender = g.Key,
            Received = g.Where(p => p.Amount > 0).Sum(p => p.Amount),
            Refunded = Math.Abs(g.Where(p => p.Amount < 0).Sum(p => p.Amount)),
        })
            .Select(r => new TenderPeriodRowDto(r.Tender, r.Received, r.Refunded, r.Received - r.Refunded)).ToList();
        // Sales count = distinct sales.
        var sales = pairs.Select(p => p.SaleId).Distinct().Count();
        return new SalesByTenderDto(from, to, sales, pct: DailyReports.Pct(pay.ToDictionary(r => r.Tender, r => r.Net)), pay);
    }

    /// <summary>Sales by day for a period (the Net-Sales screen's daily line): bills, return bills, their net and the
    /// day's gross profit and cost of sales.</summary>
    public async Task<SalesByDayDto> SalesByDayAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        PermissionGrants.Ensure(await actor.ResolveAsync(ActionPermissions.AnalysisView, ct));
        var scope = actor.BranchScope;
        Period(from, to);
        var from0 = from.ToDateTime(TimeOnly.MinValue);
        var to0 = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var eligible = await db.Sales.AsNoTracking()
            .Where(s => s.TenantId == actor.TenantId && (s.Status == SaleStatus.Completed || s.Status == SaleStatus.Returned) && s.BranchId != null
                && s.SaleDate >= from0 && s.SaleDate < to0 && scope.IsIn(s.BranchId))
            .Select(s => new { s.BusinessDate, s.Status, s.NetAmount })
            .ToListAsync(ct);
        // The per-sale profit counts Sales only, never Returns.
        var cogs = await db.Set<PriveLio.Domain.Sales.Sale>().AsNoTracking()
            .Where(s => s.TenantId == actor.TenantId && s.Status == SaleStatus.Completed && s.BranchId != null
                && s.SaleDate >= from0 && s.SaleDate < to0 && scope.IsIn(s.BranchId)
                && s.ProfitAmount != null)
            .Select(s => new { s.BusinessDate, s.ProfitAmount })
            .ToListAsync(ct);
        // The decimal sums and their per-day rounding are done in C#, not in SQL.
        var rows = eligible.GroupBy(s => s.BusinessDate).Select(g => new
        {
            BusinessDate = g.Key,
            Bills = g.Count(s => s.Status == SaleStatus.Completed),
            ReturnBills = g.Count(s => s.Status == SaleStatus.Returned),
            SalesTotal = Money.Round(g.Where(s => s.Status == SaleStatus.Completed).Sum(s => s.NetAmount)),
            ReturnsTotal = Money.Round(g.Where(s => s.Status == SaleStatus.Returned).Sum(s => s.NetAmount)),
        })
            .OrderBy(r => r.BusinessDate).ToList();
        var profitByDay = cogs.GroupBy(s => s.BusinessDate).Select(g => new
            { BusinessDate = g.Key, Cost = Money.Round(g.Sum(s => (decimal)s.ProfitAmount!)) })
            .ToDictionary(x => x.BusinessDate, x => x.Cost);
        // The day's cost of sales.
        var costMap = (await CostOfSalesAsync(actor.TenantId, from, to, scope, ct)).GroupBy(x => x.Date)
            .Select(g => new { Date = g.Key, Cost = g.Sum(x => x.ToCostOfSales) })
            .Where(x => x.Cost != 0).ToDictionary(x => x.Date, x => x.Cost);
        var days = rows.Select(r => new DaySalesRowDto(r.BusinessDate, r.Bills, r.ReturnBills,
            Money.Round(r.SalesTotal - r.ReturnsTotal), profitByDay.TryGetValue(r.BusinessDate, out var c) ? c : 0m,
            costMap.TryGetValue(r.BusinessDate, out var x) ? x : 0m)).ToList();
        var tot = new DaySalesTotalsDto(days.Sum(d => d.Bills), Money.Round(days.Sum(d => d.NetAfterReturns)), Money.Round(days.Sum(d => d.GrossProfit)));
        return new SalesByDayDto(tot, days);
    }

    /// <summary>Purchases by supplier for a period: received bills by supplier with each bill's settlement vs the open
    /// payable — Σ PurchaseInvoice.NetAmount per supplier.</summary>
    public async Task<PurchasesBySupplierDto> PurchasesBySupplierAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        PermissionGrants.Ensure(await actor.ResolveAsync(ActionPermissions.AnalysisView, ct));
        var scope = actor.BranchScope;
        Period(from, to);
        var from0 = from.ToDateTime(TimeOnly.MinValue);
        var to0 = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // The `Net` sum is computed after pulling rows.
        var bills = await db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.TenantId == actor.TenantId && i.Status == InvoiceStatus.Received
                && i.InvoiceDate >= from0 && i.InvoiceDate < to0 && scope.IsIn(i.BranchId))
            .Select(i => new
            {
                i.SupplierId,
                Supplier = i.Supplier.Name,
                i.DueDate,
                i.NetAmount,
                i.PaidAmount,
            })
            .ToListAsync(ct);
        var grouped = bills.GroupBy(b => new { b.SupplierId, b.Supplier }).Select(g =>
        {
            var net = g.Sum(x => x.NetAmount);
            var paid = Money.Round(g.Sum(x => x.PaidAmount));
            return new SupplierPurchasesRowDto(g.Key.SupplierId, g.Key.Supplier, g.Count(), net, paid,
                Math.Max(0m, Money.Round(net - paid)));
        }).OrderByDescending(r => r.Net).ThenBy(r => r.Supplier).ToList();
        var tot = new SupplierPurchasesTotalsDto(grouped.Sum(r => r.Bills), grouped.Sum(r => r.Net),
            Money.Round(grouped.Sum(r => r.PaidAtReceipt)), Money.Round(grouped.Sum(r => r.Outstanding)));
        return new PurchasesBySupplierDto(from, to, grouped, tot);
    }
}
