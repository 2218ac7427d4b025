using PriveLio.Application.Catalog;
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

public sealed partial class SupplierReturnService
{
    public async Task<Guid> PostAsync(Actor actor, PostSupplierReturnRequest r, string hash, CancellationToken ct)
    {
        var prior = await _guard.ExistingResultAsync(r.CommandId, "supplier_return.post", hash, ct);
        if (prior is not null) return prior.Value;
        if (string.IsNullOrWhiteSpace(r.Reason)) throw new DomainException("supplier_return.reason_required", "Enter why the goods are going back (e.g. not selling, damaged in transit).");
        if (r.Lines is null || r.Lines.Count == 0) throw new DomainException("supplier_return.empty", "Add at least one item.");

        var supplier = await _db.Suppliers.AsNoTracking().SingleOrDefaultAsync(s => s.Id == r.SupplierId && s.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Supplier", r.SupplierId);
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
        var now = _clock.UtcNow;
        var d = _clock.BusinessDate(now);

        var ret = new SupplierReturn
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
            LocationId = settings.DefaultLocationId, SupplierId = supplier.Id,
            SupplierName = supplier.Name, BusinessDate = d, PostedAtUtc = now,
            Reason = r.Reason.Trim(), Reference = string.IsNullOrWhiteSpace(r.Reference) ? null : r.Reference.Trim(),
            CommandId = r.CommandId, StaffId = actor.StaffId,
            Number = await _num.NextPurchaseDocumentAsync(actor.TenantId, branch, "supplier_return", d, ct),
        };

        var buying = BuyingSettingsService.BuyingOf(settings);
        ApprovalUse? approval = null;
        if (buying.ReturnApproval && !actor.Can("supplier_return.approve"))
        {
            approval = await _approvals.UseAsync(actor, r.ApprovalId, "supplier_return",
                ApprovalSubjects.SupplierReturn(r), ct);
            if (approval is null || !approval.Actor.Can("supplier_return.approve"))
                throw new PermissionDeniedException("supplier_return.approve",
                    "This shop asks for a manager's approval of every return to a supplier (Settings › Stock & buying). A manager can approve this return.",
                    new Dictionary<string, object> { ["supplier"] = supplier.Name });
            ret.ApprovedByName = approval.ApproverName;
        }

        // The products are read once for all lines; the loop reads one recent
        // bill per line.
        var productIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Include(p => p.Units)
            .Where(p => p.TenantId == actor.TenantId && productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        var outside = new List<string>();
        var taken = new Dictionary<Guid, List<LotTake>>();
        var sold = new Dictionary<(Guid Bill, Guid Product), decimal>();
        var pastTheLimit = new List<(string Product, int Days)>();

        int n = 0;
        foreach (var input in r.Lines)
        {
            var product = products.GetValueOrDefault(input.ProductId)
                ?? throw new NotFoundException("Product", input.ProductId);
            product = NonStockItems.RequireStocked(product, "sent back to a supplier");
            var pu = product.Units.SingleOrDefault(u => u.Id == input.UnitId)
                ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{product.DisplayName}'.");
            // Only sellable or damaged stock goes back to a supplier.
            var stateRaw = (StockState?)input.State ?? StockState.Sellable;
            if (stateRaw is not (StockState.Sellable or StockState.Damaged))
                throw new DomainException("supplier_return.bad_state",
                    "Return sellable or damaged stock.");
            var baseQty = UnitConversion.ToBase(Qty.Positive(input.Qty, "quantity"), pu, product.AllowFractionalBase);
            // A line can name the delivery it comes from, so its price is that
            // bill's price and the goods come off that bill's own lots.
            Delivery? deliveryOfLine = null;
            if (input.FromReceiptId is { } fromId)
                deliveryOfLine = await EnsureBillAsync(actor, supplier, product, fromId, baseQty,
                    $"lines[{n}]", sold, ct);
            else
            {
                var recent = await ListEligibleDeliveriesAsync(actor, supplier.Id, product.Id, null, 1, ct);
                deliveryOfLine = recent.FirstOrDefault();
            }
            // Price: the rate they will actually credit. A named bill hands it
            // over. From plain stock we use the most recent one per-unit. Without
            // one to say what they will credit, we ask, rather than guess.
            var unitPrice = input.UnitPrice is { } pr
                ? Money.NonNegative(pr, "unit price")
                : deliveryOfLine is not null
                    ? PricePerUnit(deliveryOfLine, pu)
                    : throw new DomainException("supplier_return.price_required",
                        $"'{product.DisplayName}' was never received from {supplier.Name} in PriveLio. Enter the price they will credit.",
                        new Dictionary<string, object> { ["productId"] = product.Id });

            // Past their own window: reported and needs a reason to send anyway.
            if (!InsideWindow(supplier, deliveryOfLine?.Date, d))
                outside.Add(product.DisplayName);
            // The shop has set its own cut-off (Settings › Stock & buying). Kept with
            // the document, so a shelf the dealer will not take is explained.
            if (buying.ReturnLimit != "off" && deliveryOfLine?.Date is { } received
                && d.DayNumber - received.DayNumber > buying.ReturnLimitDays)
                pastTheLimit.Add((product.DisplayName, d.DayNumber - received.DayNumber));
            var line = new SupplierReturnLine
            {
                Id = Ids.New(), ReturnId = ret.Id, LineNo = ++n, ProductId = product.Id,
                ProductUnitId = pu.Id, Sku = product.Sku, Description = product.DisplayName,
                UnitCode = pu.Code, Factor = pu.FactorToBase, Qty = input.Qty,
                BaseQty = baseQty, State = stateRaw, UnitPrice = unitPrice,
                ClaimAmount = Money.Round(input.Qty * unitPrice),
                LastReceivedOn = deliveryOfLine?.Date,
                FromReceiptId = input.FromReceiptId is not null ? deliveryOfLine?.ReceiptId : null,
                FromReceiptNumber = input.FromReceiptId is not null ? deliveryOfLine?.Number : null,
            };

            // A line may name the lots it came in on, and then goes back off exactly
            // those. Otherwise sellable stock from a named bill goes back off that
            // bill's own lots. With nothing named, the oldest open of that state.
            var takes = new List<LotTake>();
            var cost = await _stock.IssueFromAsync(actor, ret.LocationId, product.Id, stateRaw, product.DisplayName, baseQty,
                MovementType.SupplierReturn,
                new MovementSource("supplier_return", ret.Id, line.Id, d),
                new UnitSnapshot(pu.Code, input.Qty, pu.FactorToBase), ct,
                await StockLots.ChosenAsync(_db, _stock, ret.LocationId, product.Id, stateRaw, product.DisplayName,
                    input.FromLots, baseQty, $"lines[{line.LineNo - 1}].fromLots", ct)
                ?? (input.FromReceiptId is not null && deliveryOfLine is not null && stateRaw == StockState.Sellable
                    ? await ReceivedLotsAsync(deliveryOfLine, ret.LocationId, ct)
                    : null), takes);
            line.Cost = cost;
            ret.Lines.Add(line);
            // The lots it came off, kept per line for the printed document.
            taken[line.Id] = takes;
        }

        if (outside.Count > 0)
        {
            if (string.IsNullOrWhiteSpace(r.WindowOverrideReason))
                throw new DomainException("supplier_return.window_passed",
                    $"{supplier.Name} accepts returns within {supplier.ReturnWindowDays} days of delivery. Past it: {string.Join(", ", outside)}. A manager can send them with a reason.",
                    new Dictionary<string, object> { ["items"] = outside, ["windowDays"] = supplier.ReturnWindowDays! });
            actor.Require("supplier_return.override");
            ret.OutsideWindow = true;
            ret.WindowOverrideReason = r.WindowOverrideReason.Trim();
        }

        // Past the shop's own limit. Blocked outright or taken with a nudge first --
        // whichever the shop chose -- and recorded either way.
        if (pastTheLimit.Count > 0)
        {
            var what = "This shop sends goods back within " + buying.ReturnLimitDays + " days of receiving them (Settings › Stock & buying). Past it: "
                          + string.Join(", ", pastTheLimit.Select(o => $"{o.Product} ({o.Days} days)")) + ".";
            var detail = new Dictionary<string, object>
                { ["items"] = pastTheLimit.Select(o => o.Product).ToList(), ["limitDays"] = buying.ReturnLimitDays!, ["rule"] = buying.ReturnLimit };
            if (buying.ReturnLimit == "block")
                throw new DomainException("supplier_return.limit_passed", what + " They cannot be sent back here.", detail);
            if (r.AcceptLimitWarning != true)
                throw new DomainException("supplier_return.limit_warning", what + " Send them back anyway?", detail);
            ret.PastShopLimit = true;
        }

        ret.ClaimTotal = ret.Lines.Sum(l => l.ClaimAmount);
        ret.CostTotal = ret.Lines.Sum(l => l.Cost);
        _db.SupplierReturns.Add(ret);

        // Sending past the shop's own limit is audited.
        if (ret.PastShopLimit)
            _audit.Record(actor, actor.TenantId, "supplier_return.limit_override", "supplier_return", ret.Id, null,
                new { ret.Number, Days = buying.ReturnLimitDays, Items = pastTheLimit.Select(o => new { o.Product, o.Days }) });

        var draft = new JournalDraft()
            .Debit("1150", ret.ClaimTotal, PartyType.Supplier, supplier.Id)
            .Credit("1200", ret.CostTotal);
        var residual = ret.ClaimTotal - ret.CostTotal;
        if (residual > 0) draft.Credit("5200", residual);
        else if (residual < 0) draft.Debit("5200", -residual);

        await _journal.PostAsync(actor, d, "supplier_return", ret.Id, ret.Number,
            $"Returned to {supplier.Name}: {ret.Reason}", draft, ct);

        if (ret.OutsideWindow)
            _audit.Record(actor, actor.TenantId, "supplier_return.window_override", "supplier_return", ret.Id, null,
                new { ret.Number, ret.WindowOverrideReason, Items = outside });

        var place = await StockPlaces.NameAsync(_db, ret.LocationId, ct);
        // One record to print from: the lines, their price, the amount, and the lots
        // they came off.
        await _outbox.AddAsync(actor, "supplier_return.posted", "supplier_return", ret.Id,
            new
            {
                ret.Id, ret.Number, ret.SupplierId, ret.BusinessDate, ret.ClaimTotal, ret.CostTotal, ret.OutsideWindow,
                Lines = ret.Lines.Select(l => new
                {
                    l.Id, l.ProductId, l.Description, l.Qty, l.Factor, l.BaseQty, l.State,
                    l.UnitPrice, l.ClaimAmount, l.Cost, ret.LocationId, Place = place, l.ProductUnitId, l.LastReceivedOn,
                    Taken = taken[l.Id].Select(t => new { t.ExpiryDate, t.BatchNo, t.Qty })
                        .ToList(),
                    l.FromReceiptId, l.FromReceiptNumber,
                }),
                ret.Reason, ret.Reference, ret.ApprovedByName, ret.WindowOverrideReason, ret.PastShopLimit, ret.StaffId,
                StaffName = actor.StaffName, ret.CommandId,
            }, ct, 1);

        // One unique command record wins cross-connection races; if it already exists,
        // this attempt is rolled back and the prior result is returned.
        _guard.Record(actor, r.CommandId, "supplier_return.post", hash, "supplier_return", ret.Id);
        approval?.Complete("supplier_return", ret.Id);
        await _db.SaveChangesAsync(ct);
        return ret.Id;
    }
}
