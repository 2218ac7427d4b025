/*
 * Posts supplier purchase receipts and reads them back. Posting runs inside one unit-of-work
 * write: it checks the request and the supplier's bill number, builds the receipt and its lines
 * and lots, marks any linked purchase order as received, spreads the extra charges over the lines
 * as landed cost, moves stock in, and posts one balanced journal with the payment and the charges.
 * It then records the command for replay and adds an outbox event. Reading assembles a receipt DTO
 * from the stored receipt plus its open payable item, void journal, later charges, stock lots and
 * supplier changes. The list is one projection classified and paged in memory.
 */
using PriveLio.Application.Catalog;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Holds no state of its own beyond the injected services, so each call is independent.
/// </summary>
public sealed class PurchaseService
{
    /// <summary>
    /// The services and queries the methods below use; they are assigned once in the constructor
    /// and never replaced.
    /// </summary>
    private readonly IStoreDb _db;
    private readonly ILedgerQueries _ledger;
    private readonly PriveLio.Application.Licensing.ILicenceGate _licence;
    private readonly PriveLio.Application.Posting.UnitOfWork _uow;
    private readonly PriveLio.Application.Posting.CommandGuard _guard;
    private readonly PriveLio.Application.Posting.Numbering _numbering;
    private readonly PriveLio.Application.Posting.StockLedger _stock;
    private readonly PriveLio.Application.Posting.JournalPoster _journal;
    private readonly PriveLio.Application.Posting.Outbox _outbox;
    private readonly PriveLio.Application.Operations.DraftService _drafts;
    private readonly PriveLio.Domain.Common.IClock _clock;
    private readonly PriveLio.Application.Settings.MoneyAccountService _moneyAccounts;
        public PurchaseService(IStoreDb db, ILedgerQueries ledger, PriveLio.Application.Licensing.ILicenceGate licence,
                                PriveLio.Application.Posting.UnitOfWork uow, PriveLio.Application.Posting.CommandGuard guard,
                                PriveLio.Application.Posting.Numbering numbering, PriveLio.Application.Posting.StockLedger stock,
                                PriveLio.Application.Posting.JournalPoster journal, PriveLio.Application.Posting.Outbox outbox,
                                PriveLio.Application.Operations.DraftService drafts, IClock clock,
                                PriveLio.Application.Settings.MoneyAccountService moneyAccounts)
        {
            _db = db; _ledger = ledger; _licence = licence; _uow = uow; _guard = guard; _numbering = numbering;
            _stock = stock; _journal = journal; _outbox = outbox; _drafts = drafts; _clock = clock; _moneyAccounts = moneyAccounts;
        }

        /// <summary>
        /// Posts a receipt and returns it as GetAsync reads it back. The permission check and the
        /// request hash come before the write, so a refused caller never opens it; all later reads
        /// and writes share one WriteAsync callback.
        /// </summary>
        public async Task<PurchaseDto> PostAsync(Actor actor, PostPurchaseRequest r, CancellationToken ct)
        {
            actor.Require("purchase.post");
            // The hash lets the command guard tell a true retry of this CommandId from a different
            // request that reuses the same id.
            var hash = RequestHash.Of(r);

            // The callback returns only the receipt id. The DTO is built afterwards by GetAsync,
            // outside the write.
            var id = await _uow.WriteAsync(async () =>
            {
                // A repeated CommandId with a matching hash returns the earlier receipt's id, so a
                // retried post creates no second receipt, stock movement or journal.
                var existing = await _guard.ExistingResultAsync(r.CommandId, "purchase.post", hash, ct);
                if (existing is { } done) return done;
                // The licence is checked after the replay lookup, so a retry of an already posted
                // command still gets its result.
                await _licence.EnsureCanPostAsync("purchases", ct);

                // The draft is consumed inside the same WriteAsync: if the command throws, the delete is undone
                // with it and the draft survives, version and all.
                if (r.DraftId is { } draftId)
                    await _drafts.ConsumeAsync(actor, draftId, r.DraftVersion, "purchase",
                        r.SupplierId, (r.Lines ?? []).Select(l => (l.ProductId, l.UnitId)).ToList(), ct);

                // Settings supply the default stock location for the receipt and the landed-cost
                // method fallback used by CheckCharges.
                var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
                var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
                // The supplier is read only within the actor's tenant, so an id from another
                // tenant is reported as not found.
                var supplier = await _db.Suppliers.AsNoTracking().SingleOrDefaultAsync(s => s.Id == r.SupplierId && s.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Supplier", r.SupplierId);

                // From here on r.Lines is known to be non-null, since a null list becomes empty
                // and throws just below. The later direct uses of r.Lines rely on this.
                var lines0 = r.Lines ?? [];
                if (lines0.Count == 0)
                    throw new DomainException("purchase.empty", "Add at least one item to the receipt.");

                // One supplier, one bill number: entering the same number again is a DUPLICATE bill, and the
                // error says what was received against it and when.
                if (!string.IsNullOrWhiteSpace(r.SupplierInvoiceNo))
                {
                    var invoiceNo = r.SupplierInvoiceNo.Trim();
                    // The comparison uses the trimmed number with both sides lower-cased, so "
                    // inv-7 " matches a stored "INV-7". Only posted receipts count, so a voided
                    // receipt's bill number can be entered again.
                    var on = await _db.PurchaseReceipts.AsNoTracking().FirstOrDefaultAsync(p => p.TenantId == actor.TenantId
                        && p.SupplierId == supplier.Id && p.Status == DocumentStatus.Posted
                        && p.SupplierInvoiceNo != null
                        && p.SupplierInvoiceNo.ToLower() == invoiceNo.ToLower(), ct);
                    if (on is not null)
                        throw new PriveLio.Domain.Common.DomainException("purchase.duplicate_invoice",
                            $"Invoice {invoiceNo} from {supplier.Name} was already received as {on.Number} on {on.BusinessDate:dd-MM-yyyy}.",
                            new Dictionary<string, object?> { ["receiptId"] = on.Id, ["receiptNumber"] = on.Number });
                }

                // The clock is read once so the business date and the posted timestamp come from
                // the same instant.
                var utc = _clock.UtcNow;
                var receipt = new PurchaseReceipt
                {
                    Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                    LocationId = settings.DefaultLocationId,
                    SupplierId = supplier.Id, SupplierName = supplier.Name,
                    SupplierInvoiceNo = string.IsNullOrWhiteSpace(r.SupplierInvoiceNo) ? null : r.SupplierInvoiceNo.Trim(),
                    SupplierInvoiceDate = r.SupplierInvoiceDate,
                    BusinessDate = _clock.BusinessDate(utc), PostedAtUtc = utc, CommandId = r.CommandId,
                    StaffId = actor.StaffId, Notes = r.Notes
                };
                // The number comes from the branch, the document kind and the business date, and
                // is set before any line is built.
                receipt.Number = await _numbering.NextPurchaseDocumentAsync(actor.TenantId, branch, "purchase", receipt.BusinessDate, ct);

                // The one purchase order the receipt acknowledges, if any: the lines that name a pending line are
                // resolved against it.
                PurchaseOrder? order = null;
                // Only one purchase order per receipt. Lines that name an order line are checked
                // against it in the line loop below.
                if (r.PurchaseOrderId is { } bought)
                {
                    var orderId = bought;
                    // The order is loaded with tracking, unlike the other reads here, together
                    // with its lines. The context therefore sees the changes
                    // PurchaseOrderService.Receive makes to it below.
                    order = await _db.PurchaseOrders.Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == orderId && o.TenantId == actor.TenantId, ct)
                            ?? throw new NotFoundException("Purchase order", bought);
                    if (order.SupplierId != supplier.Id)
                        throw new DomainException("purchase_order.other_supplier",
                            $"{order.Number} was placed with {order.SupplierName}, not {supplier.Name}.");
                    // Receipts are accepted only against an order still Open or PartlyReceived.
                    // Every other status is refused, and its name appears lower-cased in the
                    // message.
                    if (order.Status is not (PurchaseOrderStatus.Open or PurchaseOrderStatus.PartlyReceived))
                        throw new DomainException("purchase_order.closed",
                            $"{order.Number} is {order.Status.ToString().ToLowerInvariant()}: nothing more is received against it.");
                    // When no order is given, any line that names an order line is refused by the
                    // branch that follows.
                    receipt.PurchaseOrderId = order.Id;
                }
                else if (r.Lines.Any(l => l.PurchaseOrderLineId is not null))
                    throw new DomainException("purchase_order.missing",
                        "Say which purchase order these lines belong to.");

                // Products are fetched in one query for the distinct ids, with their units,
                // limited to the tenant. A product id that is missing from the dictionary becomes
                // a NotFoundException in the loop.
                var productIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
                var products = await _db.Products.AsNoTracking()
                    .Include(p => p.Units).Where(p => p.TenantId == actor.TenantId && productIds.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id, ct);

                // The list keeps each line with its product, unit and input, in input order. The
                // later stock and total passes read it, and its order matches receipt.Lines.
                var lines = new List<(PurchaseReceiptLine line, Product product, ProductUnit unit, PurchaseLineInput input)>();
                // LineNo starts at 1 and follows input order.
                var lineNo = 0;
                // The lots each line brings in, keyed by the line: the stock rows are written from them.
                var lineLots = new Dictionary<PurchaseReceiptLine, IReadOnlyList<LotSpec>>();
                // Any exception here aborts the whole post. Nothing is received until every line
                // has passed.
                foreach (var input in r.Lines)
                {
                    // A product from a wrong id or another tenant is not found. A found product
                    // passes through NonStockItems.RequireStocked before any unit check.
                    var product = NonStockItems.RequireStocked(products.GetValueOrDefault(input.ProductId)
                                      ?? throw new NotFoundException("Product", input.ProductId), "bought");
                    // The unit must be one of this product's own units and marked purchasable.
                    var unit = product.Units.SingleOrDefault(u => u.Id == input.UnitId)
                               ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{product.DisplayName}'.");
                    if (!unit.IsPurchasable) throw new DomainException("uom.not_purchasable", $"'{product.DisplayName}' is not bought in {unit.Name}.");

                    Qty.Positive(input.Qty, "quantity");
                    // Free goods are whole numbers as well: the foc pack is counted, not weighed.
                    Qty.Exact(input.FreeQty, "free quantity");
                    // Free quantity may be zero but not negative; the paid quantity must be
                    // positive.
                    if (input.FreeQty < 0) throw new DomainException("quantity.negative", "Free quantity cannot be negative.");
                    Money.NonNegative(input.UnitCost, "unit cost");
                    Money.NonNegative(input.DiscountAmount, "discount");

                    // Base quantity counts paid and free goods together. For example, 10 paid plus
                    // 2 free in a unit of factor 6 is 12 units, or 72 base units (subject to
                    // UnitConversion's rounding rules).
                    var baseQty = UnitConversion.ToBase(input.Qty + input.FreeQty, unit, product.AllowFractionalBase);
                    // The index passed is lines.Count, which equals this input's position in
                    // r.Lines, because each earlier iteration added exactly one line. Error keys
                    // such as lines[2].lots therefore point at the right row.
                    var lots = LotsOf(input, product, baseQty, receipt.BusinessDate, lines.Count);
                    // Line cost is computed once, here, in rupees and paisa.
                    var gross = Money.Round(input.Qty * input.UnitCost);
                    // Gross uses only the paid quantity, so free goods cost nothing. For example,
                    // 10 at 50.00 gives a gross of 500.00, and a discount of 20.00 gives a net of
                    // 480.00. A discount above gross would make net negative and is refused.
                    if (input.DiscountAmount > gross)
                        throw new DomainException("discount.exceeds_line", $"The discount on '{product.DisplayName}' is larger than the line amount.");

                    // For several lots, ExpiryDate takes the earliest non-null lot date. If no lot
                    // has one, Min yields null and the input's date is used. BatchNo is kept only
                    // when there is exactly one lot or none, and is null for a split.
                    var line = new PurchaseReceiptLine
                    {
                        Id = Ids.New(), ReceiptId = receipt.Id, LineNo = ++lineNo,
                        ProductId = product.Id, ProductUnitId = unit.Id, Sku = product.Sku, Description = product.DisplayName,
                        UnitCode = unit.Code, UnitName = unit.Name, Factor = unit.FactorToBase,
                        Qty = input.Qty, FreeQty = input.FreeQty, BaseQty = baseQty, UnitCost = input.UnitCost,
                        Gross = gross, Discount = input.DiscountAmount, Net = gross - input.DiscountAmount,
                        // A line of lots stands for the earliest of its own; a line without lots was given its date
                        // (or said there was none) directly.
                        ExpiryDate = lots.Count > 0 ? lots.Where(l => l.ExpiryDate is not null).Select(l => l.ExpiryDate).Min() ?? input.ExpiryDate : input.ExpiryDate,
                        BatchNo = lots.Count == 1 ? Lots.CleanBatch(lots[0].BatchNo)
                                : lots.Count == 0 ? Lots.CleanBatch(input.BatchNo) : null
                    };
                    // Lots are kept by line object so the stock pass and the outbox event can find
                    // them again. They are empty for items that do not track expiry.
                    lineLots[line] = lots;
                    receipt.Lines.Add(line);

                    // Order is non-null here, because a line naming an order line without an order
                    // was already refused above.
                    if (input.PurchaseOrderLineId is { } orderOf)
                    {
                        // A pending line can only be received against the purchase order it belongs to, and only
                        // for the same item.
                        var poLine = order!.Lines.SingleOrDefault(l => l.Id == orderOf)
                                     ?? throw new DomainException("purchase_order.unknown_line", $"That line is not on {order.Number}.");
                        // The order line must be for the same product as the receipt line.
                        if (poLine.ProductId != product.Id)
                            throw new DomainException("purchase_order.item_mismatch",
                                $"Line {poLine.LineNo} of {order.Number} is '{poLine.Description}', not '{product.DisplayName}'.");
                        line.PurchaseOrderLineId = poLine.Id;
                        // The order is credited with the line's base quantity and its free
                        // quantity in base units (FreeQty times the factor), along with the line's
                        // net amount.
                        PurchaseOrderService.Receive(order, poLine, baseQty, input.FreeQty * unit.FactorToBase, line.Net, product.DisplayName);
                    }

                    // Product, unit and input stay with the line for the stock pass, which runs
                    // only after the landed cost is known.
                    lines.Add((line, product, unit, input));
                }

                // Charges: each with how it was paid; their total is shared over the lines as landed cost.
                var chargeLines = await ChargesAsync(actor, receipt, r, settings, ct);

                // With no charges, LandedCost keeps its default, and stock is received at the
                // line's net alone.
                if (receipt.ChargesTotal > 0)
                {
                    // Each line offers its net value and its total quantity including free goods.
                    // Share returns one amount per line in the same order, weighted by the
                    // receipt's ChargesMethod.
                    var shares = PurchaseCharges.Share(receipt.ChargesTotal, receipt.ChargesMethod,
                        [.. receipt.Lines.Select(l => (l.Net, l.Qty + l.FreeQty))]);
                    // The index i matches receipt.Lines, which was filled in the same order as the
                    // input lines.
                    for (var i = 0; i < receipt.Lines.Count; i++) receipt.Lines[i].LandedCost = shares[i];
                }

                // Stock runs only after every line has been checked and priced, so no movement is
                // written for a receipt that fails part way through its lines.
                foreach (var (line, product, unit, input) in lines)
                {
                    // Every movement records the unit it was bought in, with its factor, next to the base quantity;
                    // the lots the line came in become stock rows of their own.
                    await _stock.ReceiveAsync(actor, receipt.LocationId, product.Id, StockState.Sellable,
                        line.BaseQty, line.Net + line.LandedCost, MovementType.PurchaseReceipt,
                        new MovementSource("purchase", receipt.Id, line.Id, receipt.BusinessDate, receipt.Number),
                        new UnitSnapshot(unit.Code, input.Qty + input.FreeQty, unit.FactorToBase), ct,
                        LotPlan.Into(lineLots[line], LotRest.NoDate));
                }

                // The name purchaseMetal stands for the sum of line nets. Total adds only the
                // charges on the supplier's bill, because those are owed to the supplier along
                // with the goods.
                var purchaseMetal = lines.Sum(x => x.line.Net);
                receipt.GrossTotal = lines.Sum(x => x.line.Gross);
                receipt.DiscountTotal = lines.Sum(x => x.line.Discount);
                // For example, nets of 1,000 plus a 50 freight charge on the bill give a Total of
                // 1,050.
                receipt.Total = purchaseMetal + receipt.ChargesOnBill;

                // The part paid now goes against the supplier's balance; the rest stays open as a payable.
                Money.NonNegative(r.PaidAmount, "paid amount");
                // An overpayment is refused rather than left as a credit balance on the receipt.
                if (r.PaidAmount > receipt.Total)
                    throw new DomainException("payment.exceeds_total", "The payment is more than the receipt total. Record an advance to the supplier separately.");
                // Inventory takes nets plus all charges, while the payable takes only Total. The
                // gap is the off-bill charges, which are credited to their money accounts below.
                // For example, nets of 1,000, a 50 charge on the bill and 30 paid in cash debit
                // 1200 by 1,080 and credit 2000 by 1,050 and the cash account by 30.
                var draft = new JournalDraft()
                    .Debit("1200", purchaseMetal + receipt.ChargesTotal) // landed cost stays in inventory
                    .Credit("2000", receipt.Total, PartyType.Supplier, supplier.Id);
                // With no payment, the whole Total stays open on 2000 and the paid fields on the
                // receipt keep their defaults.
                if (r.PaidAmount > 0)
                {
                    // A payment must name a tender, and an on-account tender is refused because it
                    // would mean no payment at all.
                    var paid = (Tender?)r.PaidWith ?? throw new DomainException("payment.tender_required", "Choose how the supplier was paid.");
                    if (paid == Tender.OnAccount)
                        throw new DomainException("payment.bad_tender", "An on-account purchase is simply an unpaid one; leave the payment at zero.");
                    if (paid == Tender.Advance)
                    {
                        // Paying from advance needs enough balance on account 1160 for this
                        // supplier. The message floors a negative balance at zero, so -200 shows
                        // as Rs 0.
                        var advance = await _ledger.PartyBalanceAsync("1160", supplier.Id, ct);
                        if (r.PaidAmount > advance)
                            throw new DomainException("advance.insufficient",
                                $"{supplier.Name} holds Rs {Money.Format(Math.Max(0, advance))} of advance from you.",
                                new Dictionary<string, object?> { ["available"] = advance, ["requested"] = r.PaidAmount });
                    }

                    // A cash payment makes money OUT of the drawer and is stamped with the counter's shift.
                    Guid? payShift = null;
                    // Only a cash payment needs a counter and its single open shift in the actor's
                    // branch. Other tenders are not tied to a shift.
                    if (paid == Tender.Cash)
                    {
                        var counterId = r.CounterId ?? throw new DomainException("payment.counter_required", "Choose the counter whose drawer paid the cash.");
                        payShift = (await _db.Shifts.AsNoTracking().SingleOrDefaultAsync(
                                           s => s.CounterId == counterId && s.BranchId == actor.BranchId && s.Status == ShiftStatus.Open, ct)
                                       ?? throw new DomainException("shift.not_open", "Open a shift on that counter before paying cash from its drawer."))
                                   .Id;
                    }
                    // The money account is resolved for the tender, taken from the request or
                    // chosen by the service. Errors are reported against paidMoneyAccountId.
                    var from = await _moneyAccounts.ChooseAsync(actor.TenantId, paid, r.PaidMoneyAccountId, ct, null, "paidMoneyAccountId");
                    receipt.PaidAmount = r.PaidAmount;
                    receipt.PaidWith = paid;
                    receipt.PaidMoneyAccountId = from.MoneyAccountId;
                    receipt.PaidMoneyAccountName = from.Name;
                    // A cash payment's shift replaces any shift that ChargesAsync already set from
                    // cash charges. Both come from the same counter's open shift.
                    receipt.ShiftId = payShift ?? receipt.ShiftId;
                    // The payment clears part of the payable just credited, so the supplier's open
                    // amount becomes Total minus PaidAmount.
                    draft.Debit("2000", r.PaidAmount, PartyType.Supplier, supplier.Id);
                    // An advance payment credits the supplier's advance account instead of a money
                    // account, and carries no shift.
                    if (paid == Tender.Advance)
                        draft.Credit("1160", r.PaidAmount, PartyType.Supplier, supplier.Id);
                    else
                        draft.Credit(from.AccountCode, r.PaidAmount, null, null,
                                     paid == Tender.Cash ? payShift : null, paid);
                }

                // Charges on the bill are skipped here because they are already inside Total on
                // 2000. Each other charge credits the account it was paid from, with its shift
                // only when paid in cash.
                foreach (var (kept, account) in chargeLines.Where(c => !c.Charge.OnSupplierBill))
                    draft.Credit(account, kept.Amount, null, null, kept.Tender == Tender.Cash ? kept.ShiftId : null,
                                 kept.Tender);

                // The receipt is added to the context before the journal is posted against its id
                // and number.
                _db.PurchaseReceipts.Add(receipt);
                // One journal entry carries the inventory, payable, payment and charge legs, and
                // its source is the receipt.
                await _journal.PostAsync(actor, receipt.BusinessDate, "purchase", receipt.Id, receipt.Number,
                    $"Purchase from {supplier.Name}", draft, ct);
                // The location's name is looked up once and copied into every line of the event.
                var place = await StockPlaces.NameAsync(_db, receipt.LocationId, ct);

                // The event carries the full posted state, including charges, lots per line and
                // the purchase order's resulting state, so readers need not load the receipt.
                await _outbox.AddAsync(actor, "purchase_receipt.posted", "purchase_receipt", receipt.Id,
                    new { receipt.Id, receipt.Number, receipt.SupplierId, receipt.BusinessDate,
                          receipt.Total, receipt.PaidAmount, receipt.PaidMoneyAccountId, receipt.PaidMoneyAccountName, receipt.PaidWith,
                          PurchaseOrderState = order is null ? null : PurchaseOrderService.State(order),
                          receipt.ChargesTotal, receipt.ChargesOnBill, receipt.ChargesMethod,
                          Charges = receipt.Charges.Count == 0 ? null : receipt.Charges.OrderBy(c => c.LineNo)
                              .Select(c => new { c.Kind, c.Description, c.Amount, c.OnSupplierBill, c.Tender, c.MoneyAccountId, c.MoneyAccountName, c.ShiftId }).ToList(),
                          Lines = receipt.Lines.Select(l => new { l.Id, l.ProductId, l.UnitCode, l.Factor, l.Qty, l.FreeQty, l.BaseQty,
                                                                  l.UnitCost, l.Net, l.PurchaseOrderLineId, receipt.LocationId,
                                                                  LocationName = place, l.LandedCost, l.ProductUnitId, l.Gross,
                                                                  l.Discount, l.ExpiryDate, l.BatchNo,
                                                                  Lots = lineLots[l].Count == 0 ? null : lineLots[l]
                                                                      .Select(x => new { x.ExpiryDate, x.BatchNo, x.Qty }).ToList() }),
                          SupplierInvoiceNo = receipt.SupplierInvoiceNo,
                          SupplierInvoiceDate = receipt.SupplierInvoiceDate,
                          receipt.ShiftId, receipt.ChargesPaidCash,
                          receipt.GrossTotal, receipt.DiscountTotal, receipt.StaffId,
                          StaffName = actor.StaffName, receipt.CommandId }, ct, 1);

                // The result is recorded last, under the same hash, so a later retry of this
                // CommandId returns this receipt's id at the replay check.
                _guard.Record(actor, r.CommandId, "purchase.post", hash, "purchase_receipt", receipt.Id);
                return receipt.Id;
            }, ct);
            // A replayed command also ends here, returning the earlier receipt as it now stands.
            return await GetAsync(actor, id, ct);
        }

        // The receipt's other charges: checked all together, each recorded with how it was paid and added to the
        // receipt's totals. A charge on the supplier's bill is owed to the supplier (account 2000); any other was
        // paid from a money account, and cash from the counter's open shift. Returns each charge with the account
        // it credits.
        private async Task<IReadOnlyList<(PurchaseCharge Charge, string AccountCode)>> ChargesAsync(
            Actor actor, PurchaseReceipt receipt, PostPurchaseRequest r, StoreSettings settings, CancellationToken ct)
        {
            // With no charges the method returns at once. ChargesMethod, ChargesTotal and the
            // shift stay as they were, and CheckCharges is not called.
            var given = (r.Charges ?? []).ToList();
            if (given.Count == 0) return [];

            // All charges are validated together before any is recorded, so one bad charge refuses
            // them all with every field error listed.
            var method = CheckCharges(given, r.ChargesMethod, settings);
            var lines = new List<(PurchaseCharge, string)>();
            // The shift is looked up at most once, on the first cash charge, and reused by every
            // later cash charge.
            Guid? shift = null;
            var lineNo = 0;
            // The index keeps the request position for error keys such as
            // charges[1].moneyAccountId.
            foreach (var (input, index) in given.Select((c, i) => (c, i)))
            {
                // The kind is stored trimmed and lower-cased, the same form CheckCharges
                // validated. An empty description is stored as null.
                var charge = new PurchaseCharge
                {
                    Id = Ids.New(), ReceiptId = receipt.Id, LineNo = ++lineNo,
                    Kind = input.Kind.Trim().ToLowerInvariant(),
                    Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim(),
                    Amount = input.Amount, OnSupplierBill = input.OnSupplierBill
                };
                // A charge on the bill keeps 2000 as its account. PostAsync never credits it
                // separately, because it is already inside the receipt Total.
                var account = "2000";
                if (input.OnSupplierBill)
                {
                    // The supplier's own word: account 2000, and added to the base cost the same.
                    receipt.ChargesOnBill += input.Amount;
                }
                else
                {
                    // CheckCharges has already required a known tender for every charge not on the
                    // bill, so the Value read cannot fail here.
                    var tender = (Tender)input.Tender!.Value;
                    if (tender == Tender.Cash)
                    {
                        // The same rule as the receipt's own payment: money out of THIS drawer only - pulled
                        // from the counter's open till, which is what being stamped with the shift means.
                        var counterId = r.CounterId ?? throw new DomainException("payment.counter_required",
                            "Choose the counter whose drawer paid the cash.");
                        // The counter comes from the receipt request, so every cash charge and the
                        // cash payment draw on the same drawer.
                        shift ??= (await _db.Shifts.AsNoTracking().SingleOrDefaultAsync(
                                     s => s.CounterId == counterId && s.BranchId == actor.BranchId && s.Status == ShiftStatus.Open, ct)
                                 ?? throw new DomainException("shift.not_open",
                                     "Open a shift on that counter before paying cash from its drawer.")).Id;
                        charge.ShiftId = shift;
                        // Cash charges are totalled apart so CashPaid can add them to the
                        // receipt's own cash payment.
                        receipt.ChargesPaidCash += input.Amount;
                    }

                    // Each charge may name its own money account. Errors are keyed to that
                    // charge's position.
                    var chosen = await _moneyAccounts.ChooseAsync(actor.TenantId, tender,
                        input.MoneyAccountId, ct, null, $"charges[{index}].moneyAccountId");
                    charge.Tender = tender;
                    charge.MoneyAccountId = chosen.MoneyAccountId;
                    charge.MoneyAccountName = chosen.Name;
                    account = chosen.AccountCode;
                }

                // ChargesTotal includes charges both on and off the bill, and it is the amount
                // spread over the lines as landed cost.
                receipt.ChargesTotal += input.Amount;
                receipt.Charges.Add(charge);
                lines.Add((charge, account));
            }

            // The method validated by CheckCharges is stored, either the request's or the
            // setting's.
            receipt.ChargesMethod = method;
            // The charge shift is set only when the receipt has none. PostAsync later overrides it
            // with the payment shift for a cash payment.
            receipt.ShiftId ??= shift;
            return lines;
        }

        /// <summary>
        /// The lots a purchase line brings in: nothing at all for an item that does not track expiry, one row for
        /// something that does without any breakdown, else the buyer's own split - its quantities adding up to
        /// EXACTLY the line's base quantity, because the stock rows the line moves into are created from them.
        /// Expired stock and a missing date are refused with a named error.
        /// </summary>
        private static IReadOnlyList<LotSpec> LotsOf(PurchaseLineInput input, Product product, decimal baseQty,
            DateOnly today, int index)
        {
            // Field errors are collected and thrown together, but an expired date or a missing
            // required date throws at once.
            var errors = new Dictionary<string, object?>();
            // Only a non-empty Lots list counts as a split. Otherwise one lot is made from the
            // line's own expiry and batch, carrying the whole base quantity.
            var typed = input.Lots is { Count: > 0 };
            var lots = typed
                ? input.Lots!.Select(l => new LotSpec(l.ExpiryDate, l.BatchNo, l.Qty)).ToList()
                : [new LotSpec(input.ExpiryDate, input.BatchNo, baseQty)];

            // Each lot is checked against the rules below in turn.
            for (var i = 0; i < lots.Count; i++)
            {
                var l = lots[i];
                // Keys name the lot inside the line when lots were given, and the line itself
                // otherwise.
                var field = typed ? $"lines[{index}].lots[{i}]" : $"lines[{index}]";
                // The batch length is checked after trimming, with a limit of 40 characters.
                if (l.BatchNo is { } batch && batch.Trim().Length > 40)
                    errors[$"{field}.batchNo"] = $"Keep the batch number to {40} characters.";
                // A date before the business date is refused even for items that do not track
                // expiry. A date equal to today is accepted.
                if (l.ExpiryDate is { } dated && dated < today)
                    throw new DomainException("purchase.expired",
                        $"'{product.DisplayName}' expired on {dated:dd-MM-yyyy}: expired goods are not received into stock.",
                        new Dictionary<string, object?> { ["productId"] = product.Id, [$"{field}.expiryDate"] = "Already past." });
                // Expiry tracking requires a date on every lot, or on the line when no lots were
                // given.
                if (product.TrackExpiry && l.ExpiryDate is null)
                    throw new DomainException("purchase.expiry_required",
                        $"Enter the expiry date printed on '{product.DisplayName}'.",
                        new Dictionary<string, object?> { ["productId"] = product.Id, [$"{field}.expiryDate"] = "Enter the date printed on the goods." });
                // Lot quantities are in base units, must be above zero and may have at most three
                // decimals. For example, 2.5 passes and 2.5004 fails.
                if (typed && (l.Qty <= 0 || Math.Round(l.Qty, 3) != l.Qty))
                    errors[$"{field}.qty"] = "Enter how many of the line's base units are of this lot (above 0, at most 3 decimals).";
            }

            // The sum is compared only when each lot passed, so a bad quantity is not reported
            // twice. For example, lots of 6 and 5 against 12 base units are refused as adding up
            // to 11.
            if (typed && errors.Count == 0 && lots.Sum(l => l.Qty) != baseQty)
                errors[$"lines[{index}].lots"] =
                    $"The lots of '{product.DisplayName}' add up to {Qty.Format(lots.Sum(l => l.Qty))}; the line brings in {Qty.Format(baseQty)}.";
            // The batch, quantity and sum errors are raised here together.
            if (errors.Count > 0)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
            // A split is refused for an untracked item, but only after the field checks above have
            // passed.
            if (!product.TrackExpiry && typed)
                throw new DomainException("purchase.lots_not_tracked",
                    $"'{product.DisplayName}' does not track expiry: receive it as one line, without lots.",
                    new Dictionary<string, object?> { ["productId"] = product.Id });
            // Untracked items return no lots. The line then takes its expiry and batch from the
            // input, and stock is received with no lot rows.
            return product.TrackExpiry ? lots : [];
        }

        /// <summary>
        /// What is given against a receipt as charges is valid: at most ten, each a known kind and a positive
        /// amount, a charge on the supplier's bill with no way of paying of its own and any other with a known
        /// tender; the method is the setting's when none is given. `forLater` needs at least one charge.
        /// </summary>
        internal static string CheckCharges(IReadOnlyList<PurchaseChargeInput> given, string? requestedMethod,
            StoreSettings settings, bool forLater = false)
        {
            // Every rule adds to one dictionary, so the caller sees all field errors in one
            // exception.
            var errors = new Dictionary<string, object?>();
            // forLater is the only case where an empty list is an error. For receipts, an empty
            // list never reaches here.
            if (forLater && given.Count == 0)
                errors["charges"] = "Add at least one charge: its kind and amount.";
            // An empty list and more than ten charges write the same key, but both cannot happen
            // at once.
            if (given.Count > 10)
                errors["charges"] = $"A purchase takes at most {10} charges: add the rest together.";
            // The method comes from the request, or from the buying settings when none is given,
            // then it is trimmed and lower-cased before the check.
            var method = (requestedMethod ?? PriveLio.Application.Settings.BuyingSettingsService.BuyingOf(settings).LandedCostMethod).Trim().ToLowerInvariant();
            // The error key depends on the caller's field name: method for later charges,
            // chargesMethod on a receipt.
            if (!BuyingSettingsDto.MethodChoices.Contains(method)) errors[forLater ? "method" : "chargesMethod"] = "Use value or quantity.";
            // Each charge is checked by position, so errors are keyed to the charge they concern.
            for (var i = 0; i < given.Count; i++)
            {
                var c = given[i];
                // A null kind is treated as empty and so fails the check.
                var kind = (c.Kind ?? string.Empty).Trim().ToLowerInvariant();
                if (!PurchaseCharges.Kinds.Contains(kind)) errors[$"charges[{i}].kind"] = "Use freight, loading or other.";
                // The amount must be above zero, have at most two decimals and be no more than
                // 100,000,000. For example, 10.505 fails and 10.50 passes.
                if (c.Amount <= 0 || Math.Round(c.Amount, 2) != c.Amount || c.Amount > 100_000_000m)
                    errors[$"charges[{i}].amount"] = "Enter the charge in rupees: above 0, with at most 2 decimals.";
                // The description is limited to 120 characters after trimming.
                if (c.Description is { } note && note.Trim().Length > 120)
                    errors[$"charges[{i}].description"] = $"Keep what it was to {120} characters.";
                // A charge on the bill must carry no tender and no money account, and is then
                // exempt from the tender check.
                if (c.OnSupplierBill)
                {
                    // A charge on the supplier's bill is owed with the bill: it has no way of paying of its own.
                    if (c.Tender is not null || c.MoneyAccountId is not null)
                        errors[$"charges[{i}].tender"] = "A charge on the supplier's bill is owed to the supplier with the bill: it has no way of paying of its own.";
                    // Skipping here keeps a charge on the bill from also being asked for a tender.
                    continue;
                }
                // A charge off the bill needs a tender from the allowed set. A missing tender gets
                // the same message as an unknown one.
                if (c.Tender is not { } tender || !PurchaseCharges.Tenders.Contains(tender))
                    errors[$"charges[{i}].tender"] = "Choose how it was paid: cash, bank transfer, card, EasyPaisa or JazzCash.";
            }

            // The full error set is thrown before the method is returned, so a valid method is
            // never returned with bad charges.
            if (errors.Count > 0)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
            // The returned method is the cleaned value, and ChargesAsync stores it on the receipt.
            return method;
        }

        /// <summary>
        /// Performs no permission check of its own. PostAsync and DetailAsync check permissions
        /// before calling it.
        /// </summary>
        public async Task<PurchaseDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
        {
            // The read is limited to the actor's tenant, so an id from another tenant is not
            // found.
            var p = await _db.PurchaseReceipts.AsNoTracking().Include(x => x.Lines).Include(x => x.Charges)
                        .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Purchase receipt", id);
            // The receipt's own open item on the supplier's account: what is still due on it and the settlements
            // against it.
            var basis = await Parties.OpenItems.ChargesAsync(_db, actor.TenantId, PartyType.Supplier, p.SupplierId, ct);
            // Due and settlements come from this receipt's own item among the supplier's open
            // items. When no item matches, Due is 0 and settlements are empty.
            var charge = basis.FirstOrDefault(c => c.SourceType == "purchase" && c.SourceId == p.Id);
            // The staff name is read separately and may be null if no staff row matches.
            var staff = await _db.Staff.AsNoTracking().Where(s => s.Id == p.StaffId).Select(s => s.DisplayName).SingleOrDefaultAsync(ct);
            // Only the order's number is read, and only when the receipt is linked to one.
            var order = p.PurchaseOrderId is { } orderId
                ? await _db.PurchaseOrders.AsNoTracking().Where(o => o.Id == orderId).Select(o => o.Number).SingleOrDefaultAsync(ct)
                : null;
            // The reversal's journal number: its source type names the document it undoes.
            var reversal = p.Status == DocumentStatus.Voided
                ? await _db.JournalEntries.AsNoTracking().Where(e => e.SourceType == "purchase_void" && e.SourceId == p.Id).Select(e => e.Number).FirstOrDefaultAsync(ct)
                : null;
            // The charges billed later against this receipt, recorded apart from the ones it was posted with.
            var later = await LaterChargeService.ForReceiptAsync(_db, p.Id, ct);
            // The lots each line came in by, read back as the stock rows describe them.
            var lots = await StockLots.TakenByLinesAsync(_db, "purchase", p.Id, ct);
            // Supplier changes are read oldest first so they line up with their journal entries.
            var changes = await _db.PurchaseSupplierChanges.AsNoTracking().Where(c => c.ReceiptId == p.Id)
                .OrderBy(c => c.ChangedAtUtc).ToListAsync(ct);
            // The journal each switch posted: source type names it, and one switch is one entry, so changes and
            // entries meet in first-moved order.
            var moves = changes.Count == 0 ? [] : await _db.JournalEntries.AsNoTracking()
                .Where(e => e.SourceType == "purchase_supplier_change" && e.SourceId == p.Id)
                .OrderBy(e => e.PostedAtUtc).Select(e => e.Number).ToListAsync(ct);
            // The base DTO is filled here with what only a live read can supply. Lines gain their
            // lots when stock rows exist for them. A supplier change with no matching journal at
            // its position shows no journal number.
            return ToDto(p) with
            {
                Due = charge?.Due ?? 0, Settlements = charge?.Settlements ?? [], StaffName = staff, Notes = p.Notes,
                SupplierInvoiceDate = p.SupplierInvoiceDate,
                PurchaseOrderNumber = order,
                Void = VoidOf(p, reversal),
                LaterCharges = later.Count == 0 ? null : later,
                Lines = ToDto(p).Lines.Select(l => lots.TryGetValue(l.Id, out var ls) ? l with { Lots = ls } : l).ToList(),
                SupplierChanges = changes.Count == 0 ? null : changes.Select((c, i) =>
                    new PurchaseSupplierChangeDto(c.ChangedAtUtc, c.FromSupplierName, c.ToSupplierName, c.Amount,
                        c.Reason, c.StaffName, i < moves.Count ? moves[i] : null)).ToList()
            };
        }

        /// <summary>
        /// The void block a voided receipt shows - null for a live one.
        /// </summary>
        internal static DocumentVoidDto? VoidOf(PurchaseReceipt p, string? journalNumber = null)
            => p.Status == DocumentStatus.Voided && p.VoidedAtUtc is { } at
                ? new DocumentVoidDto(at, p.VoidedByName ?? string.Empty, p.VoidReason ?? string.Empty,
                    CashPaid(p), journalNumber)
                : null;

        /// <summary>
        /// Cash this receipt paid OUT at the counter: what it was paid WITH when that was cash, plus any charge paid
        /// out of the drawer.
        /// </summary>
        internal static decimal CashPaid(PurchaseReceipt p)
            => (p.PaidWith == Tender.Cash ? p.PaidAmount : 0) + p.ChargesPaidCash;

        /// <summary>
        /// Widens access to anyone who may post purchases, make payments or view reports, then
        /// reads the receipt the same way PostAsync does.
        /// </summary>
        public async Task<PurchaseDto> DetailAsync(Actor actor, Guid id, CancellationToken ct)
        {
            actor.RequireAny("purchase.post", "payment.make", "reports.view");
            return await GetAsync(actor, id, ct);
        }

        // The purchase list, newest first, with what is still due on each receipt.
        public async Task<PurchaseListDto> ListAsync(Actor actor, DateOnly? from, DateOnly? to, Guid? supplierId, string? q, bool unpaid, int page, int pageSize, CancellationToken ct, string? status = null)
        {
            // Listing needs the same permissions as DetailAsync.
            actor.RequireAny("purchase.post", "payment.make", "reports.view");
            // The list is always limited to the actor's tenant. Each filter below narrows the
            // query only when it is given.
            var docs = _db.PurchaseReceipts.AsNoTracking().Where(x => x.TenantId == actor.TenantId);
            if (from is { } f) docs = docs.Where(x => x.BusinessDate >= f);
            if (to is { } t) docs = docs.Where(x => x.BusinessDate <= t);
            if (supplierId is { } sid) docs = docs.Where(x => x.SupplierId == sid);
            // The search matches part of the receipt number, the supplier name or the supplier
            // bill number, ignoring case.
            if (!string.IsNullOrWhiteSpace(q))
            {
                var term = q.Trim().ToLower();
                docs = docs.Where(x => x.Number.ToLower().Contains(term) || x.SupplierName.ToLower().Contains(term)
                                       || (x.SupplierInvoiceNo != null && x.SupplierInvoiceNo.ToLower().Contains(term)));
            }
            // An empty status lists every receipt. Any value other than posted or voided is
            // refused as a field error.
            docs = status switch
            {
                null or "" => docs,
                "voided" => docs.Where(x => x.Status == DocumentStatus.Voided),
                "posted" => docs.Where(x => x.Status == DocumentStatus.Posted),
                _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?> { ["status"] = "Choose posted or voided." })
            };

            // One projection, one query; the rows are classified in memory.
            var rows = await docs.Select(x => new
            {
                x.Id, x.Number, x.SupplierId, x.SupplierName, x.SupplierInvoiceNo, x.BusinessDate, x.PostedAtUtc,
                Lines = x.Lines.Count, x.Total, x.PaidAmount, x.Status, x.PaidWith,
                x.VoidedAtUtc, x.VoidedByName, x.VoidReason, x.ChargesPaidCash
            }).ToListAsync(ct);
            // What is still due on each receipt, from the supplier's open items.
            var due = (await Parties.OpenItems.AllChargesAsync(_db, actor.TenantId, PartyType.Supplier, supplierId, ct, null))
                .Where(c => c.SourceType == "purchase").ToDictionary(c => c.SourceId, c => c.Due);

            // A receipt missing from the open items shows Due 0. The void block repeats the
            // CashPaid sum from the projected fields. The unpaid filter and the newest-first order
            // are applied before paging, so every page works from the same list.
            var all = rows.Select(x => new PurchaseSummaryDto(x.Id, x.Number, x.SupplierId, x.SupplierName, x.SupplierInvoiceNo,
                    x.BusinessDate, x.PostedAtUtc, x.Lines, x.Total, x.PaidAmount,
                    due.GetValueOrDefault(x.Id), x.Status.ToString().ToLowerInvariant(),
                    x.Status == DocumentStatus.Voided && x.VoidedAtUtc is { } at
                        ? new DocumentVoidDto(at, x.VoidedByName ?? string.Empty, x.VoidReason ?? string.Empty,
                            (x.PaidWith == Tender.Cash ? x.PaidAmount : 0) + x.ChargesPaidCash, null)
                        : null))
                .Where(r => !unpaid || r.Due > 0)
                .OrderByDescending(x => x.PostedAtUtc).ToList();

            // A voided invoice wrote no payable and its settlements died with it: it was never owed.
            page = Math.Max(1, page); pageSize = Math.Clamp(pageSize, 1, 200);
            // Totals cover every non-void row matching the filters across all pages, not just the
            // page returned. A page below 1 becomes 1, and the page size is held between 1 and
            // 200, so 500 becomes 200.
            var sales = all.Where(r => r.Void is null).ToList();
            return new PurchaseListDto(
                all.Skip((page - 1) * pageSize).Take(pageSize).ToList(), page, pageSize, all.Count,
                sales.Sum(r => r.Total), sales.Sum(r => r.PaidAtReceipt), sales.Sum(r => r.Due));
        }

        /// <summary>
        /// Builds the DTO from the stored receipt alone: lines and charges are ordered by LineNo,
        /// and every line's lots are null. Due and the other live fields are left as zero or null
        /// until GetAsync fills them with a with expression.
        /// </summary>
        private static PurchaseDto ToDto(PurchaseReceipt p)
            => new(p.Id, p.Number, p.SupplierId, p.SupplierName, p.SupplierInvoiceNo, p.BusinessDate, p.PostedAtUtc,
                p.GrossTotal, p.DiscountTotal, p.Total, p.PaidAmount, (TenderDto?)p.PaidWith,
                p.Status.ToString().ToLowerInvariant(),
                p.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseLineDto(l.Id, l.LineNo, l.ProductId, l.Sku, l.Description,
                    l.UnitCode, l.Factor, l.Qty, l.FreeQty, l.BaseQty, l.UnitCost, l.Gross, l.Discount, l.Net, l.ExpiryDate,
                    l.LandedCost, l.BatchNo, null)).ToList(),
                0, null, null, null, null, null, null,
                p.PaidMoneyAccountId, p.PaidMoneyAccountName, p.ChargesTotal, p.ChargesOnBill, p.ChargesMethod,
                p.Charges.Count == 0 ? null : p.Charges.OrderBy(c => c.LineNo)
                    .Select(c => new PurchaseChargeDto(c.Kind, c.Description, c.Amount, c.OnSupplierBill, (TenderDto?)c.Tender, c.MoneyAccountName)).ToList(),
                null, null);
    }
