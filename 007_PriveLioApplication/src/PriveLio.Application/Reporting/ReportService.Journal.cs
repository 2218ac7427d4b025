using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Read-only views over journal activity and stock movements, laid out for display.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Journal entries, newest first.</summary>
    public async Task<Paged<JournalEntryDto>> JournalAsync(Actor actor, DateOnly? from, DateOnly? to, int page, int pageSize, CancellationToken ct)
    {
        actor.Require("accounting.view");
        pageSize = Math.Clamp(pageSize, 1, 200);
        page = Math.Max(1, page);

        var q = _db.JournalEntries.AsNoTracking().Where(e => e.TenantId == actor.TenantId);
        if (from is { } f) q = q.Where(e => e.BusinessDate >= f);
        if (to is { } t) q = q.Where(e => e.BusinessDate <= t);

        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(e => e.PostedAtUtc).Skip((page - 1) * pageSize).Take(pageSize).Include(e => e.Lines).ToListAsync(ct);

        var accounts = await _db.Accounts.AsNoTracking()
            .Where(a => a.TenantId == actor.TenantId)
            .ToDictionaryAsync(a => a.Code, a => a.Name, ct);

        // …and each main money account that has been set up gets its name and
        // number beside the label of the account it posts through.
        foreach (var acct in await _db.MoneyAccounts.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId && m.IsMain).ToListAsync(ct))
        {
            if (MoneyAccountService.IsUntouched(acct)) continue;
            if (accounts.TryGetValue(acct.AccountCode, out var label))
                accounts[acct.AccountCode] = label + " · " + MoneyAccountKinds.Label(acct.Name, acct.Number);
        }

        // …and the names of the customers and suppliers those lines moved.
        var partyIds = rows
            .SelectMany(e => e.Lines)
            .Where(l => l.PartyId.HasValue)
            .Select(l => l.PartyId!.Value)
            .Distinct()
            .ToList();
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => partyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => partyIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Name })
            .ToListAsync(ct);
        var parties = customers.Concat(suppliers).ToDictionary(x => x.Id, x => x.Name);

        return new Paged<JournalEntryDto>(rows.Select(e => e.ToDto(accounts, parties)).ToList(), page, pageSize, total);
    }
}
