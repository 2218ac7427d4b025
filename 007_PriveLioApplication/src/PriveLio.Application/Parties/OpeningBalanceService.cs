using PriveLio.Contracts.V1;
using PriveLio.Application.Posting;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;
namespace PriveLio.Application.Parties;

/// <summary>
/// Post the balance a customer already owes the shop, or the shop already owes a supplier.
///
/// A customer opening is Dr 1100 Receivables / Cr 3100 Opening Balance Equity. A supplier
/// opening is the mirror: Dr 3100 / Cr 2000 Payables. A negative amount is a correction,
/// posts the reverse, needs a note, and is refused when it would take the opening total
/// or the party's account below zero.
///
/// The command id makes a double-click safe: a retry returns the opening already posted.
/// </summary>
public sealed class OpeningBalanceService(IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering, JournalPoster journal, ILedgerQueries ledger, Outbox outbox, IClock clock)
{
    private readonly IStoreDb _db = db;
    private readonly UnitOfWork _uow = uow;
    private readonly CommandGuard _guard = guard;
    private readonly Numbering _numbering = numbering;
    private readonly JournalPoster _journal = journal;
    private readonly ILedgerQueries _ledger = ledger;
    private readonly Outbox _outbox = outbox;
    private readonly IClock _clock = clock;

    public async Task<OpeningBalanceDto> PostAsync(Actor actor, PostOpeningBalanceRequest r, CancellationToken ct)
    {
        actor.Require("opening.post");
        var isCustomer = r.PartyType == PartyTypeDto.Customer;
        var hash = RequestHash.Of(r);

        // A retry of the same command gets the same OpeningBalance back.
        var id = await _uow.WriteAsync(async () =>
            await _guard.ExistingResultAsync(r.CommandId, "party.opening", hash, ct)
            ?? await Fresh(actor, r, isCustomer, hash, ct), ct);

        var saved = await _db.PartyOpeningBalances.AsNoTracking().SingleAsync(o => o.Id == id, ct);
        var every = await _db.PartyOpeningBalances.AsNoTracking()
            .Where(o => o.TenantId == actor.TenantId
                     && o.PartyType == saved.PartyType && o.PartyId == saved.PartyId)
            .Select(o => o.Amount).ToListAsync(ct);
        var openingTotal = every.Sum();

        // The account now: positive is owed to the shop (customer), positive is what the shop
        // owes (supplier).
        var account = saved.PartyType == PartyType.Customer
            ? await _ledger.PartyBalanceAsync("1100", saved.PartyId, ct)
            : -await _ledger.PartyBalanceAsync("2000", saved.PartyId, ct);

        return new OpeningBalanceDto(saved.Id, saved.Number, (PartyTypeDto)saved.PartyType, saved.PartyId, saved.PartyName,
            saved.Amount, saved.AsOfDate, openingTotal, account);
    }

    private async Task<Guid> Fresh(Actor actor, PostOpeningBalanceRequest r, bool isCustomer, string hash, CancellationToken ct)
    {
        Money.Exact(r.Amount, "amount");
        var notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim();

        var e = new Dictionary<string, object?>();
        if (r.Amount == 0) e["amount"] = "Enter the amount owed.";
        else if (r.Amount < 0 && notes is null) e["notes"] = "Say why the opening balance is being reduced.";

        var today = _clock.BusinessDate(_clock.UtcNow);
        var asOf = r.AsOfDate ?? today;
        if (asOf > today) e["asOfDate"] = "The date cannot be in the future.";
        if (e.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", e);

        var party = isCustomer
            ? (await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == r.PartyId && c.TenantId == actor.TenantId, ct))?.Name
            : (await _db.Suppliers.AsNoTracking().SingleOrDefaultAsync(s => s.Id == r.PartyId && s.TenantId == actor.TenantId, ct))?.Name;
        if (party is null)
            throw new NotFoundException(isCustomer ? "Customer" : "Supplier", r.PartyId);

        var partyType = isCustomer ? PartyType.Customer : PartyType.Supplier;

        var prior = await _db.PartyOpeningBalances.AsNoTracking()
            .Where(o => o.TenantId == actor.TenantId && o.PartyType == partyType && o.PartyId == r.PartyId)
            .Select(o => o.Amount).ToListAsync(ct);

        // An opening that would take what the shop holds (or owes) for this party
        // below zero is refused - it is a refund or a payment, not a balance.
        var balance = isCustomer
            ? await _ledger.PartyBalanceAsync("1100", r.PartyId, ct)
            : -await _ledger.PartyBalanceAsync("2000", r.PartyId, ct);
        if (prior.Sum() + r.Amount < 0 || balance + r.Amount < 0)
            throw new DomainException("opening_balance.below_zero",
                $"That would leave {party} {(isCustomer ? "in credit" : "owing the shop")}. "
                + $"The opening balance so far is Rs {Money.Format(prior.Sum())} "
                + $"and the account stands at Rs {Money.Format(balance)}. Advances are not supported yet.",
                new Dictionary<string, object?> { ["openingTotal"] = prior.Sum(), ["balance"] = balance });

        var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);

        var ob = new PartyOpeningBalance
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
            PartyType = partyType, PartyId = r.PartyId, PartyName = party,
            Amount = r.Amount, AsOfDate = asOf, Notes = notes,
            PostedAtUtc = _clock.UtcNow, CommandId = r.CommandId, StaffId = actor.StaffId,
        };
        ob.Number = await _numbering.NextAsync(actor.TenantId, actor.BranchId, null, "party_opening", branch.Code + "-OB", ct);

        var abs = Math.Abs(r.Amount);
        var rising = r.Amount > 0;   // a positive opening is more owed to the shop / to the supplier

        // A customer opening raises the receivable: Dr 1100 / Cr 3100, and a
        // correction reverses it. A supplier opening raises the payable:
        // Dr 3100 / Cr 2000, and a correction reverses that.
        var debitRoute = isCustomer == rising;
        var debitCode = isCustomer ? "1100" : "2000";
        var draft = debitRoute
            ? new JournalDraft().Debit(debitCode, abs, partyType, r.PartyId).Credit("3100", abs)
            : new JournalDraft().Debit("3100", abs).Credit(debitCode, abs, partyType, r.PartyId);

        _db.PartyOpeningBalances.Add(ob);
        await _journal.PostAsync(
            actor, asOf, "party_opening", ob.Id, ob.Number,
            rising ? $"Opening balance for {party} as of {asOf:dd-MM-yyyy}"
                   : $"Opening balance correction for {party}: {notes}",
            draft, ct);

        await _outbox.AddAsync(actor, "party_opening.posted", "party_opening", ob.Id,
            new { id = ob.Id, number = ob.Number, partyType = ob.PartyType, partyId = ob.PartyId,
                  amount = ob.Amount, asOfDate = ob.AsOfDate, notes = ob.Notes,
                  staffId = ob.StaffId, staffName = actor.StaffName, commandId = ob.CommandId }, ct);

        _guard.Record(actor, r.CommandId, "party.opening", hash, "party_opening", ob.Id);
        return ob.Id;
    }
}
