/*
 * Supports RecoveryReplayer as it rebuilds records from sync events, through small holder classes
 * that carry the values its queries and steps compare against. EventScope settles one event:
 * ApplyAsync replays its payload into the data, and ListAsync instead files the event as a
 * RecoveryItem with its problem text. Both paths raise the store's recovered-through mark and bump
 * a counter. The other scopes keep ids, codes or entities and expose match methods, such as
 * finding a product unit by id or by code, or an order line. ProductPriceScope adds a price row
 * only when the replayed price differs from the one in force.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private sealed partial class ProductPriceScope
    {
        /// <summary>
        /// Does nothing when price is null. Otherwise it finds the price now in force for this unit
        /// and tier: a row whose window covers date, taking the latest EffectiveFrom and then the
        /// latest CreatedAtUtc. It adds a new row from date only if that price differs. Example: in
        /// force 10.00, given 10.00 gives no row; given 12.50 adds a row; with no row in force, any
        /// given price adds one.
        /// </summary>
        internal void AddPriceIfChanged(ProductUnit unit, PriceTier tier, decimal? price)
        {
            decimal? given = price;
            if (given.HasValue)
            {
                decimal newPrice = given ?? 0m;
                decimal? current = (from x in product.Prices
                                    where x.ProductUnitId == unit.Id && x.Tier == tier && x.EffectiveFrom <= date && (!x.EffectiveTo.HasValue || x.EffectiveTo >= date)
                                    orderby x.EffectiveFrom descending, x.CreatedAtUtc descending
                                    select (decimal?)x.Price).FirstOrDefault();
                decimal? wanted = newPrice;
                // wanted always has a value here, so this adds a row when there is no current
                // price or when the amounts differ.
                if (!(current.GetValueOrDefault() == wanted.GetValueOrDefault() && current.HasValue == wanted.HasValue))
                {
                    product.Prices.Add(new ProductPrice
                    {
                        Id = Ids.New(),
                        ProductId = product.Id,
                        ProductUnitId = unit.Id,
                        Tier = tier,
                        Price = newPrice,
                        EffectiveFrom = date,
                        CreatedAtUtc = e.OccurredAtUtc
                    });
                }
            }
        }
    }

    private sealed class BarcodeScope
    {
        public Guid unitId;

        public ProductUnit unit;

        public HashSet<string> codes;

        public ProductPriceScope priceScope;

        public Func<ProductBarcode, bool> staleBarcode;

        public Func<string, bool> newCode;

        internal bool IsUnit(ProductUnit x)
        {
            return x.Id == unitId;
        }

        /// <summary>
        /// A barcode of this unit counts as stale when its code is not in codes. Label128 barcodes
        /// are never counted as stale, whatever their code.
        /// </summary>
        internal bool IsStaleBarcode(ProductBarcode b)
        {
            return b.ProductUnitId == unit.Id && b.Kind != BarcodeKind.Label128 && !codes.Contains(b.Code);
        }

        /// <summary>
        /// True when no barcode on priceScope's product already pairs this unit with this code. The
        /// same code on a different unit does not count as a clash.
        /// </summary>
        internal bool IsNewCode(string c)
        {
            return !priceScope.product.Barcodes.Any((ProductBarcode b) => b.ProductUnitId == unit.Id && b.Code == c);
        }
    }

    private sealed class EventScope
    {
        public SyncEventDto e;

        public StoreSettings settings;

        public RecoveryReplayer replayer;

        public Actor owner;

        public CancellationToken ct;

        public bool ours;

        public string problem;

        internal async Task<bool> ApplyAsync()
        {
            // Begin runs before the payload is parsed, so it is called even for an event whose
            // payload is then rejected.
            replayer.Begin(e);

            // p below is only valid while doc is alive, and doc is disposed when ApplyAsync ends.
            using var doc = JsonDocument.Parse(e.PayloadJson);

            var p = doc.RootElement;

            // A payload that isn't an object doesn't even map onto its own type.
            if (p.ValueKind != JsonValueKind.Object)
                throw new NotRecoveredException("Its record could not be read.");

            await replayer.ReplayAsync(owner, e, p, ct);

            // The fiscal check and Keep run only after ReplayAsync returns. A replay that throws
            // leaves the recovery counters untouched.
            await replayer.FiscalToCheckAsync(ct);

            replayer.Keep(e, settings);

            // SingleAsync expects exactly one StoreSettings row and throws on none or several.
            var record = await replayer.haj.StoreSettings.SingleAsync(ct);

            // Max keeps the mark from moving back when events arrive out of order. Example: the
            // mark is at 40 and event 37 is applied, so the mark stays 40.
            record.RecoveredThroughSequence = Math.Max(record.RecoveredThroughSequence, e.Sequence);

            record.RecoveryApplied++;

            return true;
        }

        /// <summary>
        /// Records an event as listed for follow-up rather than applied. Keep runs only when ours
        /// is set.
        /// </summary>
        internal async Task<bool> ListAsync()
        {
            if (ours)
            {
                replayer.Keep(e, settings);
            }

            var (number, businessDate, summary) = Describe(e);

            replayer.haj.RecoveryItems.Add(new RecoveryItem
            {
                Id = Ids.New(),
                EventId = e.EventId,
                Sequence = e.Sequence,
                EventType = e.EventType,
                Number = number,
                BusinessDate = businessDate,
                OccurredAtUtc = e.OccurredAtUtc,
                Summary = Cut(summary, 300),
                Reason = Cut(problem, 600),
                ListedAtUtc = replayer.hao.UtcNow
            });

            var record = await replayer.haj.StoreSettings.SingleAsync(ct);

            // A listed event still moves the recovered-through mark, so sequences past it are not
            // held back. Only RecoveryListed is counted, never RecoveryApplied.
            record.RecoveredThroughSequence = Math.Max(record.RecoveredThroughSequence, e.Sequence);

            record.RecoveryListed++;

            return true;
        }
    }

    private sealed class SourceScope
    {
        public string sourceType;

        public Guid sourceId;
    }

    private sealed class PartyScope
    {
        public Guid id;

        public Guid partyId;
    }

    private sealed class AccountScope
    {
        public Guid id;

        public string account;

        public Guid sid;
    }

    private sealed class CustomerScope
    {
        public Guid id;

        public Guid customerId;
    }

    private sealed class PartyLinkScope
    {
        public Guid id;

        public Guid partyId;
    }

    private sealed class AccountIdScope
    {
        public Guid id;

        public Guid accountId;
    }

    private sealed class SupplierShiftScope
    {
        public Guid id;

        public Guid supplierId;

        public Guid shift;
    }

    private sealed class OrderLineScope
    {
        public Guid? unitId;

        public string unitCode;

        public Guid orderLineId;

        /// <summary>
        /// A null unitId matches no unit, so callers can fall back to IsUnitByCode.
        /// </summary>
        internal bool IsUnitById(ProductUnit u)
        {
            Guid id = u.Id;

            if (!unitId.HasValue)
            {
                return false;
            }

            return id == unitId.GetValueOrDefault();
        }

        internal bool IsUnitByCode(ProductUnit u)
        {
            return u.Code == unitCode;
        }

        internal bool IsOrderLine(PurchaseOrderLine x)
        {
            return x.Id == orderLineId;
        }
    }

    private sealed class ReceiptLineScope
    {
        public PurchaseReceiptLine line;

        /// <summary>
        /// A receipt line with no PurchaseOrderLineId matches no order line.
        /// </summary>
        internal bool IsOrderLineOfReceiptLine(PurchaseOrderLine x)
        {
            Guid id = x.Id;

            Guid? purchaseOrderLineId = line.PurchaseOrderLineId;

            if (!purchaseOrderLineId.HasValue)
            {
                return false;
            }

            return id == purchaseOrderLineId.GetValueOrDefault();
        }
    }

    private sealed class IdScope
    {
        public Guid id;
    }

    private sealed class ChangeScope
    {
        public Guid changeId;

        public Guid receiptId;

        public Guid toId;
    }

    private sealed class SupplierScope
    {
        public Guid id;

        public Guid supplierId;
    }

    private sealed class UnitScope
    {
        public Guid? unitId;

        public string unitCode;

        /// <summary>
        /// Same rule as OrderLineScope: with no unitId, no unit matches by id.
        /// </summary>
        internal bool IsUnitById(ProductUnit u)
        {
            Guid id = u.Id;

            if (!unitId.HasValue)
            {
                return false;
            }

            return id == unitId.GetValueOrDefault();
        }

        internal bool IsUnitByCode(ProductUnit u)
        {
            return u.Code == unitCode;
        }
    }

    private sealed class ReceiptScope
    {
        public Guid id;

        public Guid receiptId;
    }

    private sealed class ReceiptLineIdScope
    {
        public Guid receiptLineId;

        internal bool IsReceiptLine(PurchaseReceiptLine x)
        {
            return x.Id == receiptLineId;
        }
    }

    private sealed class SaleScope
    {
        public Guid id;

        public Sale sale;
    }

    private sealed class SaleHeaderScope
    {
        public Guid id;

        public Guid sid;

        public Guid counterId;

        public Guid shiftId;

        public Guid customerId;
    }

    private sealed class SaleLineScope
    {
        public Guid lid;

        public string unitCode;

        internal bool IsSaleLine(SaleLine x)
        {
            return x.Id == lid;
        }

        internal bool IsUnitByCode(ProductUnit u)
        {
            return u.Code == unitCode;
        }
    }

    private sealed class AdjustmentScope
    {
        public Guid id;
    }

    private sealed class AdjustmentUnitScope
    {
        public Guid? unitId;

        public string unitCode;

        /// <summary>
        /// With no unitId, no unit matches by id; matching by code is a separate test.
        /// </summary>
        internal bool IsUnitById(ProductUnit u)
        {
            Guid id = u.Id;

            if (!unitId.HasValue)
            {
                return false;
            }

            return id == unitId.GetValueOrDefault();
        }

        internal bool IsUnitByCode(ProductUnit u)
        {
            return u.Code == unitCode;
        }
    }

    private sealed class CountScope
    {
        public Guid id;

        public StockCount count;

        /// <summary>
        /// When the payload line has an "id", the line is matched by that id; otherwise the first
        /// line for the same product is used. A new line gets the payload id or a fresh one, and
        /// LineNo is the count before adding plus one. Example: with 3 lines, it gets LineNo 4.
        /// Sku, description and base unit code fall back to the product's own values.
        /// </summary>
        internal StockCountLine GetOrAddLine(JsonElement l, Product product)
        {
            Guid? lineId = Payload.GuidOrNull(l, "id");

            StockCountLine stockCountLine = count.Lines.FirstOrDefault((StockCountLine x) => lineId.HasValue ? (x.Id == lineId.GetValueOrDefault()) : (x.ProductId == product.Id));

            if (stockCountLine == null)
            {
                StockCountLine addedLine = (stockCountLine = new StockCountLine
                {
                    Id = (lineId ?? Ids.New()),
                    CountId = count.Id,
                    LineNo = count.Lines.Count + 1,
                    ProductId = product.Id,
                    Sku = Payload.StrOrNull(l, "sku") ?? product.Sku,
                    Description = Payload.StrOrNull(l, "description") ?? product.DisplayName,
                    BaseUnitCode = (Payload.StrOrNull(l, "baseUnitCode") ?? product.BaseUnit.Code)
                });

                count.Lines.Add(addedLine);
            }

            // The quantities are overwritten on every call, so found lines and new lines alike
            // take whatever the payload says for them, including null.
            stockCountLine.CountedQty = Payload.DecOrNull(l, "countedQty");

            stockCountLine.BookQtyAtCount = Payload.DecOrNull(l, "bookQtyAtCount");

            stockCountLine.VarianceQty = Payload.DecOrNull(l, "varianceQty");

            stockCountLine.Value = Payload.Dec(l, "value", 0m);

            StockCountLine countedLine = stockCountLine;

            // A payload without countedAtUtc keeps the time the line already had.
            countedLine.CountedAtUtc = Payload.TimeOrNull(l, "countedAtUtc") ?? stockCountLine.CountedAtUtc;

            return stockCountLine;
        }
    }

    private sealed class TransferScope
    {
        public Guid id;

        public Guid from;

        public Guid to;
    }

    private sealed class TransferLineScope
    {
        public string unitCode;

        public StockTransferLine line;

        public TransferScope transfer;

        public Func<StockLotMove, bool> outgoingMove;

        internal bool IsUnitByCode(ProductUnit u)
        {
            return u.Code == unitCode;
        }

        /// <summary>
        /// Matches the stock leaving on this line: a move whose source is this transfer and whose
        /// source line is this line, with a negative base quantity. Example: QtyBase -5 matches, +5
        /// does not. A move with no SourceLineId never matches.
        /// </summary>
        internal bool IsOutgoingMove(StockLotMove x)
        {
            Guid sourceId = x.SourceId;

            Guid id = transfer.id;

            if (sourceId == id)
            {
                Guid? sourceLineId = x.SourceLineId;

                if (sourceLineId.HasValue && sourceLineId.GetValueOrDefault() == line.Id)
                {
                    return x.QtyBase < 0m;
                }
            }

            return false;
        }
    }

    private sealed class LotMoveScope
    {
        public StockLotMove m;

        /// <summary>
        /// Links a lot move back to its lot through LotId.
        /// </summary>
        internal bool IsLotOfMove(StockLot x)
        {
            return x.Id == m.LotId;
        }
    }

    private sealed class IncomingScope
    {
        public Guid id;

        public Guid toStore;
    }

    private sealed class UnitCodeScope
    {
        public string unitCode;

        internal bool IsUnitByCode(ProductUnit u)
        {
            return u.Code == unitCode;
        }
    }

    private sealed class IncomingTransferScope
    {
        public Guid id;

        public IncomingTransfer incoming;
    }

    private sealed class ProductIdScope
    {
        public Guid productId;
    }
}
