/*
 * Builds a tenant's gateway reconciliation view and plans settlement postings from a processor's
 * report without writing anything. ReconciliationAsync gathers per-provider totals, what
 * ListUnsettledAsync returns, the latest 50 settlements and notices, two problem counts and the
 * balance of the account coded 1040. PlanAsync matches each report line to a payment intent and
 * computes gross, fees, net, claimed and difference, then packs the preview, planned lines and
 * loaded intents into a Plan. Small lookup helpers turn ids into intents, settlement numbers or
 * sale numbers, removing duplicate ids before querying.
 */
using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Operations;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Accounting;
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
        // Either permission is enough to view, while ParseAsync demands gateway.reconcile alone.
        actor.RequireAny("gateway.reconcile", "accounting.view");
        var t = actor.TenantId;
        // The same business date feeds both the unsettled listing and the ledger totals, so both
        // describe the same day.
        var today = _clock.BusinessDate(_clock.UtcNow);
        var (totals, orphanSettlements) = await TotalsAsync(t, ct);
        // Unlike PlanAsync, this passes no provider.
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
        // Counted across all notices, not just the 50 loaded above.
        var unmatchedNotices = await _db.GatewayNotices.AsNoTracking()
            .CountAsync(n => n.TenantId == t
                && (n.Status == "unknown_intent"
                    || n.Status == "conflict"), ct);
        // Paid intents that never got a sale.
        var abandonedCharges = await _db.PaymentIntents.AsNoTracking()
            .CountAsync(i => i.TenantId == t
                && i.Status == PaymentIntentStatus.Paid && i.SaleId == null, ct);
        var balances = await _ledger.AccountTotalsAsync(t, today, ct);
        // Debit minus credit, summed over matching rows; debits of 500 against credits of 200 give
        // 300.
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
        // Parsing is synchronous, so the result is wrapped in an already completed task.
        return Task.FromResult(GatewaySettlementCsv.Parse(r.Csv, r.FileName));
    }

    /// <summary>
    /// The fee category name comes from the caller, beside the stored code, and lines are ordered
    /// by LineNo.
    /// </summary>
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
        // Without AsNoTracking these intents stay tracked, so changes made to them can be saved
        // through the same context.
        return await _db.PaymentIntents
            .Where(i => list.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
    }

    private async Task<Dictionary<Guid, string>> SettlementNumbersAsync(
        IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        // Returns an empty map without a database round trip when there are no ids.
        return list.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.GatewaySettlements.AsNoTracking()
                .Where(s => list.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Number, ct);
    }

    private async Task<Dictionary<Guid, string>> SaleNumbersAsync(
        IEnumerable<PaymentIntent> intents, CancellationToken ct)
    {
        // Intents with no sale are skipped, so their ids never appear as keys.
        var list = intents.Where(i => i.SaleId != null)
            .Select(i => i.SaleId!.Value).Distinct().ToList();
        return list.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Sales.AsNoTracking()
                .Where(s => list.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Number, ct);
    }

    /// <summary>
    /// Matches each line of the processor's report to the payment it settles (by the gateway's reference, or as the
    /// operator matched it by hand) and works out what the settlement books: what landed, the fees, each clearing
    /// account's claim and the difference. Nothing is written.
    /// </summary>
    private async Task<Plan> PlanAsync(Actor actor, GatewaySettlementRequest r, CancellationToken ct)
    {
        var t = actor.TenantId;
        // A null reference becomes empty, and the duplicate check below uses the trimmed value.
        var reference = r.Reference?.Trim() ?? string.Empty;
        var problems = new List<string>();
        // Only a posted settlement with the same provider and reference blocks; problems are
        // collected rather than thrown, so a preview is still returned.
        if (await _db.GatewaySettlements.AsNoTracking().AnyAsync(s => s.TenantId == t && s.Provider == r.Provider && s.Reference == reference && s.Status == "posted", ct))
            problems.Add($"Settlement {reference} from {GatewayProviders.Name(r.Provider)} is already booked.");
        if (r.Lines.Count == 0) problems.Add("The settlement has no lines.");
        var landing = await _moneyAccounts.ChooseAsync(t, Tender.BankTransfer, r.MoneyAccountId, ct);
        // Falls back to the gateway fees category and needs an active one; unlike the problems
        // above, a miss throws and stops planning.
        var feeCategory = (await ExpenseCategoryService.AllAsync(_db, t, ct)).FirstOrDefault(c => c.Code == (r.FeeCategory ?? ExpenseCategories.GatewayFees) && c.IsActive)
            ?? throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["feeCategory"] = "Choose an expense category for the fees." });

        // Keyed by one-based line number; two matches for the same line make ToDictionary throw.
        var manual = (r.Matches ?? []).ToDictionary(m => m.LineNo);
        var ids = manual.Values.Select(m => m.PaymentIntentId).ToList();
        var refs = r.Lines.Select(l => l.Reference.Trim()).Distinct().ToList();
        // One query loads both the manually chosen ids and the reference candidates, limited to
        // this tenant and provider, so a manual pick from another provider finds nothing.
        var intents = await _db.PaymentIntents.AsNoTracking()
            .Where(i => i.TenantId == t && i.Provider == r.Provider && (ids.Contains(i.Id) || (i.ProviderReference != null && refs.Contains(i.ProviderReference))))
            .ToDictionaryAsync(i => i.Id, ct);
        var lines = new List<PlannedLine>();
        var used = new HashSet<(Guid, bool)>();
        foreach (var (input, lineNo) in r.Lines.Select((l, k) => (l, k + 1)))
        {
            var refund = input.Kind == "refund";
            // A manual match wins over the reference, and a manual id that was not loaded yields
            // no intent.
            var intent = manual.TryGetValue(lineNo, out var m) ? intents.GetValueOrDefault(m.PaymentIntentId)
                : intents.Values.FirstOrDefault(i => i.ProviderReference == input.Reference.Trim());
            // A charge already claimed by another settlement, or a refund with nothing left to settle, matches nothing.
            string? note = intent is null ? null
                : !refund && intent.SettlementId is not null ? "Already settled."
                : refund && intent.RefundedAmount <= intent.SettledRefundAmount ? "No refund of it is waiting to be settled."
                : !used.Add((intent.Id, refund)) ? "Already matched to another line." : null;
            // Clearing the intent makes a rejected line count as unmatched, with zero expected and
            // no clearing code.
            if (note is not null) intent = null;
            // A refund expects what is refunded but not yet settled; 30 refunded with 10 settled
            // expects 20.
            var expected = intent is null ? 0m : refund ? intent.RefundedAmount - intent.SettledRefundAmount : intent.Amount;
            // An intent without its own gross account code falls back to LegacyAccountAsync.
            var clearing = intent is null ? null : intent.GrossAccountCode is { Length: > 0 } g ? g : await LegacyAccountAsync(intent, ct);
            lines.Add(new PlannedLine(input, lineNo, intent, expected, clearing,
                intent is null ? "none" : m is not null ? "manual" : "auto", m?.Reason, note));
        }

        var sales = await SaleNumbersAsync(lines.Where(l => l.Intent is not null).Select(l => l.Intent!), ct);
        // Refunds subtract: charges of 100 and 50 with a refund of 20 give 130.
        decimal gross = lines.Sum(l => l.Input.Kind == "refund" ? -l.Input.Amount : l.Input.Amount);
        // Totals sent with the request override the sums of the lines.
        decimal fee = r.Fee ?? lines.Sum(l => l.Input.Fee ?? 0m), feeTax = r.FeeTax ?? lines.Sum(l => l.Input.FeeTax ?? 0m);
        decimal net = r.Net ?? gross - fee - feeTax;
        // Only lines with a clearing account count toward the claim, refunds negatively.
        decimal claimed = lines.Where(l => l.ClearingCode != null).Sum(l => l.Input.Kind == "refund" ? -l.Expected : l.Expected);
        // With net 126.88, fee 2.70 and tax 0.42 against a 130 claim, the difference is 0.
        decimal difference = net + fee + feeTax - claimed;
        // A reason is needed for any nonzero difference or any unmatched line.
        var needsReason = difference != 0m || lines.Any(l => l.Match == "none");
        // Each line's difference is its amount minus what was expected, and the settlement can
        // post only when problems is empty.
        var preview = new GatewaySettlementPreviewDto(r.Provider, GatewayProviders.Name(r.Provider), GatewayProviders.IsTest(r.Provider),
            r.SettlementDate, reference, landing.MoneyAccountId,
            landing.Name ?? MoneyAccountService.DefaultMainName(MoneyAccountKinds.ForTender(Tender.BankTransfer)!.Value),
            gross, fee, feeTax, net, claimed, difference, feeCategory.Code, feeCategory.Name,
            lines.Select(l => new GatewaySettlementLineDto(l.LineNo, l.Input.Kind, l.Input.Reference.Trim(), l.Input.Amount,
                l.Input.Fee ?? 0m, l.Input.FeeTax ?? 0m, l.Input.TransactionDate, l.Intent?.Id,
                l.Intent?.SaleId is { } sale ? sales.GetValueOrDefault(sale) : null, l.Expected, l.Input.Amount - l.Expected,
                l.Match ?? "none", l.Reason, l.Note)).ToList(),
            await ListUnsettledAsync(t, r.Provider, _clock.BusinessDate(_clock.UtcNow), ct), problems, needsReason, problems.Count == 0);
        return new Plan(preview, lines, landing, feeCategory, intents);
    }

    /// <summary>Each provider's totals (<see cref="GetTotalsAsync"/>), and how many settlements differ.</summary>
    internal async Task<(IReadOnlyList<GatewayProviderTotalsDto> Providers, int WithDifferences)> TotalsAsync(Guid tenantId, CancellationToken ct)
    {
        // Providers seen in either intents or settlements, merged and sorted ordinally so the
        // order is stable.
        var providers = (await _db.PaymentIntents.AsNoTracking().Where(i => i.TenantId == tenantId).Select(i => i.Provider).Distinct().ToListAsync(ct))
            .Union(await _db.GatewaySettlements.AsNoTracking().Where(s => s.TenantId == tenantId).Select(s => s.Provider).Distinct().ToListAsync(ct))
            .Order(StringComparer.Ordinal).ToList();
        var totals = new List<GatewayProviderTotalsDto>();
        // Each provider's totals are awaited one after another.
        foreach (var provider in providers) totals.Add(await GetTotalsAsync(tenantId, provider, ct));
        // Returns every provider's totals together with the sum of their differing settlements.
        return (totals, totals.Sum(x => x.WithDifferences));
    }

    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Cuts to the first max characters; null stays null.
    /// </summary>
    private static string? Short(string? s, int max)
        => s is null ? null : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// Carries the preview together with what a later posting step needs: planned lines, landing
    /// account, fee category and the intents loaded.
    /// </summary>
    private sealed record Plan(
        GatewaySettlementPreviewDto Preview,
        IReadOnlyList<PlannedLine> Lines,
        MoneyChoice Landing,
        ExpenseCategoryDto? FeeCategory,
        IReadOnlyDictionary<Guid, PaymentIntent> Intents);

    /// <summary>
    /// Intent is null when the line matched nothing; Match is auto, manual or none, and Note
    /// explains a rejected match.
    /// </summary>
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
