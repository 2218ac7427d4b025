using System.Linq;
using PriveLio.Application.Posting;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Stock sent from this branch to another, and stock another branch sent here counted in.
///
/// Dispatch takes the goods out of the sending branch's stock, lot by lot, and into stock in
/// transit. When they are counted in here, each one is matched to a product row this branch
/// already has, or made one.
/// </summary>
public sealed class BranchTransferService(
    IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering, StockLedger stock,
    JournalPoster journal, Outbox outbox, Audit audit, Catalog.CatalogService catalog, IClock clock,
    PriveLio.Application.Identity.ApprovalService approvals)
{
    /// <summary>Branches this one knows — the send form names them by branch code.</summary>
    public async Task<IReadOnlyList<PeerBranchInfoDto>> BranchesAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("stock.view");
        return await db.PeerBranches.AsNoTracking().OrderBy(b => b.Code)
            .Select(b => new PeerBranchInfoDto(b.CloudBranchId, b.Code, b.Name)).ToListAsync(ct);
    }

    /// <summary>Send goods to another branch: out of stock now, stock-in-transit and a journal.</summary>
    public async Task<BranchTransferDto> DispatchAsync(Actor actor, DispatchBranchTransferRequest r, CancellationToken ct)
    {
        actor.Require("stock.adjust");
        var hash = RequestHash.Of(r);
        var id = await uow.WriteAsync(async () =>
        {
            var prior = await guard.ExistingResultAsync(r.CommandId, "branch_transfer.dispatch", hash, ct);
            if (prior is { } priorId) return priorId;

            if (r.Lines is not { Count: > 0 })
                throw new DomainException("branch_transfer.empty", "Add at least one item to send.");

            var peer = await db.PeerBranches.AsNoTracking()
                .SingleOrDefaultAsync(b => b.CloudBranchId == r.ToCloudBranchId, ct);
            if (peer is null)
                throw new DomainException("branch_transfer.unknown_branch",
                    "That branch is not known here yet. Sync with PriveLio Cloud first.");

            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            var from = await db.Locations.AsNoTracking()
                .SingleOrDefaultAsync(l => l.Id == (r.FromLocationId ?? settings.DefaultLocationId)
                    && l.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException("Location", r.FromLocationId ?? settings.DefaultLocationId);

            var now = clock.UtcNow;
            var businessDate = clock.BusinessDate(now);
            var number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "branch_transfer",
                $"{branch.Code}-BT", ct);
            var transfer = new BranchTransfer
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                ToCloudBranchId = peer.CloudBranchId,
                ToStoreBranchId = peer.StoreBranchId,
                ToBranchCode = peer.Code,
                ToBranchName = peer.Name,
                FromLocationId = from.Id,
                Number = number,
                Reason = string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim(),
                BusinessDate = businessDate,
                DispatchedAtUtc = now,
                Status = BranchTransferStatus.Dispatched,
                CommandId = r.CommandId,
                StaffId = actor.StaffId,
            };
            // Dispatching is what takes stock out of the selling branch, so where the shop asks for
            // it the transfer has to be approved before that happens (Settings › Stock & buying).
            PriveLio.Application.Identity.ApprovalUse? taken = null;
            if (settings.TransferSendApproval && !actor.Can("branch_transfer.approve"))
            {
                taken = await approvals.UseAsync(actor, r.ApprovalId, "branch_transfer",
                    PriveLio.Application.Identity.ApprovalSubjects.BranchTransfer(r), ct);
                if (taken is null || !taken.Actor.Can("branch_transfer.approve"))
                    throw new PermissionDeniedException("branch_transfer.approve",
                        "This shop asks for a manager's approval before goods are sent to another branch " +
                        "(Settings › Stock & buying). A manager can approve this transfer.",
                        new Dictionary<string, object?> { ["branch"] = peer.Code });
                transfer.ApprovedByName = taken.ApproverName;
            }

            // The products sent, with their units, prices and barcodes, and the names of their brands.
            var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.AsNoTracking()
                .Include(x => x.Units).Include(x => x.Prices).Include(x => x.Barcodes)
                .Where(p => p.TenantId == actor.TenantId && ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, ct);
            var brandIds = products.Values.Where(p => p.BrandId.HasValue).Select(p => p.BrandId!.Value)
                .ToList();
            var brands = await db.Brands.AsNoTracking()
                .Where(p => brandIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

            var items = new List<TransferItemPayload>();
            var lineNo = 0;
            foreach (var input in r.Lines)
            {
                var product = products.GetValueOrDefault(input.ProductId)
                    ?? throw new NotFoundException("Product", input.ProductId);
                var stocked = NonStockItems.RequireStocked(product, "sent to another branch");
                var unit = stocked.Units.SingleOrDefault(u => u.Id == input.UnitId)
                    ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{stocked.DisplayName}'.");
                // Whole pieces if the selling branch sells whole pieces; loose quantities pass as
                // entered (UnitConversion).
                var baseQty = UnitConversion.ToBase(Qty.Positive(input.Qty, "quantity"), unit, stocked.AllowFractionalBase);
                var l = new BranchTransferLine
                {
                    Id = Ids.New(),
                    TransferId = transfer.Id,
                    LineNo = ++lineNo,
                    ProductId = stocked.Id,
                    Sku = stocked.Sku,
                    Description = stocked.DisplayName,
                    UnitCode = unit.Code,
                    Factor = unit.FactorToBase,
                    Qty = input.Qty,
                    BaseQty = baseQty,
                };

                // Out of this branch's stock at the sending location; what comes back is the value
                // of what was taken, and the lots it was taken from are collected.
                var lots = new List<LotTake>();
                l.Value = await stock.IssueFromAsync(actor, from.Id, stocked.Id, StockState.Sellable,
                    $"{stocked.DisplayName} at {from.Name}", baseQty, MovementType.TransferOut,
                    new MovementSource("branch_transfer", transfer.Id, l.Id, businessDate, null),
                    new UnitSnapshot(unit.Code, input.Qty, unit.FactorToBase), ct,
                    null, lots);
                // The lots taken, by expiry and batch, go with the line.
                var expiryLots = lots.GroupBy(t => new { t.ExpiryDate, t.BatchNo })
                    .Select(g => new PriveLio.Contracts.V1.LotDto(g.Key.ExpiryDate, g.Key.BatchNo,
                        g.Sum(t => t.Qty))).ToList();
                l.LotsJson = expiryLots.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(expiryLots,
                    PriveLio.Contracts.ApiJson.Options);
                transfer.Lines.Add(l);

                // What has to be sent for the other branch to re-create the item when it has not
                // seen it before. The barcode it carries here comes along with it.
                var homeUnit = stocked.BaseUnit;
                items.Add(new TransferItemPayload(l.Id, stocked.Id, stocked.Sku,
                    stocked.Kind == ProductKind.NonStock ? "non_stock" : "goods",
                    stocked.Title, stocked.Variant, stocked.UrduName, Gs1Barcode(stocked),
                    stocked.BrandId is { } brandId ? brands.GetValueOrDefault(brandId) : null,
                    stocked.Category, stocked.AllowFractionalBase, homeUnit.Code, homeUnit.Name,
                    Current(stocked, homeUnit.Id, PriceTier.Retail, businessDate),
                    Current(stocked, homeUnit.Id, PriceTier.Wholesale, businessDate),
                    unit.Code, input.Qty, baseQty, l.Value,
                    // The tax rate and schedule it was sold at here, so a re-created item keeps them.
                    stocked.TaxRate, stocked.PctCode, stocked.ThirdSchedule,
                    expiryLots.Count == 0 ? null : expiryLots));
            }
            transfer.ValueTotal = transfer.Lines.Sum(l => l.Value);
            db.BranchTransfers.Add(transfer);

            var draft = new JournalDraft()
                .Debit("1300", transfer.ValueTotal)
                .Credit("1200", transfer.ValueTotal);
            if (transfer.ValueTotal > 0)
                await journal.PostAsync(actor, businessDate, "branch_transfer", transfer.Id, transfer.Number,
                    $"Sent to {peer.Code}", draft, ct);

            var barcodes = PriveLio.Application.Settings.ProductSettingsService.BarcodesOf(settings);

            await outbox.AddAsync(actor, "branch_transfer.dispatched", "branch_transfer", transfer.Id,
                new TransferDispatchedPayload(transfer.Id, transfer.Number, actor.BranchId, peer.StoreBranchId,
                    businessDate, transfer.ValueTotal, transfer.Reason, items, null, null, from.Id, from.Name,
                    await SharesBarcodeRulesAsync(db, ct),
                    barcodes.MakesEan ? barcodes.OwnBarcodePrefix : null, transfer.StaffId, actor.StaffName,
                    transfer.CommandId,
                    transfer.ApprovedByName),
                ct, 1);
            audit.Record(actor, actor.TenantId, "branch_transfer.dispatch", "branch_transfer", transfer.Id,
                null, new { transfer.Number, peer.Code, transfer.ValueTotal, lines = items.Count });

            guard.Record(actor, r.CommandId, "branch_transfer.dispatch", hash, "branch_transfer", transfer.Id);
            taken?.Complete("branch_transfer", transfer.Id);
            return transfer.Id;
        }, ct);

        return (await SentAsync(actor, ct, id)).Single();
    }

    /// <summary>Transfers this branch has sent — newest first.</summary>
    public async Task<IReadOnlyList<BranchTransferDto>> SentAsync(Actor actor, CancellationToken ct,
        Guid? onlyId = null)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var q = db.BranchTransfers.AsNoTracking().Include(t => t.Lines)
            .Where(t => t.TenantId == actor.TenantId);
        if (onlyId is { } id) q = q.Where(t => t.Id == id);
        return (await q.OrderByDescending(t => t.DispatchedAtUtc).Take(100).ToListAsync(ct))
            .Select(t => new BranchTransferDto(t.Id, t.Number, t.ToBranchName + " (" + t.ToBranchCode + ")",
                Word(t.Status), t.BusinessDate, t.DispatchedAtUtc, t.Reason, t.ValueTotal, t.ReceivedValue,
                t.ReceiptNumber, t.ReceivedAtUtc,
                t.Lines.OrderBy(l => l.LineNo).Select(l => new BranchTransferLineDto(l.Id, l.ProductId, l.Sku,
                    l.Description, l.UnitCode, l.Qty, l.BaseQty, l.Value,
                    l.ReceivedBaseQty)).ToList(), t.ApprovedByName))
            .ToList();
    }

    /// <summary>What was sent in this order, as it is listed.</summary>
    public async Task<BranchTransferDto> SentOneAsync(Actor actor, Guid id, CancellationToken ct) =>
        (await SentAsync(actor, ct, id)).SingleOrDefault()
        ?? throw new NotFoundException("Branch transfer", id);

    /// <summary>What was sent here and is waiting to be counted in.</summary>
    public async Task<IncomingTransferDto> IncomingOneAsync(Actor actor, Guid id, CancellationToken ct) =>
        (await IncomingAsync(actor, all: true, ct, id)).SingleOrDefault()
        ?? throw new NotFoundException("Incoming transfer", id);

    /// <summary>Orders sent here: those waiting to be counted in, or all of them.</summary>
    public async Task<IReadOnlyList<IncomingTransferDto>> IncomingAsync(Actor actor, bool all, CancellationToken ct,
        Guid? onlyId = null)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var q = db.IncomingTransfers.AsNoTracking().Include(t => t.Lines)
            .Where(t => t.TenantId == actor.TenantId);
        if (onlyId is { } id) q = q.Where(t => t.Id == id);
        else if (!all) q = q.Where(t => t.Status == IncomingTransferStatus.Arrived);
        var rows = await q.OrderByDescending(t => t.ArrivedAtUtc).Take(100).ToListAsync(ct);
        var matcher = await ItemMatcher.CreateAsync(db, actor.TenantId, ct);
        var matches = new Dictionary<Guid, LineMatch>();
        foreach (var t in rows)
            foreach (var l in t.Lines)
                matches[l.Id] = t.Status == IncomingTransferStatus.Arrived || l.LocalProductId is null
                    ? await matcher.MatchAsync(t, l, ct)
                    : new LineMatch(l.MatchedBy ?? (l.LocalProductId == l.ProductId ? "same_item" : "barcode"),
                        l.LocalProductId);

        // What each suggested item is called here, and whether it keeps expiry dates.
        var localIds = matches.Values.Where(m => m.ProductId is not null).Select(m => m.ProductId!.Value)
            .Distinct().ToList();
        var locals = await db.Products.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId && localIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Title, p.Variant, p.Sku, Tracks = p.TrackExpiry && p.Kind == ProductKind.Goods })
            .ToDictionaryAsync(p => p.Id, ct);
        string? Local(Guid? id) => id is { } g && locals.TryGetValue(g, out var p)
            ? p.Title + (p.Variant is { Length: > 0 } v ? $" ({v})" : "") + " · " + p.Sku
            : null;

        return rows.Select(t => new IncomingTransferDto(t.Id, t.Number, t.FromBranchName + " (" + t.FromBranchCode + ")",
            Word(t.Status), t.ArrivedAtUtc, t.Reason, t.ValueTotal, t.ReceiptNumber, t.ReceivedAtUtc, t.ShortValue,
            t.Lines.OrderBy(l => l.LineNo).Select(l =>
            {
                var m = matches[l.Id];
                return new IncomingLineDto(l.Id, l.ProductId, l.Sku, l.Title, l.Variant ?? string.Empty,
                    l.BaseUnitCode, l.BaseQty, l.Value, l.ReceivedBaseQty, KnownHere: m.ProductId is not null,
                    Lots: BranchTransferService.SentLots(l),
                    TracksExpiryHere: m.ProductId is { } pid && locals.TryGetValue(pid, out var lp) && lp.Tracks,
                    Match: m.How, MatchProductId: m.ProductId, MatchTitle: Local(m.ProductId), MatchNote: m.Note,
                    SoldLoose: l.SoldLoose, UnitCode: l.UnitCode, Factor: l.Factor);
            }).ToList())).ToList();
    }

    private static Task<bool> SharesBarcodeRulesAsync(IStoreDb db, CancellationToken ct) =>
        db.SettingsLinks.AsNoTracking().AnyAsync(l => l.Section == "barcodes" && l.State == "follows", ct);

    /// <summary>
    /// Count arrived goods into stock; what is short is written off to 5100.
    ///
    /// Each goods line is matched to this branch's own catalogue — by its stable id, by an
    /// earlier match remembered, by its barcode, or as a new item. Receipts always use this
    /// branch's product id, so the two stock ledgers are never crossed.
    /// </summary>
    public async Task<IncomingTransferDto> ReceiveAsync(Actor actor, Guid id, ReceiveBranchTransferRequest r,
        CancellationToken ct)
    {
        actor.Require("stock.adjust");
        var hash = RequestHash.Of(new { id, r });
        await uow.WriteAsync(async () =>
        {
            var prior = await guard.ExistingResultAsync(r.CommandId, "branch_transfer.receive", hash, ct);
            if (prior is { }) return prior.Value;

            var t = await db.IncomingTransfers.Include(x => x.Lines)
                .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Incoming transfer", id);
            if (t.Status != IncomingTransferStatus.Arrived)
                throw new DomainException("branch_transfer.already_received",
                    $"{t.Number} was already counted in as {t.ReceiptNumber}.");

            var received = (r.Lines ?? []).ToDictionary(l => l.LineId, l => l.ReceivedBaseQty);
            var lots = (r.Lines ?? [])
                .Where(l => l.Lots is { Count: > 0 })
                .ToDictionary(l => l.LineId, l => l.Lots);
            var chosen = (r.Lines ?? []).Where(l => l.MapToProductId is not null || l.AddAsNew == true)
                .ToDictionary(l => l.LineId);
            var matcher = await ItemMatcher.CreateAsync(db, actor.TenantId, ct);
            if (received.Keys.Any(k => t.Lines.All(l => l.Id != k)))
                throw new DomainException("branch_transfer.unknown_line", "A counted line is not part of this transfer.");

            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var now = clock.UtcNow;
            var businessDate = clock.BusinessDate(now);

            t.ReceiptNumber = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "branch_receipt",
                $"{(await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct)).Code}-BR", ct);

            foreach (var line in t.Lines.OrderBy(l => l.LineNo))
            {
                var receivedQty = received.TryGetValue(line.Id, out var v) ? v : line.BaseQty;
                if (receivedQty < 0 || receivedQty > line.BaseQty)
                    throw new DomainException("branch_transfer.over_received",
                        $"Count between 0 and {Qty.Format(line.BaseQty)} {line.BaseUnitCode} of '{line.Title}': more than was sent cannot be received.");
                line.ReceivedBaseQty = receivedQty;
                // A line counted in full keeps the value it was sent at; a part of it is rounded
                // to money.
                line.ReceivedValue = receivedQty == line.BaseQty ? line.Value : Money.Round(line.Value * receivedQty / line.BaseQty);
                if (receivedQty <= 0) continue;

                var (productId, matchedBy) = await this.LocalProductAsync(actor, t, line,
                    chosen.GetValueOrDefault(line.Id), matcher, ct);
                line.LocalProductId = productId;
                line.MatchedBy = matchedBy;

                await stock.ReceiveAsync(actor, settings.DefaultLocationId, productId, StockState.Sellable,
                    receivedQty, line.ReceivedValue!.Value, MovementType.TransferIn,
                    new MovementSource("branch_receipt", t.Id, line.Id, businessDate, t.ReceiptNumber),
                    new UnitSnapshot(line.BaseUnitCode, receivedQty, 1m), ct,
                    ReceivedLots(line, receivedQty, lots.GetValueOrDefault(line.Id), businessDate));
            }
            t.ReceivedValue = t.Lines.Sum(l => l.ReceivedValue ?? 0m);
            t.ShortValue = t.ValueTotal - t.ReceivedValue;
            var receivedShort = t.Lines.Any(l => l.ReceivedBaseQty < l.BaseQty);
            if (receivedShort && !settings.TransferReceiveShort)
                throw new DomainException("branch_transfer.short_not_allowed",
                    "This shop counts in everything that was sent (Settings › Stock & buying). Count the " +
                    "transfer in full, then record what is missing as a stock adjustment.",
                    new Dictionary<string, object?>
                    {
                        ["items"] = t.Lines.Where(l => l.ReceivedBaseQty < l.BaseQty)
                            .Select(l => l.Title).ToList(),
                    });
            if (receivedShort && string.IsNullOrWhiteSpace(r.Note))
                throw new DomainException("branch_transfer.note_required",
                    "Some goods are short. Say what happened, e.g. two pieces missing from the carton.");
            t.Status = receivedShort ? IncomingTransferStatus.ReceivedShort : IncomingTransferStatus.Received;
            t.Note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim();
            t.ReceivedAtUtc = now;
            t.ReceivedBusinessDate = businessDate;
            t.ReceiveCommandId = r.CommandId;
            t.ReceivedBy = actor.StaffId;

            var draft = new JournalDraft()
                .Debit("1200", t.ReceivedValue!.Value)
                .Debit("5100", t.ShortValue!.Value)
                .Credit("1300", t.ValueTotal);
            if (t.ValueTotal > 0)
                await journal.PostAsync(actor, businessDate, "branch_receipt", t.Id, t.ReceiptNumber,
                    $"Received from {t.FromBranchCode}: {t.Number}", draft, ct);

            // The inbound change this transfer arrived with is settled by the receipt.
            var change = await db.InboundChanges.SingleOrDefaultAsync(c => c.Id == t.ChangeId, ct);
            if (change is not null)
            {
                change.Status = InboundChangeStatus.Applied;
                change.Detail = $"Counted in as {t.ReceiptNumber}" + (receivedShort ? $", short by Rs {t.ShortValue:#,##0.00}." : ".");
                change.SettledAtUtc = now;
                change.SettledBy = actor.StaffId;
                change.ReportedAtUtc = null;
            }

            await outbox.AddAsync(actor, "branch_transfer.received", "branch_transfer", t.Id,
                new TransferReceivedPayload(t.Id, t.ReceiptNumber, t.ReceivedValue.Value, receivedShort, t.Note,
                    t.Lines.OrderBy(l => l.LineNo).Select(l => new TransferReceivedLinePayload(
                        l.Id, l.ReceivedBaseQty ?? 0m, l.LocalProductId,
                        l.LocalProductId.HasValue ? l.ReceivedValue : null)).ToList(),
                    settings.DefaultLocationId,
                    await StockPlaces.NameAsync(db, settings.DefaultLocationId, ct),
                    businessDate, actor.StaffId, actor.StaffName, r.CommandId),
                ct, 1);
            audit.Record(actor, actor.TenantId, "branch_transfer.receive", "branch_transfer", t.Id, null,
                new { t.Number, t.ReceiptNumber, t.ReceivedValue, t.ShortValue }, t.Note);
            guard.Record(actor, r.CommandId, "branch_transfer.receive", hash, "branch_transfer", t.Id);
            return t.Id;
        }, ct);

        return (await IncomingAsync(actor, all: true, ct, id)).Single();
    }

    /// <summary>
    /// The lots a counted-in line goes into: those entered when it was counted, which must add up
    /// to the quantity counted in, or else the sender's lots, dated ones first by expiry. Whatever
    /// is left over goes in without a date.
    /// </summary>
    internal static LotPlan ReceivedLots(IncomingTransferLine line, decimal received,
        IReadOnlyList<LotInput>? given, DateOnly today)
    {
        if (given is { Count: > 0 })
        {
            if (given.Any(l => l.Qty <= 0 || Math.Round(l.Qty, 3) != l.Qty)
                || given.Sum(l => l.Qty) != received
                || given.Any(l => l.BatchNo is { } batch && batch.Trim().Length > 40))
                throw new DomainException("branch_transfer.bad_lots",
                    $"The expiry dates entered for '{line.Title}' must add up to the {Qty.Format(received)} {line.BaseUnitCode} counted in, each above 0.");
            return LotPlan.Into(given.Select(l => new LotSpec(l.ExpiryDate, l.BatchNo, l.Qty)), LotRest.NoDate);
        }

        var sent = SentLots(line);
        if (sent.Count == 0)
            return LotPlan.NoDate;
        var left = received;
        var plan = new List<LotSpec>();
        foreach (var lot in sent.OrderBy(l => l.ExpiryDate.HasValue ? 0 : 1).ThenBy(l => l.ExpiryDate))
        {
            var take = Math.Min(lot.Qty, left);
            if (take > 0)
            {
                plan.Add(new LotSpec(lot.ExpiryDate, lot.BatchNo, take));
                left -= take;
            }
        }
        return LotPlan.Into(plan, LotRest.NoDate);
    }

    /// <summary>The lots the sending branch said a line was taken from; none when unreadable.</summary>
    internal static IReadOnlyList<PriveLio.Contracts.V1.LotDto> SentLots(IncomingTransferLine line)
    {
        if (string.IsNullOrWhiteSpace(line.LotsJson))
            return Array.Empty<PriveLio.Contracts.V1.LotDto>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<PriveLio.Contracts.V1.LotDto>>(line.LotsJson,
                       PriveLio.Contracts.ApiJson.Options)
                   ?? new List<PriveLio.Contracts.V1.LotDto>();
        }
        catch (System.Text.Json.JsonException)
        {
            return Array.Empty<PriveLio.Contracts.V1.LotDto>();
        }
    }

    /// <summary>How an incoming line was matched to an item here, which one, and why.</summary>
    internal sealed record LineMatch(string How, Guid? ProductId, string? Note = null);

    /// <summary>
    /// Matches the lines of an incoming transfer to this branch's own catalogue.
    ///
    /// A barcode each branch numbers on its own is only followed across when both branches follow
    /// the same barcode rules and the sender's in-store prefix is not this shop's own.
    /// </summary>
    internal sealed class ItemMatcher
    {
        private readonly IStoreDb _db;
        private readonly Guid _tenantId;
        private readonly bool _sharesBarcodes;
        private readonly string _ownPrefix;

        private ItemMatcher(IStoreDb db, Guid tenantId, bool sharesBarcodes, string ownPrefix)
        {
            _db = db;
            _tenantId = tenantId;
            _sharesBarcodes = sharesBarcodes;
            _ownPrefix = ownPrefix;
        }

        public static async Task<ItemMatcher> CreateAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
        {
            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            return new(db, tenantId, await SharesBarcodeRulesAsync(db, ct), settings.OwnBarcodePrefix ?? string.Empty);
        }

        /// <summary>
        /// Whether a 13-digit code carrying this transfer's sender's in-store prefix names the
        /// same product here as it did there. Yes only when both branches follow the shared
        /// barcode rules and the prefix is not this shop's own.
        /// </summary>
        public bool InStoreCodeUsable(IncomingTransfer t, string code) =>
            _sharesBarcodes && t.SenderSharesBarcodeRules == true && t.SenderInStorePrefix is { Length: 2 } p
            && code.Length == 13 && code.StartsWith(p, StringComparison.Ordinal) && p != _ownPrefix;

        public async Task<LineMatch> MatchAsync(IncomingTransfer t, IncomingTransferLine line, CancellationToken ct)
        {
            // The same product, under the same id, is already here.
            if (await _db.Products.AsNoTracking().AnyAsync(p => p.Id == line.ProductId && p.TenantId == _tenantId, ct))
                return new("same_item", line.ProductId);

            // An item chosen here for this sender's product on an earlier transfer from that branch.
            if (await _db.TransferItemMaps.AsNoTracking()
                    .Where(m => m.TenantId == _tenantId && m.FromStoreBranchId == t.FromStoreBranchId
                        && m.SenderProductId == line.ProductId)
                    .Select(m => (Guid?)m.LocalProductId).SingleOrDefaultAsync(ct) is { } mapped)
                return new("mapped", mapped, "Chosen here for an earlier transfer of this item from that branch.");

            if (line.Barcode is null)
                return new("new", null);

            // Products here whose base unit carries the same barcode.
            var byCode = await _db.ProductBarcodes.AsNoTracking()
                .Where(b => b.TenantId == _tenantId && b.Code == line.Barcode)
                .Join(_db.ProductUnits.AsNoTracking().Where(u => u.IsBase), b => b.ProductUnitId, u => u.Id,
                    (b, u) => b.ProductId)
                .Distinct().Take(3).ToListAsync(ct);

            if (byCode.Count == 0)
                return new("new", null);
            if (Barcodes.IsInStore(line.Barcode) && !InStoreCodeUsable(t, line.Barcode))
            {
                // This shop's own number, or a code that could be another branch's number for a
                // different item — it is not taken to be the same item.
                var names = await _db.Products.AsNoTracking().Where(p => byCode.Contains(p.Id))
                    .Select(p => p.Title).FirstAsync(ct);
                return new("new", null, $"{names} here carries the same code {line.Barcode}, but it is a code " +
                    "each branch numbers on its own, so it is not taken to be the same item. Map it if it is.");
            }
            return byCode.Count == 1
                ? new("barcode", byCode[0], $"By its barcode {line.Barcode}.")
                : new("choose", null, $"{byCode.Count} items here carry its barcode {line.Barcode}: map it to one of " +
                    $"them, or add it as a new item.");
        }
    }

    /// <summary>
    /// Where a received line's goods are put away here: the item chosen for it, the item it was
    /// matched to, or a new item made from what the sender sent.
    /// </summary>
    private async Task<(Guid productId, string how)> LocalProductAsync(Actor actor, IncomingTransfer t,
        IncomingTransferLine line, ReceivedLineInput? choice, ItemMatcher matcher, CancellationToken ct)
    {
        var mapped = choice?.MapToProductId;
        if (mapped is { } target)
        {
            if (choice!.AddAsNew == true)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?>
                    {
                        ["lines"] = $"'{line.Title}': choose an item here or a new item, not both.",
                    });
            await CheckMappingAsync(actor, line, target, ct);
            if (target != line.ProductId)
                await RememberAsync(actor, t, line, target, ct);
            return (target, target == line.ProductId ? "same_item" : "mapped");
        }

        // Unset choice counts as accepting the suggestion — which for a barcode on several products
        // in this shop is nothing, so the line stays undecided rather than putting goods away
        // against whichever of them the query happens to return first.
        var match = await matcher.MatchAsync(t, line, ct);
        if (match.How == "same_item" || (choice?.AddAsNew != true && match.ProductId is not null))
            return (match.ProductId!.Value, match.How);
        if (match.How == "choose" && choice?.AddAsNew != true)
            throw new DomainException("branch_transfer.choose_item",
                $"Several items here carry the barcode {line.Barcode} of '{line.Title}'. " +
                "Choose which one these goods are (Map to an existing item), or add them as a new item.",
                new Dictionary<string, object?>
                    { ["lineId"] = line.Id, ["barcode"] = line.Barcode, ["title"] = line.Title });

        return (await AddNewAsync(actor, line, ct), "new");
    }

    /// <summary>Mapping to an item here is only allowed when it is the same kind of line.</summary>
    private async Task CheckMappingAsync(Actor actor, IncomingTransferLine line, Guid productId, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking().Include(x => x.Units)
            .SingleOrDefaultAsync(x => x.Id == productId && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Product", productId);
        var shown = product.Variant is { Length: > 0 } v ? $"{product.Title} ({v})" : product.Title;

        string? reason = null;
        if (product.Kind == ProductKind.NonStock && line.Kind != "non_stock")
            reason = $"{shown} here is a service or charge, which keeps no stock. Choose a goods item, or add these goods as a new item.";
        else if (!string.Equals(product.BaseUnit.Code, line.BaseUnitCode, StringComparison.OrdinalIgnoreCase))
            reason = $"{shown} here is counted in {product.BaseUnit.Code}; '{line.Title}' arrives in {line.BaseUnitCode}. Choose an item counted in {line.BaseUnitCode}, or add it as a new item.";
        else if (product.AllowFractionalBase != line.SoldLoose)
            reason = line.SoldLoose
                ? $"'{line.Title}' is sold loose at the sending branch, and {shown} here is not. Choose an item sold loose, or add it as a new item."
                : $"{shown} here is sold loose, and '{line.Title}' is not at the sending branch. Choose an item counted in whole {line.BaseUnitCode}, or add it as a new item.";
        else if (line.UnitCode is { } sentUnit && line.Factor is { } factor
                 && !string.Equals(sentUnit, line.BaseUnitCode, StringComparison.OrdinalIgnoreCase)
                 && product.Units.FirstOrDefault(u => string.Equals(u.Code, sentUnit, StringComparison.OrdinalIgnoreCase))
                     is { } theirs && theirs.FactorToBase != factor)
            reason = $"A {sentUnit} of {shown} here holds {Qty.Format(theirs.FactorToBase)} {product.BaseUnit.Code}; the sending branch's {sentUnit} of '{line.Title}' holds {Qty.Format(factor)}. They are not the same pack: choose another item, or add it as a new item.";

        if (reason is not null)
            throw new DomainException("branch_transfer.unit_mismatch", reason,
                new Dictionary<string, object?> { ["lineId"] = line.Id, ["productId"] = productId, ["title"] = line.Title });
    }

    /// <summary>Remember the item chosen here for the sender's product, per sending branch.</summary>
    private async Task RememberAsync(Actor actor, IncomingTransfer t, IncomingTransferLine line, Guid productId,
        CancellationToken ct)
    {
        var now = clock.UtcNow;
        var map = await db.TransferItemMaps.SingleOrDefaultAsync(m =>
            m.TenantId == actor.TenantId && m.FromStoreBranchId == t.FromStoreBranchId
            && m.SenderProductId == line.ProductId, ct);
        var previous = map?.LocalProductId;
        if (map is null)
        {
            map = new TransferItemMap
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                FromStoreBranchId = t.FromStoreBranchId,
                SenderProductId = line.ProductId,
                CreatedAtUtc = now,
            };
            db.TransferItemMaps.Add(map);
        }
        map.LocalProductId = productId;
        map.SenderTitle = line.Title.Length > 200 ? line.Title[..200] : line.Title;
        map.UpdatedAtUtc = now;
        map.StaffId = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        if (previous != productId)
            audit.Record(actor, actor.TenantId, "branch_transfer.map_item", "product", productId,
                previous is null ? null : new { previous }, new
                {
                    from = t.FromBranchCode,
                    senderProductId = line.ProductId,
                    senderSku = line.Sku,
                    senderTitle = line.Title,
                    itemId = productId,
                    t.Number,
                });
    }

    /// <summary>Add a new item from what the sender sent, and return its product id.</summary>
    private async Task<Guid> AddNewAsync(Actor actor, IncomingTransferLine line, CancellationToken ct)
    {
        var kind = line.Kind == "non_stock" ? ProductKindDto.NonStock : ProductKindDto.Goods;
        var product = await catalog.CreateAsync(actor, new ProductUpsertRequest(
            kind, line.Title, null, line.UrduName, null, line.Brand, line.Variant, line.Category, null, line.SoldLoose,
            "Added when " + line.Sku + " arrived from another branch.", null, null,
            [new UnitInput(null, line.BaseUnitCode, line.BaseUnitName, 1, true, true, true, line.Retail, line.Wholesale,
                line.Barcode is null ? null : [line.Barcode])],
            line.TaxRate, line.PctCode, line.ThirdSchedule, null, null,
            SentLots(line).Count > 0 ? true : null,
            null, null, null, null), line.ProductId, ct, true, null);
        return product.Id;
    }

    /// <summary>
    /// The barcode sent with a product: one on its base unit of the kinds that travel, a code
    /// numbered outside this shop before an in-store one.
    /// </summary>
    private static string? Gs1Barcode(Product p) =>
        p.Barcodes.Where(b => b.ProductUnitId == p.BaseUnit.Id
            && b.Kind is BarcodeKind.Ean13 or BarcodeKind.Upc or BarcodeKind.Ean8 or BarcodeKind.Vendor)
            .Select(b => b.Code).OrderBy(c => Barcodes.IsInStore(c) ? 1 : 0).ThenBy(c => c,
                StringComparer.Ordinal).FirstOrDefault();

    /// <summary>The price in force today, for carrying an unknown product across.</summary>
    private static decimal? Current(Product p, Guid unitId, PriceTier tier, DateOnly today) =>
        p.Prices.Where(x => x.ProductUnitId == unitId && x.Tier == tier
                && x.EffectiveFrom <= today && (x.EffectiveTo == null || x.EffectiveTo >= today))
            .OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.CreatedAtUtc)
            .Select(x => (decimal?)x.Price).FirstOrDefault();

    private static string Word(BranchTransferStatus s) => s switch
    {
        BranchTransferStatus.Received => "received",
        BranchTransferStatus.ReceivedShort => "received_short",
        _ => "dispatched",
    };

    private static string Word(IncomingTransferStatus s) => s switch
    {
        IncomingTransferStatus.Received => "received",
        IncomingTransferStatus.ReceivedShort => "received_short",
        _ => "awaiting",
    };
}
