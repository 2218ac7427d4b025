/*
 * Lists a tenant's gateway settlements one page at a time and turns settlement rows into DTOs.
 * ListAsync filters, counts and pages the rows, then passes them to DtosAsync without their lines.
 * DtosAsync is public so other callers can ask for the lines too. It attaches the number of each
 * settlement's posted journal entry and of its reversal entry, along with the fee category's
 * display name.
 */
using PriveLio.Application.Operations;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

/// <summary>T3.17 — extrato da adquirente / reconciliação de gateway (gerenciais).</summary>
public sealed partial class GatewaySettlementService
{
    public async Task<GatewaySettlementListDto> ListAsync(Actor actor, string? provider, bool withDifferences, int page, int pageSize, CancellationToken ct)
    {
        actor.RequireAny("gateway.reconcile", "accounting.view");
        // The page size is held to 1..200 and the page to at least 1, so Skip is never negative;
        // page 3 of 50 skips 100 rows.
        pageSize = Math.Clamp(pageSize, 1, 200);
        page = Math.Max(1, page);
        var q = _db.GatewaySettlements.AsNoTracking().Include(x => x.Lines).Where(s => s.TenantId == actor.TenantId);
        if (!string.IsNullOrWhiteSpace(provider)) q = q.Where(s => s.Provider == provider);
        // A settlement counts as "with differences" when its difference is non-zero or any line
        // was not matched as "auto", that is "manual" or "none".
        if (withDifferences) q = q.Where(s => s.Difference != 0 || s.Lines.Any(l => l.Match != "auto"));
        // The total is counted before paging, so the caller gets the full number of matches.
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(s => s.PostedAtUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new GatewaySettlementListDto(await DtosAsync(actor.TenantId, rows, false, ct), total);
    }


    /// <summary>
    /// Line totals (count, manual, none) come from whatever lines the rows carry, even when
    /// withLines is false; ListAsync loads them through Include.
    /// </summary>
    public async Task<IReadOnlyList<GatewaySettlementDto>> DtosAsync(Guid tenantId, IReadOnlyList<GatewaySettlement> rows, bool withLines, CancellationToken ct)
    {
        // One query fetches the entries for every row, both original and reversal, and the
        // projection below matches them in memory by SourceId and SourceType. A missing entry
        // gives a null number.
        var ids = rows.Select(r => r.Id).ToList();
        var entries = await _db.JournalEntries.AsNoTracking()
            .Where(e => e.TenantId == tenantId && ids.Contains(e.SourceId)
                        && (e.SourceType == SourceType || e.SourceType == ReversalSourceType))
            .Select(e => new { e.SourceId, e.SourceType, e.Number })
            .ToListAsync(ct);

        // A category code with no name falls back to the code itself.
        var categories = await ExpenseCategoryService.NamesAsync(_db, tenantId, ct);
        // Each line's difference is Amount minus Expected; a line paid 985 against an expected
        // 1000 shows -15.
        return rows.Select(s => new GatewaySettlementDto(
            s.Id, s.Number, s.Provider, GatewayProviders.Name(s.Provider), GatewayProviders.IsTest(s.Provider),
            s.SettlementDate, s.Reference, s.MoneyAccountId, s.MoneyAccountName, s.MoneyAccountCode,
            s.Gross, s.Fee, s.FeeTax, s.Net, s.Clearing, s.Difference, s.DifferenceReason,
            s.FeeCategory, categories.GetValueOrDefault(s.FeeCategory, s.FeeCategory), s.Source, s.FileName, s.Notes,
            s.BusinessDate, s.PostedAtUtc, s.StaffName, s.Status, s.ReversedAtUtc,
            s.ReversedByName, s.ReversalReason,
            entries.FirstOrDefault(e => e.SourceId == s.Id && e.SourceType == SourceType)?.Number,
            entries.FirstOrDefault(e => e.SourceId == s.Id && e.SourceType == ReversalSourceType)?.Number,
            s.Lines.Count, s.Lines.Count(l => l.Match == "manual"), s.Lines.Count(l => l.Match == "none"),
            withLines ? s.Lines.OrderBy(l => l.LineNo).Select(l => new GatewaySettlementLineDto(
                l.LineNo, l.Kind, l.Reference, l.Amount, l.Fee, l.FeeTax, l.TransactionDate,
                l.PaymentIntentId, l.SaleNumber, l.Expected, l.Amount - l.Expected,
                l.Match, l.MatchReason, null)).ToList() : new List<GatewaySettlementLineDto>()))
            .ToList();
    }
}
