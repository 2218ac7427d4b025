using System.Globalization;
using System.Text.Json;
using PriveLio.Application;
using PriveLio.Application.Catalog;
using PriveLio.Application.Posting;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>The local half of the accepted change set (spec §9.1): a change the cloud was told to
/// make arrives once, is applied against what this PC holds at that moment, or becomes a queued
/// conflict the manager settles on the PC, and the outcome goes up with the next change set.</summary>
public sealed class CloudChangeService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly CatalogService _catalog;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly IEnumerable<IInboundChangeHandler> _handlers;

    public CloudChangeService(IStoreDb db, UnitOfWork uow, CatalogService catalog, Audit audit,
        IClock clock, IEnumerable<IInboundChangeHandler> handlers)
    {
        _db = db; _uow = uow; _catalog = catalog; _audit = audit; _clock = clock; _handlers = handlers;
    }

    /// <summary>Stores a change the cloud handed over (idempotent: a redelivery returns the row
    /// already here) and applies or queues it. Always returns the outcome so the cloud can
    /// settle its own audit row from this one.</summary>
    public async Task<InboundChange> ReceiveAsync(CloudChangeDto change, CancellationToken ct)
    {
        var existing = await _db.InboundChanges.AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == change.ChangeId, ct);
        if (existing is not null)
        {
            return existing;
        }

        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var record = new InboundChange
        {
            Id = change.ChangeId, Sequence = change.Sequence, Kind = change.Kind,
            PayloadJson = change.PayloadJson, RequestedBy = change.RequestedBy,
            CreatedAtUtc = change.CreatedAtUtc, ReceivedAtUtc = _clock.UtcNow,
            Subject = change.Kind,
        };
        var cloudActor = CloudActor(settings, change.RequestedBy);

        try
        {
            await _uow.WriteAsync(async () =>
            {
                if (change.Kind is ProductUpdate)
                {
                    await ReceiveProductUpdateAsync(record, cloudActor, ct);
                }
                else if (_handlers.FirstOrDefault(h => h.Kind == change.Kind) is { } handler)
                {
                    await handler.HandleAsync(record, cloudActor, ct);
                }
                else
                {
                    record.Status = InboundChangeStatus.Rejected;
                    record.Detail = $"This version of PriveLio does not know '{change.Kind}' changes. "
                                    + """
                                    Update the store PC, then ask for the change again
                                    """
                                    + ".";
                }
                // A conflict or a waiting change is settled later, so neither is settled here.
                if (record.Status is not (InboundChangeStatus.Conflict or InboundChangeStatus.Waiting))
                {
                    record.SettledAtUtc = _clock.UtcNow;
                }

                _db.InboundChanges.Add(record);
                _audit.Record(cloudActor, settings.TenantId, $"cloud_change.{Word(record.Status)}",
                    "cloud_change", record.Id, null,
                    new { record.Kind, record.Subject, record.Summary, record.RequestedBy }, record.Detail);
                return true;
            }, ct);
        }
        catch (DomainException ex)
        {
            record.Status = InboundChangeStatus.Rejected;
            record.Detail = Reason(ex);
            record.SettledAtUtc = _clock.UtcNow;
            await _uow.WriteAsync(async () =>
            {
                _db.InboundChanges.Add(record);
                _audit.Record(cloudActor, settings.TenantId, "cloud_change.rejected",
                    "cloud_change", record.Id, null, new { record.Kind, record.Subject }, ex.Message);
                return true;
            }, ct);
        }
        return record;
    }

    /// <summary>Applies an item edit from the cloud, or queues it as a conflict when this PC's
    /// copy of the item changed after the cloud saw it.</summary>
    private async Task ReceiveProductUpdateAsync(InboundChange record, Actor cloudActor, CancellationToken ct)
    {
        var payload = Read<ProductUpdatePayload>(record);
        record.Subject = payload.Subject ?? "An item";
        var product = await _db.Products.AsNoTracking().Include(x => x.Units)
            .SingleOrDefaultAsync(x => x.Id == payload.ProductId && x.TenantId == cloudActor.TenantId, ct);
        if (product is null)
        {
            record.Status = InboundChangeStatus.Rejected;
            record.Detail = "This item is not in this store's catalogue.";
            return;
        }
        record.Summary = Describe(payload, product.Units.ToDictionary(u => u.Id, u => u.Code));
        if (product.Version != payload.BaseVersion)
        {
            record.Status = InboundChangeStatus.Conflict;
            record.Detail = $"Changed on this PC after the cloud saw it: the cloud's change was made on version "
                            + $"{payload.BaseVersion}, this PC has version {product.Version}. "
                            + "Nothing was applied. Choose which to keep.";
            record.LocalSnapshotJson = await LocalValuesAsync(cloudActor, product.Id, ct);
            return;
        }

        await ApplyAsync(cloudActor, payload, product.Version, ct);
        record.Status = InboundChangeStatus.Applied;
    }

    /// <summary>Settles a queued conflict: the manager picks what the store keeps (spec §9.1).</summary>
    public async Task<InboundChangeDto> ResolveAsync(Actor actor, Guid id, ResolveChangeRequest r, CancellationToken ct)
    {
        var kind = await _db.InboundChanges.AsNoTracking().Where(c => c.Id == id)
            .Select(c => c.Kind).SingleOrDefaultAsync(ct);
        var handler = kind is null or ProductUpdate
            ? null
            : _handlers.FirstOrDefault(h => h.Kind == kind);
        actor.Require(handler?.ResolvePermission ?? "catalog.edit");
        if (r.Use is not ("cloud" or "local"))
        {
            throw new DomainException("cloud_change.bad_choice", "Choose to use the cloud's change or keep this PC's.");
        }
        await _uow.WriteAsync(async () =>
        {
            var record = await _db.InboundChanges.SingleOrDefaultAsync(c => c.Id == id, ct)
                         ?? throw new Domain.Common.NotFoundException("Cloud change", id);
            if (record.Status != InboundChangeStatus.Conflict)
            {
                throw new DomainException("cloud_change.not_conflict", "This change is already settled.");
            }
            if (r.Use == "cloud" && handler is not null)
            {
                await handler.ApplyOverAsync(record, actor, ct);
                record.Status = InboundChangeStatus.ResolvedCloud;
                record.Detail = $"Settled by {actor.StaffName}: the cloud's change was applied on top of this PC's version.";
            }
            else if (r.Use == "cloud")
            {
                var payload = Read<ProductUpdatePayload>(record);
                var product = await _db.Products.AsNoTracking()
                                  .SingleOrDefaultAsync(x => x.Id == payload.ProductId
                                                             && x.TenantId == actor.TenantId, ct)
                              ?? throw new DomainException("cloud_change.item_gone",
                                  "The item is no longer in this store's catalogue.");
                await ApplyAsync(actor, payload, product.Version, ct);
                record.Status = InboundChangeStatus.ResolvedCloud;
                record.Detail = $"Settled by {actor.StaffName}: the cloud's change was applied on top of "
                                + "the edit made on this PC.";
            }
            else
            {
                if (handler is not null)
                {
                    await handler.KeepLocalAsync(record, actor, ct);
                }
                record.Status = InboundChangeStatus.ResolvedLocal;
                record.Detail = $"Settled by {actor.StaffName}: this PC's version was kept; the cloud's "
                                + "change was not applied.";
            }
            record.SettledAtUtc = _clock.UtcNow;
            record.SettledBy = actor.StaffId;
            record.ReportedAtUtc = null; // the cloud hears the settlement on the next change set
            _audit.Record(actor, actor.TenantId, $"cloud_change.{Word(record.Status)}",
                "cloud_change", record.Id, null, new { record.Subject, record.Summary }, null);
            return true;
        }, ct);
        var c = await _db.InboundChanges.AsNoTracking().SingleAsync(x => x.Id == id, ct);
        return new InboundChangeDto(c.Id, c.Sequence, c.Kind, c.Subject ?? string.Empty, c.Summary,
            c.RequestedBy, c.CreatedAtUtc, c.ReceivedAtUtc, Word(c.Status), c.Detail ?? string.Empty,
            c.LocalSnapshotJson, c.SettledAtUtc, c.ReportedAtUtc.HasValue);
    }

    /// <summary>The store's changes and their outcome, for the inbox and the audit trail (spec
    /// §9.1.5); conflict is selectable because it is what the manager is waiting on.</summary>
    public async Task<IReadOnlyList<InboundChangeDto>> ListAsync(Actor actor, string? status, int take,
        CancellationToken ct)
    {
        actor.Require("stock.view");
        IQueryable<InboundChange> q = _db.InboundChanges.AsNoTracking();
        if (status == "conflict")
        {
            q = q.Where(c => c.Status == InboundChangeStatus.Conflict);
        }
        return (await q.OrderByDescending(c => c.Sequence).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct))
            .Select(c => new InboundChangeDto(c.Id, c.Sequence, c.Kind, c.Subject ?? string.Empty, c.Summary,
                c.RequestedBy, c.CreatedAtUtc, c.ReceivedAtUtc, Word(c.Status), c.Detail ?? string.Empty,
                c.LocalSnapshotJson, c.SettledAtUtc, c.ReportedAtUtc.HasValue))
            .ToList();
    }

    /// <summary>Every change not yet sent up, settled or waiting (spec §9.1.4: the next set
    /// carries each one's subject and outcome).</summary>
    public async Task<IReadOnlyList<ChangeResultDto>> UnreportedAsync(CancellationToken ct) =>
        (await _db.InboundChanges.AsNoTracking().Where(c => c.ReportedAtUtc == null)
            .OrderBy(c => c.Sequence).Take(200).ToListAsync(ct))
        .Select(c => new ChangeResultDto(c.Id, Word(c.Status), c.Detail)).ToList();

    public async Task MarkReportedAsync(IReadOnlyCollection<Guid> ids, DateTime at, CancellationToken ct)
    {
        await _uow.WriteAsync(async () =>
        {
            foreach (var record in await _db.InboundChanges.Where(c => ids.Contains(c.Id)).ToListAsync(ct))
            {
                record.ReportedAtUtc = at;
            }
            return true;
        }, ct);
    }

    /// <summary>A domain rule's message (what the manager must fix) plus its per-field reasons -
    /// cut to the column's width so the outcome still records and reports.</summary>
    internal static string Reason(DomainException ex)
    {
        var fields = ex.Code == "validation.failed"
            ? ex.Details.Values.OfType<string>().Distinct().ToList()
            : [];
        string reason = fields.Count == 0 ? ex.Message : ex.Message.TrimEnd('.') + ": " + string.Join(" ", fields);
        return reason.Length <= 1000 ? reason : reason[..1000];
    }

    /// <summary>The cloud as the actor on the local log (spec §14.1): it is not a staff member
    /// of this store and acts with the owner's permissions.</summary>
    public static Actor CloudActor(StoreSettings s, string? requestedBy) =>
        new(Guid.Empty, requestedBy is null ? "PriveLio Cloud" : $"PriveLio Cloud ({requestedBy})",
            StaffRole.Owner, Permissions.For(StaffRole.Owner), s.TenantId, s.BranchId,
            "PriveLio Cloud", Guid.NewGuid());

    public static string Word(InboundChangeStatus s) => s switch
    {
        InboundChangeStatus.Applied => "applied",
        InboundChangeStatus.Conflict => "conflict",
        InboundChangeStatus.ResolvedCloud => "resolved_cloud",
        InboundChangeStatus.ResolvedLocal => "resolved_local",
        InboundChangeStatus.Waiting => "waiting",
        _ => "rejected",
    };

    /// <summary>The change kind this service applies itself; other kinds go to their handlers.</summary>
    public const string ProductUpdate = "product.update";

    /// <summary>Every change kind this build stores (spec §14.1).</summary>
    public static readonly IReadOnlyList<string> Kinds =
        [ProductUpdate, "product.create", "product.edit", "product.pricing",
            "branch_transfer.incoming", "branch_transfer.receipt",
            "settings.receipt", "settings.business", "settings.fbr", "settings.inherit"];

    /// <summary>Applies the cloud's edit to an existing item through the catalogue, keeping
    /// every value the change does not carry as it is here.</summary>
    private async Task ApplyAsync(Actor actor, ProductUpdatePayload p, int expectedVersion, CancellationToken ct)
    {
        var product = await _catalog.GetAsync(actor, p.ProductId, ct);
        foreach (var price in p.Prices ?? [])
        {
            if (product.Units.All(u => u.Id != price.UnitId))
            {
                throw new DomainException("cloud_change.unknown_unit",
                    "The change names a pack or unit this item does not have here.");
            }
        }
        var units = product.Units
            .Select(u =>
            {
                var price = p.Prices?.FirstOrDefault(x => x.UnitId == u.Id);
                return new UnitInput(u.Id, u.Code, u.Name, u.Factor, u.IsBase, u.IsSellable,
                    u.IsPurchasable, price?.Retail ?? u.RetailPrice,
                    price?.Wholesale ?? u.WholesalePrice, u.Barcodes);
            })
            .ToList();
        await _catalog.UpdateAsync(actor, p.ProductId, new ProductUpsertRequest(
            product.Kind, p.Title ?? product.Title, product.Subtitle, product.UrduName,
            product.SearchNames, product.Brand, p.Variant ?? product.Variant,
            p.Category ?? product.Category, product.ShelfLocation, product.AllowFractionalBase,
            product.Notes, p.Status ?? product.Status, expectedVersion, units), ct);
    }

    /// <summary>The local item's name and price numbers with each unit's code - what a
    /// conflict compares against on both sides.</summary>
    private async Task<string> LocalValuesAsync(Actor actor, Guid productId, CancellationToken ct)
    {
        var product = await _catalog.GetAsync(actor, productId, ct);
        return JsonSerializer.Serialize(new
        {
            product.Title, product.Variant, product.Category, product.Status, product.Version,
            prices = product.Units.Select(u => new { u.Id, u.Code, u.RetailPrice, u.WholesalePrice }),
        }, ApiJson.Options);
    }

    /// <summary>A short summary of what the cloud asked for, naming units by their code so the
    /// manager recognises them.</summary>
    private static string Describe(ProductUpdatePayload p, IReadOnlyDictionary<Guid, string> unitCodes)
    {
        var bits = new List<string>();
        if (p.Title is not null) bits.Add($"name \"{p.Title}\"");
        if (p.Variant is not null) bits.Add($"variant {p.Variant}");
        if (p.Category is not null) bits.Add($"category {p.Category}");
        if (p.Status is not null) bits.Add(p.Status);
        foreach (var price in p.Prices ?? [])
        {
            string code = unitCodes.GetValueOrDefault(price.UnitId, "?");
            if (price.Retail is { } r) bits.Add($"retail {code} Rs {r.ToString("#,##0.00", CultureInfo.InvariantCulture)}");
            if (price.Wholesale is { } w) bits.Add($"wholesale {code} Rs {w.ToString("#,##0.00", CultureInfo.InvariantCulture)}");
        }
        return bits.Count == 0 ? "no changes" : string.Join("; ", bits);
    }

    /// <summary>Reads a change's body with the shared API JSON options; an unreadable or empty
    /// body becomes a domain error.</summary>
    internal static T Read<T>(InboundChange record)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(record.PayloadJson, ApiJson.Options)
                   ?? throw new JsonException("empty");
        }
        catch (JsonException)
        {
            throw new DomainException("cloud_change.unreadable", "The change from the cloud could not be read.");
        }
    }
}
