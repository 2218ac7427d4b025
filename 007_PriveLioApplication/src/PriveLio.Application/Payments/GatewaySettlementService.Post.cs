/*
 * Books a payment processor's settlement report against the charges and refunds the store already
 * recorded. PostAsync works inside one unit of work. It returns the earlier result when a
 * CommandId repeats, and rebuilds the plan through PlanAsync. It refuses a plan that has problems
 * or an unexplained difference. It then stores the settlement and its lines, marks the matched
 * payment intents, posts the journal that Draft builds, and queues an event. It records audit and
 * command-guard entries and finally reads the result back through GetAsync. PreviewAsync returns
 * the same plan's preview and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

/// <summary>
/// Settles a payment processor's report against what was charged: the money that
/// arrived, the processor's fee and any difference are booked against each
/// provider's clearing account.
/// </summary>
public sealed partial class GatewaySettlementService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly CommandGuard _guard;
    private readonly Numbering _numbering;
    private readonly JournalPoster _journal;
    private readonly Outbox _outbox;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly MoneyAccountService _moneyAccounts;
    private readonly ILedgerQueries _ledger;

    public const int ReferenceMax = 80;
    public const int ReasonMax = 400;
    public const int NotesMax = 400;
    /// <summary>
    /// Tags the numbering series, journal, outbox event, audit entry and command-guard record
    /// written by PostAsync, so all of them point back to the same settlement id.
    /// </summary>
    public const string SourceType = "gateway_settlement";
    public const string ReversalSourceType = "gateway_settlement_reversal";

    public GatewaySettlementService(IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering, JournalPoster journal, Outbox outbox, Audit audit, IClock clock, MoneyAccountService moneyAccounts, ILedgerQueries ledger)
    {
        (_db, _uow, _guard, _numbering, _journal, _outbox, _audit, _clock, _moneyAccounts, _ledger)
            = (db, uow, guard, numbering, journal, outbox, audit, clock, moneyAccounts, ledger);
    }

    /// <summary>What <paramref name="r"/> would book, without booking anything - the
    /// operator's last sight of the figures before they confirm.</summary>
    public async Task<GatewaySettlementPreviewDto> PreviewAsync(Actor actor, GatewaySettlementRequest r, CancellationToken ct)
    {
        // The same permission as PostAsync guards the preview, so anyone who can see the figures
        // can also book them.
        actor.Require("gateway.reconcile");
        return (await PlanAsync(actor, r, ct)).Preview;
    }

    /// <summary>Books the settlement and returns it (idempotent on CommandId).</summary>
    public async Task<GatewaySettlementDto> PostAsync(Actor actor, GatewaySettlementRequest r, CancellationToken ct)
    {
        actor.Require("gateway.reconcile");
        // The hash goes to both ExistingResultAsync and _guard.Record, tying the CommandId to this
        // exact request body.
        var hash = RequestHash.Of(r);
        var id = await _uow.WriteAsync(async () =>
        {
            // A stored result means this command was already booked, so its settlement id is
            // returned and nothing is written a second time.
            var existing = await _guard.ExistingResultAsync(r.CommandId, "gateway_settlement.post", hash, ct);
            if (existing is not null) return existing.Value;

            // The plan is rebuilt inside the write instead of reusing an earlier preview, so
            // booking uses current data even if intents were claimed since the preview.
            var plan = await PlanAsync(actor, r, ct);
            var preview = plan.Preview;
            // Only the first problem picks the error code: text starting with "Settlement" gives
            // duplicate_reference, anything else gives not_ready. Every problem is still listed in
            // the details.
            if (preview.Problems.Count > 0)
                throw new ConflictException(
                    preview.Problems[0].StartsWith("Settlement", StringComparison.Ordinal)
                        ? "gateway_settlement.duplicate_reference" : "gateway_settlement.not_ready",
                    preview.Problems[0], new Dictionary<string, object> { ["problems"] = preview.Problems });

            var reason = Clean(r.DifferenceReason);
            // The reason is required only when the preview asks for one, and a null from Clean
            // counts as missing. With three unmatched lines, the message adds ", and 3 line(s)
            // match no payment".
            if (preview.NeedsReason && reason is null)
                throw new DomainException("gateway_settlement.reason_required",
                    $"This settlement differs from what PriveLio booked by Rs {Money.Format(preview.Difference)}" +
                    (plan.Lines.Any(l => l.Match == "none") ? $", and {plan.Lines.Count(l => l.Match == "none")} line(s) match no payment" : string.Empty) +
                    ". Say why (e.g. the gateway's report shows a chargeback), or match the lines first.",
                    new Dictionary<string, object> { ["differenceReason"] = "Say why the settlement differs.", ["difference"] = preview.Difference });

            var now = _clock.UtcNow;
            var today = _clock.BusinessDate(now);
            // SingleAsync throws if the actor's branch is missing. The branch code prefixes the
            // number series, so branch code B1 numbers from the B1-GS series.
            var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            // Any Source other than "csv" is stored as "manual". A difference reason is kept only
            // when the preview required one, and the file name is cut to 200 characters.
            var settlement = new GatewaySettlement
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                Provider = preview.Provider, SettlementDate = preview.SettlementDate, Reference = preview.Reference,
                MoneyAccountId = plan.Landing.MoneyAccountId, MoneyAccountCode = plan.Landing.AccountCode, MoneyAccountName = preview.MoneyAccount,
                Gross = preview.Gross, Fee = preview.Fee, FeeTax = preview.FeeTax, Net = preview.Net,
                Clearing = preview.Clearing, Difference = preview.Difference,
                DifferenceReason = preview.NeedsReason ? reason : null,
                FeeCategory = plan.FeeCategory.Code, FeeAccountCode = plan.FeeCategory.AccountCode,
                Source = r.Source == "csv" ? "csv" : "manual",
                FileName = Short(Clean(r.FileName), 200), Notes = Clean(r.Notes),
                BusinessDate = today, PostedAtUtc = now, CommandId = r.CommandId,
                StaffId = actor.StaffId, StaffName = actor.StaffName,
                Number = await _numbering.NextAsync(actor.TenantId, actor.BranchId, null, SourceType, branch.Code + "-GS", ct),
            };
            // Each planned line needs exactly one preview line with the same LineNo, or the Single
            // lookup for SaleNumber throws. A missing fee or fee tax is stored as 0.
            foreach (var l in plan.Lines)
                settlement.Lines.Add(new GatewaySettlementLine
                {
                    Id = Ids.New(), SettlementId = settlement.Id, LineNo = l.LineNo,
                    Kind = l.Input.Kind, Reference = l.Input.Reference.Trim(), Amount = l.Input.Amount,
                    Fee = l.Input.Fee ?? 0, FeeTax = l.Input.FeeTax ?? 0,
                    TransactionDate = l.Input.TransactionDate,
                    PaymentIntentId = l.Intent?.Id,
                    SaleNumber = preview.Lines.Single(x => x.LineNo == l.LineNo).SaleNumber,
                    Expected = l.Expected, ClearingAccountCode = l.ClearingCode,
                    Match = l.Match, MatchReason = l.Reason,
                });

            // Claim each matched charge, and count a refund against the charge it returned.
            var claimed = await TrackedAsync(plan.Lines.Where(l => l.Intent is not null && l.Match != "none").Select(l => l.Intent!.Id), ct);
            // Unmatched lines claim nothing. A payment line ties its intent to this settlement,
            // while a refund line adds its expected amount to the intent's settled refunds, so one
            // charge can absorb several refunds. Version is bumped on every change.
            foreach (var the in plan.Lines.Where(l => l.Intent is not null && l.Match != "none"))
            {
                var intent = claimed[the.Intent!.Id];
                if (the.Input.Kind == "payment")
                {
                    intent.SettlementId = settlement.Id;
                    intent.SettledAtUtc = now;
                }
                else intent.SettledRefundAmount += the.Expected;
                intent.UpdatedAtUtc = now;
                intent.Version++;
            }
            _db.GatewaySettlements.Add(settlement);

            // When the draft has no lines, no journal is posted, but the settlement, event, audit
            // entry and guard record are still written.
            var draft = Draft(settlement, plan.Lines, plan.Landing);
            if (draft.Lines.Count > 0)
                await _journal.PostAsync(actor, today, SourceType, settlement.Id, settlement.Number,
                    $"{GatewayProviders.ShortName(settlement.Provider)} settlement {settlement.Reference}" +
                    (GatewayProviders.IsTest(settlement.Provider) ? " (test gateway, no real money)" : string.Empty), draft, ct);
            await _outbox.AddAsync(actor, "gateway_settlement.posted", SourceType, settlement.Id,
                EventPayload(settlement, plan.FeeCategory.Name), ct);
            // The audit entry lists manually matched and unmatched lines separately and uses the
            // difference reason as the audit reason.
            _audit.Record(actor, actor.TenantId, "gateway_settlement.post", SourceType, settlement.Id,
                null, new
                {
                    settlement.Number, settlement.Provider, settlement.Reference, settlement.SettlementDate, settlement.MoneyAccountName,
                    settlement.Gross, settlement.Fee, settlement.FeeTax, settlement.Net,
                    settlement.Clearing, settlement.Difference, settlement.DifferenceReason,
                    lines = settlement.Lines.Count,
                    manuallyMatched = settlement.Lines.Where(x => x.Match == "manual").Select(x => new { x.LineNo, x.Reference, x.PaymentIntentId, x.MatchReason }).ToList(),
                    unmatched = settlement.Lines.Where(x => x.Match == "none").Select(x => new { x.LineNo, x.Kind, x.Reference, x.Amount }).ToList(),
                }, settlement.DifferenceReason);
            // Recording the command here is what lets a retry with the same CommandId come back
            // through ExistingResultAsync.
            _guard.Record(actor, r.CommandId, "gateway_settlement.post", hash, SourceType, settlement.Id);
            return settlement.Id;
        }, ct);
        // The read happens after the write finishes, and gateway.reconcile already satisfies
        // GetAsync's permission check.
        return await GetAsync(actor, id, ct);
    }

    /// <summary>The journal a settlement books: the money that landed, the processor's
    /// fee and its tax, each clearing account's net claim, and the difference.</summary>
    private static JournalDraft Draft(GatewaySettlement s, IReadOnlyList<PlannedLine> lines, MoneyChoice landing)
    {
        var tender = TenderOfCode(landing.AccountCode);
        // Each pair of Math.Max calls leaves one side zero. A Net of 9,700 debits the money
        // account 9,700, while a Net of -150 credits it 150 instead. Fee and fee tax are both
        // debited to the fee account.
        var draft = new JournalDraft()
            .Debit(s.MoneyAccountCode, Math.Max(0m, s.Net), null, null, null, tender)
            .Credit(s.MoneyAccountCode, Math.Max(0m, -s.Net), null, null, null, tender)
            .Debit(s.FeeAccountCode, s.Fee)
            .Debit(s.FeeAccountCode, s.FeeTax);

        // Lines without a clearing code or match are skipped. Within each clearing account,
        // refunds are subtracted from payments: payments of 10,000 and a refund of 500 credit
        // 9,500, and a result below zero is debited instead.
        foreach (var group in lines.Where(l => l.ClearingCode != null && l.Match != "none").GroupBy(l => l.ClearingCode!))
        {
            var claim = group.Where(l => l.Input.Kind == "payment").Sum(l => l.Expected)
                      - group.Where(l => l.Input.Kind == "refund").Sum(l => l.Expected);
            draft.Credit(group.Key, Math.Max(0m, claim))
                 .Debit(group.Key, Math.Max(0m, -claim));
        }

        // A positive difference is credited to the fee account and a negative one debited, so a
        // difference of -40 debits 40.
        draft.Credit(s.FeeAccountCode, Math.Max(0m, s.Difference))
             .Debit(s.FeeAccountCode, Math.Max(0m, -s.Difference));
        return draft;
    }

    /// <summary>
    /// Gives the money-account journal lines their tender from the landing account's group. Any
    /// group not listed falls back to BankTransfer.
    /// </summary>
    private static Tender TenderOfCode(string code) => MoneyAccountKinds.GroupOf(code) switch
    {
        "1020" => Tender.Card,
        "1030" => Tender.EasyPaisa,
        "1031" => Tender.JazzCash,
        _ => Tender.BankTransfer,
    };

    /// <summary>
    /// Resolves an intent's account code from its tenant, tender and money account id through
    /// MoneyAccountService.
    /// </summary>
    private async Task<string> LegacyAccountAsync(PaymentIntent intent, CancellationToken ct)
        => (await _moneyAccounts.OfIntentAsync(intent.TenantId, intent.Tender, intent.MoneyAccountId, ct)).AccountCode;

    public async Task<GatewaySettlementDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Either permission is enough to read a settlement.
        actor.RequireAny(new[] { "gateway.reconcile", "accounting.view" });
        // Filtering on tenant makes another tenant's id a NotFoundException, and Lines are loaded
        // because the DTO is built from them.
        var settlement = await _db.GatewaySettlements.AsNoTracking()
            .Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("GatewaySettlement", id);
        // DtosAsync works on a list, so the single settlement is wrapped in one and the only
        // result is taken.
        return (await DtosAsync(actor.TenantId, [settlement], true, ct))[0];
    }
}
