/*
 * Manages a branch's counters (tills): listing them with whether a shift is open on each, adding
 * new ones with generated codes, and renaming or activating them. Additions and updates run inside
 * the unit of work's WriteAsync, where the licence cap is checked, the change is audited and the
 * entity is modified. The licence grant is read before that write starts, and a missing grant or a
 * null CounterLimit means there is no cap.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

public sealed class CounterService(IStoreDb db, UnitOfWork uow, Audit audit, Licensing.ILicenceTerms licence)
{
    public async Task<IReadOnlyList<CounterDetailDto>> ListAsync(Actor actor, CancellationToken ct)
    {
        var counters = await db.Counters.AsNoTracking()
            .Where(c => c.BranchId == actor.BranchId)
            .OrderBy(c => c.Code)
            .ToListAsync(ct);
        // Gathers the counter ids that have an open shift in this branch, so each counter's open
        // flag is a lookup in memory.
        var open = await db.Shifts.AsNoTracking()
            .Where(s => s.BranchId == actor.BranchId && s.Status == ShiftStatus.Open)
            .Select(s => s.CounterId)
            .ToListAsync(ct);
        // Sorting by length and then by code gives numeric order, so C2 comes before C10, which a
        // plain string sort would reverse.
        return counters
            .OrderBy(c => c.Code.Length).ThenBy(c => c.Code)
            .Select(c => new CounterDetailDto(c.Id, c.Code, c.Name, c.IsActive, open.Contains(c.Id)))
            .ToList();
    }

    public async Task<CounterDetailDto> AddAsync(Actor actor, AddCounterRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        if (string.IsNullOrWhiteSpace(r.Name))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["name"] = "Name the counter." });
        var grant = await licence.CurrentGrantAsync(ct);
        var limit = grant?.CounterLimit;                                  // null ⇒ unrestricted
        var counter = await uow.WriteAsync(async () =>
        {
            // The cap is checked in the same write as the insert, before the new counter is added,
            // so it never counts itself.
            await EnsureWithinCounterLimitAsync(actor, limit, except: null, ct);
            var taken = await db.Counters.Where(c => c.BranchId == actor.BranchId).Select(c => c.Code).ToListAsync(ct);
            // Every code in the branch is counted, including inactive ones, so codes are never
            // reused. For example, C1, C3 and X give 1, 3 and 0, so the new code is C4. With no
            // counters, DefaultIfEmpty gives 0 and the first code is C1.
            var next = taken.Select(c => int.TryParse(c.TrimStart('C'), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            var created = new Counter { Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                                        Code = $"C{next}", Name = r.Name.Trim() };
            db.Counters.Add(created);
            audit.Record(actor, actor.TenantId, "counter.add", "counter", created.Id, null, new { created.Code, created.Name });
            return created;
        }, ct);
        return new CounterDetailDto(counter.Id, counter.Code, counter.Name, true, false);
    }

    public async Task<CounterDetailDto> UpdateAsync(Actor actor, Guid id, UpdateCounterRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var grant = await licence.CurrentGrantAsync(ct);
        var limit = grant?.CounterLimit;
        var counter = await uow.WriteAsync(async () =>
        {
            // The lookup is limited to the actor's branch, so an id from another branch gives
            // NotFound.
            var found = await db.Counters.SingleOrDefaultAsync(c => c.Id == id && c.BranchId == actor.BranchId, ct)
                        ?? throw new NotFoundException("Counter", id);
            // Re-activating a counter consumes a till slot — keep the configured cap honest.
            if (r.IsActive && !found.IsActive)
                await EnsureWithinCounterLimitAsync(actor, limit, except: found.Id, ct);
            // A counter with an open shift may be renamed but not deactivated.
            var shiftOpen = await db.Shifts.AnyAsync(s => s.CounterId == id && s.Status == ShiftStatus.Open, ct);
            if (!r.IsActive && shiftOpen)
                throw new DomainException("counter.shift_open", "Close this counter's shift before deactivating it.");
            // Deactivating the only active counter is refused. Deactivating a counter that is
            // already inactive is allowed.
            if (!r.IsActive && found.IsActive &&
                !await db.Counters.AnyAsync(c => c.BranchId == actor.BranchId && c.Id != id && c.IsActive, ct))
                throw new DomainException("counter.last_active", "The branch needs at least one active counter.");
            // The old values are captured here, before the assignments below change them.
            audit.Record(actor, actor.TenantId, "counter.update", "counter", found.Id,
                new { found.Name, found.IsActive }, new { Name = r.Name, r.IsActive });
            // A blank name leaves the current name as it is.
            found.Name = string.IsNullOrWhiteSpace(r.Name) ? found.Name : r.Name.Trim();
            found.IsActive = r.IsActive;
            return found;
        }, ct);
        return new CounterDetailDto(counter.Id, counter.Code, counter.Name, counter.IsActive, false);
    }

    /// <summary>Enforces the licence's concurrent-counter ceiling for this branch. A null
    /// ceiling is unrestricted (already-branch-scoped count: same-tenant cross-branch cannot
    /// consume this branch's slots). <paramref name="except"/> excludes the record being
    /// re-activated so it does not count itself.</summary>
    private async Task EnsureWithinCounterLimitAsync(
        Actor actor, int? limit, Guid? except, CancellationToken ct)
    {
        // For example, with max 3 and two other active counters, re-activation passes because the
        // count of 2 is below 3. An add with three active counters fails because except is null
        // and every active counter is counted.
        if (limit is int max && await db.Counters
                .CountAsync(c => c.BranchId == actor.BranchId && c.IsActive && c.Id != except, ct) >= max)
            throw Licensing.PlanLimitErrors.Reached("licence.counter_limit", max,
                "counter (till)", "counters (tills)", " on this branch");
    }
}
