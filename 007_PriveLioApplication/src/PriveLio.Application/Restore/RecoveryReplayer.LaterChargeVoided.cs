/*
 * Voids a recovered purchase later-charge. The handler finds the charge and returns if it is
 * already voided. It then undoes every stock revaluation the charge made, reverses its journal
 * entry and stamps the void details on the charge. The file also holds two lookups shared by the
 * other handlers. AccountOfAsync picks a posting account, and ProductOfAsync finds a product with
 * its units or fails the event.
 */
using System.Data;
using System.Text.Json;

using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;

using Microsoft.EntityFrameworkCore;

using DocumentStatus = PriveLio.Domain.Sales.DocumentStatus;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    // ───────────────────────── purchase later-charges ─────────────────────────
    private async Task LaterChargeVoidedAsync(Actor owner,
        SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // Loaded tracked, with its lines, because its status and void fields are set at the end. A
        // missing charge fails the event.
        var charge = await _db.PurchaseLaterCharges.Include(c => c.Lines).SingleOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new NotRecoveredException("The charge it voids is not on this PC.");
        if (charge.Status == DocumentStatus.Voided)
        {
            return; // a replay, or the snapshot already carried it.
        }

        // The voiding staff comes from the voidedById and voidedByName keys.
        var actor = await ActorAsync(owner, e, p, ct, "voidedById", "voidedByName");
        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        // The reversal is dated on the charge's own business date, not the day of the void.
        var date = charge.BusinessDate;

        // These are the moves LaterChargeAsync wrote under source type "purchase_later_charge"
        // with this charge's id.
        var moves = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == "purchase_later_charge" && m.SourceId == id)
            .ToListAsync(ct);
        // Each product maps to the description of its first shared line. A product without one
        // falls back to "?" below.
        var names = charge.Lines.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Description);
        // Moves are undone oldest first, with ties broken by id, so the replay order is fixed.
        foreach (var m in moves.OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id))
        {
            // Each move is undone by revaluing it with its value negated. The move keeps its
            // source line id, unit code and factor, and is tagged "purchase_later_charge_void" as
            // an Adjustment.
            await _stock.RevalueAsync(actor, m.LocationId, m.ProductId, m.State,
                names.GetValueOrDefault(m.ProductId, "?"), value: -m.Value, MovementType.Adjustment,
                new MovementSource("purchase_later_charge_void", id, m.SourceLineId, date),
                new UnitSnapshot(m.UnitCode, 0m, m.Factor), ct);
        }

        // A drawer is looked for only when part of the charge was paid in cash. The payload's
        // voidShiftId is tried first, then the shift the charge was posted on.
        Guid? drawer = charge.PaidCash > 0m
            ? (await DrawerAsync(p, null, ct, "voidShiftId")) ?? charge.ShiftId
            : null;
        await ReverseAsync(actor, "purchase_later_charge", id, "purchase_later_charge_void",
            charge.Number, reason, drawer, date, ct, true, null);
        charge.Status = DocumentStatus.Voided;
        charge.VoidedAtUtc = Payload.TimeOrNull(p, "voidedAtUtc") ?? e.OccurredAtUtc;
        // An empty staff id is stored as no voider rather than as Guid.Empty.
        charge.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        charge.VoidedByName = actor.StaffName;
        charge.VoidReason = reason;
        charge.VoidShiftId = drawer;
    }

    // ───────────────────────── money accounts ─────────────────────────
    /// <summary>
    /// The account a recovered entry posts to: a named one, else the tender's own system
    /// account.
    /// </summary>
    private async Task<string> AccountOfAsync(Guid tenantId, Tender tender, Guid? moneyAccountId, CancellationToken ct) =>
        MoneyAccountKinds.ForTender(tender) is null
            ? SystemAccounts.ForTender(tender)
            : (await _moneyAccounts.OfIntentAsync(tenantId, tender, moneyAccountId, ct)).AccountCode;

    /// <summary>
    /// Products already tracked by the context are tried first, but only if their units are loaded
    /// (Units.Count &gt; 0). The database is tried next, with units included. The message embeds
    /// `what`; "move between places" gives "An item on this move between places is not on this
    /// PC…".
    /// </summary>
    private async Task<Product> ProductOfAsync(Guid productId, string what, CancellationToken ct) =>
        _db.Products.Local.FirstOrDefault(x => x.Id == productId && x.Units.Count > 0)
        ?? await _db.Products.AsNoTracking().Include(x => x.Units).SingleOrDefaultAsync(x => x.Id == productId, ct)
        ?? throw new NotRecoveredException("An item on this " + what
               + " is not on this PC (it was made on the old store PC after the backup and "
               + "PriveLio Cloud has no record of it).");
}
