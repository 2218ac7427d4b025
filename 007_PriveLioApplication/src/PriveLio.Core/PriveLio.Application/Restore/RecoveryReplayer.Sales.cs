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
using static PriveLio.Application.Restore.Payload;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    /// <summary>A sale made on the old store PC after the backup, replayed here with its stock, payments and journal.</summary>
    private async Task SaleAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Id(p, "id");
        if (await haj.Sales.AnyAsync(s => s.Id == id, ct)) return;   // Came again — nothing to do.

        var actor = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        var settings = await haj.StoreSettings.AsNoTracking().SingleAsync(ct);

        var counterId = Get<Guid>(p, "counterId");
        var shiftId = Get<Guid>(p, "shiftId");
        var customerId = GuidOrNull(p, "customerId");

        var counter = await haj.Counters.AsNoTracking().SingleOrDefaultAsync(c => c.Id == counterId, ct)
                      ?? throw new NotRecoveredException("Its counter was added on the old store PC after the backup and is not on this PC.");
        if (!await haj.Shifts.AnyAsync(s => s.Id == shiftId, ct))
            throw new NotRecoveredException($"Its shift on {counter.Name} is not on this PC.");

        Customer? customer = null;
        if (customerId is { } cid)
            customer = await haj.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid, ct)
                       ?? throw new NotRecoveredException("Its customer is not on this PC (made on the old store PC after the backup, before PriveLio Cloud kept customers).");

        var lines = Each(p, "lines").ToList();
        var locationId = lines.Select(l => GuidOrNull(l, "locationId")).FirstOrDefault(l => l is not null)
                         ?? settings.DefaultLocationId;
        if (!await haj.Locations.AnyAsync(l => l.Id == locationId, ct))
            throw new NotRecoveredException("The place its goods left from is not on this PC.");

        var date = Date(p, "businessDate");
        var extra = p.TryGetProperty("recovery", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
        var lineExtras = extra.ValueKind == JsonValueKind.Object
            ? Each(extra, "lines").ToDictionary(x => Id(x, "id"), x => x)
            : new Dictionary<Guid, JsonElement>();

        var sale = new Sale
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId, LocationId = locationId,
            CounterId = counterId, ShiftId = shiftId, CustomerId = customerId,
            CustomerName = StrOrNull(p, "customerName") ?? customer?.Name
                           ?? Settings.ShopSettingsService.WalkInOf(settings).Name,
            BuyerName = StrOrNull(p, "buyerName"),
            PriceTier = StrOrNull(p, "priceTier") == "wholesale" ? PriceTier.Wholesale : PriceTier.Retail,
            PricesIncludeTax = Bool(p, "pricesIncludeTax"), BusinessDate = date,
            PostedAtUtc = Time(p, "postedAtUtc"), Number = Str(p, "number"),
            CommandId = GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = actor.StaffId, StaffName = actor.StaffName, OrderId = GuidOrNull(p, "orderId"),
            GrossTotal = Dec(p, "grossTotal"), DiscountTotal = Dec(p, "discountTotal"),
            TaxTotal = Dec(p, "taxTotal"), Rounding = Dec(p, "rounding"), PosFee = Dec(p, "posFee"),
            Total = Dec(p, "total"), OnAccountAmount = Dec(p, "onAccountAmount"),
            CustomerBalanceAfter = DecOrNull(p, "customerBalanceAfter")
        };

        var lineNo = 0;
        foreach (var l in lines)
        {
            var product = await ProductOfAsync(Get<Guid>(l, "productId"), "bill", ct);

            var unitId = Get<Guid>(l, "productUnitId");
            var unit = product.Units.FirstOrDefault(u => u.Id == unitId)
                       ?? throw new NotRecoveredException($"A unit of '{product.DisplayName}' on this bill is not on this PC.");
            lineExtras.TryGetValue(Id(l, "id"), out var x);

            var line = new SaleLine
            {
                Id = Id(l, "id"), SaleId = id, LineNo = ++lineNo,
                OrderLineId = x.ValueKind == JsonValueKind.Object ? GuidOrNull(x, "orderLineId") : null,
                ProductId = product.Id, ProductUnitId = unit.Id,
                Sku = (x.ValueKind == JsonValueKind.Object ? StrOrNull(x, "sku") : null) ?? product.Sku,
                Description = StrOrNull(l, "description") ?? product.DisplayName,
                UrduName = string.IsNullOrWhiteSpace(product.UrduName) ? null : product.UrduName.Trim(),
                UnitCode = StrOrNull(l, "unitCode") ?? unit.Code,
                UnitName = (x.ValueKind == JsonValueKind.Object ? StrOrNull(x, "unitName") : null) ?? unit.Name,
                Factor = Dec(l, "factor", unit.FactorToBase),
                Qty = Dec(l, "qty"), BaseQty = Dec(l, "baseQty"),
                UnitPrice = Dec(l, "unitPrice"), PriceSource = Opt<PriceSource?>(l, "priceSource") ?? PriceSource.ShopDefault,
                PriceNote = x.ValueKind == JsonValueKind.Object ? StrOrNull(x, "priceNote") : null,
                Gross = Dec(l, "gross"), Discount = Dec(l, "discount"),
                DiscountReason = x.ValueKind == JsonValueKind.Object ? StrOrNull(x, "discountReason") : null,
                TaxCategory = StrOrNull(l, "taxCategory") ?? product.TaxCategory,
                TaxRate = Dec(l, "taxRate"), Tax = Dec(l, "tax"),
                PctCode = product.PctCode, ThirdSchedule = product.ThirdSchedule,
                Net = Dec(l, "net"), Total = Dec(l, "total"), Cost = Dec(l, "cost")
            };

            if (product.Kind != ProductKind.Service)
                await ham.IssueValueAsync(actor, locationId, product.Id, StockState.OnHand,
                    product.DisplayName, line.BaseQty, line.Cost, MovementType.Sale,
                    new MovementSource("sale", id, line.Id, date), new UnitSnapshot(unit.Code, line.Qty, unit.FactorToBase), ct);

            sale.Lines.Add(line);
        }

        // The payments.
        var references = extra.ValueKind == JsonValueKind.Object
            ? Each(extra, "payments").Select(x => StrOrNull(x, "reference")).ToList()
            : [];
        var draft = new JournalDraft();
        var index = 0;
        foreach (var h in Each(p, "payments"))
        {
            var tender = Get<Tender>(h, "tender");
            var payment = new SalePayment
            {
                Id = Ids.New(), SaleId = id, Tender = tender, Amount = Dec(h, "amount"),
                Status = Opt<PaymentStatus?>(h, "status") ?? PaymentStatus.Captured,
                MoneyAccountId = GuidOrNull(h, "moneyAccountId"),
                MoneyAccountName = StrOrNull(h, "moneyAccountName"),
                GatewayProvider = StrOrNull(h, "gatewayProvider"),
                Reference = StrOrNull(h, "gatewayReference") ?? references.ElementAtOrDefault(index)
            };
            index++;
            sale.Payments.Add(payment);

            // A gateway payment goes to one fixed account; any other to the account of its tender.
            var account = payment.GatewayProvider is not null
                ? "1040"
                : await AccountOfAsync(owner.TenantId, tender, payment.MoneyAccountId, ct);

            draft.Debit(account, payment.Amount, SystemAccounts.IsCustomerAccount(tender) ? PartyType.Customer : null,
                SystemAccounts.IsCustomerAccount(tender) ? customerId : null,
                tender == Tender.Cash ? shiftId : null, tender);
        }

        sale.CashTendered = Dec(p, "cashTendered", sale.Payments.Where(x => x.Tender == Tender.Cash).Sum(x => x.Amount));
        sale.ChangeGiven = Dec(p, "changeGiven", sale.CashTendered - sale.Payments.Where(x => x.Tender == Tender.Cash).Sum(x => x.Amount));

        draft.Credit("4000", sale.Lines.Sum(x => x.Net));
        draft.Credit("2200", sale.TaxTotal + sale.PosFee);
        draft.Debit("5000", sale.Lines.Sum(x => x.Cost));
        draft.Credit("1200", sale.Lines.Sum(x => x.Cost));
        draft.Credit("5300", Math.Max(0m, sale.Rounding));
        draft.Debit("5300", Math.Max(0m, -sale.Rounding));

        haj.Sales.Add(sale);

        // The held bill it came from, closed the same as at the counter.
        await Trade.HeldBillService.CloseAsync(haj, GuidOrNull(p, "heldBillId"), owner.BranchId, "sold", sale.Id, sale.Number, sale.PostedAtUtc, ct);

        await hap.EnqueueAsync(sale, ct);
        await han.PostAsync(actor, date, "sale", sale.Id, sale.Number,
            "Sale to " + sale.CustomerName, draft, ct);

        if (GuidOrNull(p, "commandId") is { } command && StrOrNull(p, "requestHash") is { } hash && !await haj.CommandRecords.AnyAsync(c => c.CommandId == command, ct))
            haj.CommandRecords.Add(new CommandRecord { CommandId = command, TenantId = owner.TenantId,
                CommandType = "sale.post", RequestHash = hash, ResultType = "sale",
                ResultId = sale.Id, StaffId = actor.StaffId, CreatedAtUtc = sale.PostedAtUtc });
    }
}
