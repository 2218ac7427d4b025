using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;

namespace PriveLio.Application.Payments;

/// <summary>
/// Reconciles payment gateway settlements against the tenant's payment intents.
/// </summary>
public sealed partial class GatewaySettlementService
{
    /// <summary>The merchant discount rate the simulator charges on each amount.</summary>
    public const decimal SimulatorFeeRate = 0.015m;

    /// <summary>The tax rate the simulator charges on the discount.</summary>
    public const decimal SimulatorFeeTaxRate = 0.16m;

    public async Task<GatewayReconciliationDto> ReconciliationAsync(Actor actor, CancellationToken ct)
    {
        actor.RequireAny("gateway.reconcile", "accounting.view");
        var t = actor.TenantId;
        var today = _clock.BusinessDate(_clock.UtcNow);
        var (totals, orphanSettlements) = await TotalsAsync(actor, ct);
        var unsettled = await ListUnsettledAsync(t, null, today, ct);
        var recent = await _db.GatewaySettlements.AsNoTracking()
            .Include(s => s.Lines)
            .Where(s => s.TenantId == t)
            .OrderByDescending(s => s.PostedAtUtc)
            .Take(50)
            .ToListAsync(ct);
        var notices = await _db.GatewayNotices.AsNoTracking()
            .Where(n => n.TenantId == t)
            .OrderByDescending(n => n.Sequence)
            .Take(50)
            .ToListAsync(ct);
        var unmatchedNotices = await _db.GatewayNotices.AsNoTracking()
            .CountAsync(n => n.TenantId == t
                && (n.Status == "unknown_intent"
                    || n.Status == "conflict"), ct);
        var abandonedCharges = await _db.PaymentIntents.AsNoTracking()
            .CountAsync(i => i.TenantId == t
                && i.Status == PaymentIntentStatus.Authorized && i.SaleId == null, ct);
        var balances = await _ledger.AccountTotalsAsync(t, today, ct);
        var clearing = balances.Where(x => x.Code == "1040")
            .Sum(x => x.Debit - x.Credit);
        return new GatewayReconciliationDto(today, totals, unsettled,
            await DtosAsync(t, recent, withLines: false, ct),
            notices.Select(GatewayNoticeService.ToDto).ToList(), clearing, abandonedCharges,
            orphanSettlements, unmatchedNotices);
    }

    public Task<GatewaySettlementCsvDto> ParseAsync(Actor actor, ParseGatewaySettlementCsvRequest r, CancellationToken ct)
    {
        actor.Require("gateway.reconcile");
        return Task.FromResult(GatewaySettlementCsv.Parse(r.Csv, r.FileName));
    }

    private static object EventPayload(
        GatewaySettlement s, string? feeCategoryName) => new {
            id = s.Id,
            number = s.Number,
            provider = s.Provider,
            providerDisplayName = PriveLio.Contracts.V1.GatewayProviders.Name(s.Provider),
            isTest = PriveLio.Contracts.V1.GatewayProviders.IsTest(s.Provider),
            settlementDate = s.SettlementDate,
            reference = s.Reference,
            moneyAccountId = s.MoneyAccountId,
            moneyAccountName = s.MoneyAccountName,
            gross = s.Gross,
            fee = s.Fee,
            feeTax = s.FeeTax,
            net = s.Net,
            clearing = s.Clearing,
            difference = s.Difference,
            differenceReason = s.DifferenceReason,
            feeCategory = s.FeeCategory,
            feeCategoryName,
            source = s.Source,
            bookingDate = s.BusinessDate,
            postedAtUtc = s.PostedAtUtc,
            staffName = s.StaffName,
            lines = s.Lines.OrderBy(l => l.LineNo).Select(l => new {
                lineNo = l.LineNo, kind = l.Kind, reference = l.Reference,
                amount = l.Amount, fee = l.Fee, feeTax = l.FeeTax,
                paymentIntentId = l.PaymentIntentId, saleNumber = l.SaleNumber,
                expected = l.Expected,
                match = l.Match, matchReason = l.MatchReason,
            }).ToList(),
        };

    private async Task<Dictionary<Guid, PaymentIntent>> TrackedAsync(
        IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        return await _db.PaymentIntents
            .Where(i => list.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
    }

    private async Task<Dictionary<Guid, string>> SettlementNumbersAsync(
        IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        return list.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.GatewaySettlements.AsNoTracking()
                .Where(s => list.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Number, ct);
    }

    private async Task<Dictionary<Guid, string>> SaleNumbersAsync(
        IEnumerable<PaymentIntent> intents, CancellationToken ct)
    {
        var list = intents.Where(i => i.SaleId != null)
            .Select(i => i.SaleId!.Value).Distinct().ToList();
        return list.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Sales.AsNoTracking()
                .Where(s => list.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Number, ct);
    }

    /// <summary>Each provider's totals (<see cref="GetTotalsAsync"/>), and how many settlements differ.</summary>
    private async Task<(IReadOnlyList<GatewayProviderTotalsDto>, int)> TotalsAsync(Actor actor, CancellationToken ct)
    {
        var providers = (await _db.PaymentIntents.AsNoTracking().Where(i => i.TenantId == actor.TenantId).Select(i => i.Provider).Distinct().ToListAsync(ct))
            .Union(await _db.GatewaySettlements.AsNoTracking().Where(s => s.TenantId == actor.TenantId).Select(s => s.Provider).Distinct().ToListAsync(ct))
            .Order(StringComparer.Ordinal).ToList();
        var totals = new List<GatewayProviderTotalsDto>();
        foreach (var provider in providers) totals.Add(await GetTotalsAsync(actor, provider, ct));
        return (totals, totals.Sum(x => x.WithDifferences));
    }

    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string? Short(string? s, int max)
        => s is null ? null : (s.Length <= max ? s : s[..max]);

    private sealed record Plan(
        GatewaySettlementPreviewDto Preview,
        IReadOnlyList<PlannedLine> Lines,
        MoneyChoice Landing,
        ExpenseCategoryDto? FeeCategory,
        IReadOnlyDictionary<Guid, PaymentIntent> Intents);

    private sealed record PlannedLine(
        GatewaySettlementLineInput Input,
        int LineNo,
        PaymentIntent? Intent,
        decimal Expected,
        string? ClearingCode,
        string? Match,
        string? Reason,
        string? Note);
}
