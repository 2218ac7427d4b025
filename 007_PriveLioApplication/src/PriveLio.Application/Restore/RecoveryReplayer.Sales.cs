/*
 * Replays a sale that was recorded on the old store PC into this database, together with its stock
 * issues, payments and journal entry. Every counter, shift, customer, location, product and unit
 * the sale points at must already exist here, or NotRecoveredException stops the replay. The sale
 * and its lines are rebuilt from the payload values as given. An optional "recovery" object adds
 * per-line and per-payment detail. After that the method closes any held bill, queues the sale for
 * fiscal handling, posts the journal draft and may write a command record.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Domain;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using PriveLio.Contracts.V1;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    /// <summary>A sale made on the old store PC after the backup, replayed here with its stock, payments and journal.</summary>
    private async Task SaleAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // Sales are looked up by id, so a repeated event returns before any stock, journal or
        // command record is written.
        if (await _db.Sales.AnyAsync(s => s.Id == id, ct)) return;   // Came again — nothing to do.

        var actor = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        // SingleAsync throws unless exactly one settings row exists. The settings supply the
        // fallback location and the walk-in customer name.
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);

        var counterId = Payload.Get<Guid>(p, "counterId");
        var shiftId = Payload.Get<Guid>(p, "shiftId");
        var customerId = Payload.GuidOrNull(p, "customerId");

        var counter = await _db.Counters.AsNoTracking().SingleOrDefaultAsync(c => c.Id == counterId, ct)
                      ?? throw new NotRecoveredException("Its counter was added on the old store PC after the backup and is not on this PC.");
        if (!await _db.Shifts.AnyAsync(s => s.Id == shiftId, ct))
            throw new NotRecoveredException($"Its shift on {counter.Name} is not on this PC.");

        Customer? customer = null;
        if (customerId is { } cid)
            customer = await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid, ct)
                       ?? throw new NotRecoveredException("Its customer is not on this PC (made on the old store PC after the backup, before PriveLio Cloud kept customers).");

        var lines = Payload.Each(p, "lines").ToList();
        // Only the first line that carries a locationId counts. For lines with null, L1 and L2 the
        // sale uses L1. When no line carries one, the store default is used.
        var locationId = lines.Select(l => Payload.GuidOrNull(l, "locationId")).FirstOrDefault(l => l is not null)
                         ?? settings.DefaultLocationId;
        if (!await _db.Locations.AnyAsync(l => l.Id == locationId, ct))
            throw new NotRecoveredException("The place its goods left from is not on this PC.");

        var date = Payload.Date(p, "businessDate");
        // When "recovery" is missing or is not an object, extra stays a default JsonElement with
        // ValueKind Undefined. Every later read checks ValueKind first for that reason.
        var extra = p.TryGetProperty("recovery", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
        // The extras are keyed by line id. ToDictionary throws if two extra lines share an id.
        var lineExtras = extra.ValueKind == JsonValueKind.Object
            ? Payload.Each(extra, "lines").ToDictionary(x => Payload.Id(x, "id"), x => x)
            : new Dictionary<Guid, JsonElement>();

        // CustomerName falls back in order: the payload, then the stored customer, then the
        // walk-in name. CommandId falls back to the event id. All totals are copied from the
        // payload rather than recomputed from the lines.
        var sale = new Sale
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId, LocationId = locationId,
            CounterId = counterId, ShiftId = shiftId, CustomerId = customerId,
            CustomerName = Payload.StrOrNull(p, "customerName") ?? customer?.Name
                           ?? Settings.ShopSettingsService.WalkInOf(settings).Name,
            BuyerName = Payload.StrOrNull(p, "buyerName"),
            PriceTier = Payload.StrOrNull(p, "priceTier") == "wholesale" ? PriceTier.Wholesale : PriceTier.Retail,
            PricesIncludeTax = Payload.Bool(p, "pricesIncludeTax"), BusinessDate = date,
            PostedAtUtc = Payload.Time(p, "postedAtUtc"), Number = Payload.Str(p, "number"),
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = actor.StaffId, StaffName = actor.StaffName, OrderId = Payload.GuidOrNull(p, "orderId"),
            GrossTotal = Payload.Dec(p, "grossTotal"), DiscountTotal = Payload.Dec(p, "discountTotal"),
            TaxTotal = Payload.Dec(p, "taxTotal"), Rounding = Payload.Dec(p, "rounding"), PosFee = Payload.Dec(p, "posFee"),
            Total = Payload.Dec(p, "total"), OnAccountAmount = Payload.Dec(p, "onAccountAmount"),
            CustomerBalanceAfter = Payload.DecOrNull(p, "customerBalanceAfter")
        };

        // Lines are renumbered from 1 in payload order.
        var lineNo = 0;
        foreach (var l in lines)
        {
            var product = await ProductOfAsync(Payload.Get<Guid>(l, "productId"), "bill", ct);

            var unitId = Payload.Get<Guid>(l, "productUnitId");
            var unit = product.Units.FirstOrDefault(u => u.Id == unitId)
                       ?? throw new NotRecoveredException($"A unit of '{product.DisplayName}' on this bill is not on this PC.");
            // A line with no matching extra leaves x as a default JsonElement. Each extra field is
            // then null, or falls back to the product or unit value.
            lineExtras.TryGetValue(Payload.Id(l, "id"), out var x);

            var line = new SaleLine
            {
                Id = Payload.Id(l, "id"), SaleId = id, LineNo = ++lineNo,
                OrderLineId = x.ValueKind == JsonValueKind.Object ? Payload.GuidOrNull(x, "orderLineId") : null,
                ProductId = product.Id, ProductUnitId = unit.Id,
                Sku = (x.ValueKind == JsonValueKind.Object ? Payload.StrOrNull(x, "sku") : null) ?? product.Sku,
                Description = Payload.StrOrNull(l, "description") ?? product.DisplayName,
                UrduName = string.IsNullOrWhiteSpace(product.UrduName) ? null : product.UrduName.Trim(),
                UnitCode = Payload.StrOrNull(l, "unitCode") ?? unit.Code,
                UnitName = (x.ValueKind == JsonValueKind.Object ? Payload.StrOrNull(x, "unitName") : null) ?? unit.Name,
                Factor = Payload.Dec(l, "factor", unit.FactorToBase),
                Qty = Payload.Dec(l, "qty"), BaseQty = Payload.Dec(l, "baseQty"),
                UnitPrice = Payload.Dec(l, "unitPrice"), PriceSource = Payload.Opt<PriceSource?>(l, "priceSource") ?? PriceSource.StandardPrice,
                PriceNote = x.ValueKind == JsonValueKind.Object ? Payload.StrOrNull(x, "priceNote") : null,
                Gross = Payload.Dec(l, "gross"), Discount = Payload.Dec(l, "discount"),
                DiscountReason = x.ValueKind == JsonValueKind.Object ? Payload.StrOrNull(x, "discountReason") : null,
                TaxCategory = Payload.StrOrNull(l, "taxCategory") ?? product.TaxCategory,
                TaxRate = Payload.Dec(l, "taxRate"), Tax = Payload.Dec(l, "tax"),
                PctCode = product.PctCode, ThirdSchedule = product.ThirdSchedule,
                Net = Payload.Dec(l, "net"), Total = Payload.Dec(l, "total"), Cost = Payload.Dec(l, "cost")
            };

            // NonStock products issue no stock. Other products issue BaseQty at the line's Cost
            // from sellable stock at the sale's location, and the movement source ties the issue
            // to this sale and line.
            if (product.Kind != ProductKind.NonStock)
                await _stock.IssueValueAsync(actor, locationId, product.Id, StockState.Sellable,
                    product.DisplayName, line.BaseQty, line.Cost, MovementType.Sale,
                    new MovementSource("sale", id, line.Id, date), new UnitSnapshot(unit.Code, line.Qty, unit.FactorToBase), ct);

            sale.Lines.Add(line);
        }

        // The payments.
        var references = extra.ValueKind == JsonValueKind.Object
            ? Payload.Each(extra, "payments").Select(x => Payload.StrOrNull(x, "reference")).ToList()
            : [];
        var draft = new JournalDraft();
        var index = 0;
        foreach (var h in Payload.Each(p, "payments"))
        {
            var tender = Payload.Get<Tender>(h, "tender");
            var payment = new SalePayment
            {
                Id = Ids.New(), SaleId = id, Tender = tender, Amount = Payload.Dec(h, "amount"),
                Status = Payload.Opt<PaymentStatus?>(h, "status") ?? PaymentStatus.Recorded,
                MoneyAccountId = Payload.GuidOrNull(h, "moneyAccountId"),
                MoneyAccountName = Payload.StrOrNull(h, "moneyAccountName"),
                GatewayProvider = Payload.StrOrNull(h, "gatewayProvider"),
                Reference = Payload.StrOrNull(h, "gatewayReference") ?? references.ElementAtOrDefault(index)
            };
            index++;
            sale.Payments.Add(payment);

            // A gateway payment goes to one fixed account; any other to the account of its tender.
            var account = payment.GatewayProvider is not null
                ? "1040"
                : await AccountOfAsync(owner.TenantId, tender, payment.MoneyAccountId, ct);

            // Each payment is debited separately. Tenders that SystemAccounts treats as customer
            // accounts carry the customer as the party, and cash carries the shift.
            draft.Debit(account, payment.Amount, SystemAccounts.IsCustomerAccount(tender) ? PartyType.Customer : null,
                SystemAccounts.IsCustomerAccount(tender) ? customerId : null,
                tender == Tender.Cash ? shiftId : null, tender);
        }

        // Both values default from the cash payments. With cash payments of 500 and 300 and a
        // cashTendered of 1000, ChangeGiven becomes 200 unless the payload sends its own value.
        // When cashTendered is absent, the change defaults to 0.
        sale.CashTendered = Payload.Dec(p, "cashTendered", sale.Payments.Where(x => x.Tender == Tender.Cash).Sum(x => x.Amount));
        sale.ChangeGiven = Payload.Dec(p, "changeGiven", sale.CashTendered - sale.Payments.Where(x => x.Tender == Tender.Cash).Sum(x => x.Amount));

        // Line nets go to 4000, and tax plus the POS fee go together to 2200. Line cost is entered
        // twice, as a debit to 5000 and a credit to 1200.
        draft.Credit("4000", sale.Lines.Sum(x => x.Net));
        draft.Credit("2200", sale.TaxTotal + sale.PosFee);
        draft.Debit("5000", sale.Lines.Sum(x => x.Cost));
        draft.Credit("1200", sale.Lines.Sum(x => x.Cost));
        // Only one of these two entries is non-zero. A Rounding of 0.50 credits 5300 with 0.50,
        // and a Rounding of -0.50 debits 5300 with 0.50.
        draft.Credit("5300", Math.Max(0m, sale.Rounding));
        draft.Debit("5300", Math.Max(0m, -sale.Rounding));

        // The sale is added before the held bill is closed, because the close is handed the sale's
        // id, number and posting time.
        _db.Sales.Add(sale);

        // The held bill it came from, closed the same as at the counter.
        await Trade.HeldBillService.CloseAsync(_db, Payload.GuidOrNull(p, "heldBillId"), owner.BranchId, "sold", sale.Id, sale.Number, sale.PostedAtUtc, ct);

        // The fiscal queue receives the sale with its lines and payments already attached.
        await _fiscal.EnqueueAsync(sale, ct);
        await _journal.PostAsync(actor, date, "sale", sale.Id, sale.Number,
            "Sale to " + sale.CustomerName, draft, ct);

        // A command record is written only when both commandId and requestHash are present and no
        // record for that command exists yet, so replaying never adds a second record for the same
        // command.
        if (Payload.GuidOrNull(p, "commandId") is { } command && Payload.StrOrNull(p, "requestHash") is { } hash && !await _db.CommandRecords.AnyAsync(c => c.CommandId == command, ct))
            _db.CommandRecords.Add(new CommandRecord { CommandId = command, TenantId = owner.TenantId,
                CommandType = "sale.post", RequestHash = hash, ResultType = "sale",
                ResultId = sale.Id, StaffId = actor.StaffId, CreatedAtUtc = sale.PostedAtUtc });
    }
}
