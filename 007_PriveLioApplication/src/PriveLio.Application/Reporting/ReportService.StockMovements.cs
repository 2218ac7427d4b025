/*
 * Lists one tenant's inventory movements as a filtered, paged feed and resolves the names each row
 * shows. The filters narrow a single query, the total is counted on it before paging, and one page
 * is read newest first. Lookups for products, locations, staff and source document numbers then
 * run once for the page, and any entry they lack shows as an empty string. SourceNumbersAsync is
 * shared with the other movement reports in this class.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class ReportService
{
    private async Task<Paged<StockMovementRowDto>> StockMovementsCoreAsync(Actor actor, DateOnly? from, DateOnly? to, string? type, Guid? productId, Guid? locationId, Guid? staffId, int page, int pageSize, CancellationToken ct)
    {
        actor.Require("stock.view");
        var query = _db.InventoryMovements.AsNoTracking().Where(m => m.TenantId == actor.TenantId);
        if (from.HasValue) query = query.Where(m => m.BusinessDate >= from.Value);
        if (to.HasValue) query = query.Where(m => m.BusinessDate <= to.Value);
        // The type text matches a MovementType either by its enum name or by its snake_case form,
        // ignoring case, so a value written as in the error message, such as purchase_receipt,
        // works as well as the C# name. Text that matches neither throws a validation
        // DomainException keyed on the type field.
        if (!string.IsNullOrWhiteSpace(type))
        {
            var wanted = Enum.GetValues<MovementType>().Where(v => string.Equals(v.ToString(), type, StringComparison.OrdinalIgnoreCase) || string.Equals(JsonNamingPolicy.SnakeCaseLower.ConvertName(v.ToString()), type, StringComparison.OrdinalIgnoreCase)).Select(v => (MovementType?)v).FirstOrDefault();
            if (wanted is null) throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["type"] = "Choose a movement type such as sale, purchase_receipt or adjustment." });
            query = query.Where(m => m.Type == wanted);
        }
        if (productId.HasValue) query = query.Where(m => m.ProductId == productId);
        if (locationId.HasValue) query = query.Where(m => m.LocationId == locationId);
        if (staffId.HasValue) query = query.Where(m => m.StaffId == staffId);
        // A page below 1 reads as the first page and the size is held to 1…500, so page 3 at size
        // 50 skips 100 rows.
        page = Math.Max(1, page); pageSize = Math.Clamp(pageSize, 1, 500);
        // The total covers every filtered row, not just this page.
        var total = await query.CountAsync(ct);
        // Id breaks ties between rows with the same timestamp, so the order stays stable from page
        // to page.
        var rows = await query.OrderByDescending(m => m.OccurredAtUtc).ThenByDescending(m => m.Id).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        var productIds = rows.Select(m => m.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(x => productIds.Contains(x.Id)).Select(x => new { x.Id, x.Sku, x.Title, x.Variant, Base = x.Units.Where(u => u.IsBase).Select(u => u.Code).FirstOrDefault() }).ToDictionaryAsync(x => x.Id, ct);
        // Every location's name is loaded, not just the ones on this page.
        var places = await _db.Locations.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var staffIds = rows.Where(m => m.StaffId is not null).Select(m => m.StaffId!.Value).Distinct().ToList();
        var staff = await _db.Staff.AsNoTracking().Where(x => staffIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        var numbers = await SourceNumbersAsync(rows.Select(m => m.SourceId).Distinct().ToList(), ct);
        return new Paged<StockMovementRowDto>(rows.Select(m => new StockMovementRowDto(
            m.Id, m.OccurredAtUtc, m.BusinessDate, JsonNamingPolicy.SnakeCaseLower.ConvertName(m.Type.ToString()), (StockStateDto)m.State,
            m.QtyBase, m.Value, m.UnitCode, m.UnitQty, m.SourceType, m.SourceId, numbers.GetValueOrDefault(m.SourceId) ?? string.Empty,
            m.ProductId, products.GetValueOrDefault(m.ProductId)?.Sku ?? string.Empty, products.GetValueOrDefault(m.ProductId)?.Title ?? string.Empty,
            products.GetValueOrDefault(m.ProductId)?.Variant ?? string.Empty, products.GetValueOrDefault(m.ProductId)?.Base ?? string.Empty,
            m.LocationId, places.GetValueOrDefault(m.LocationId) ?? string.Empty,
            m.StaffId is null ? string.Empty : staff.GetValueOrDefault(m.StaffId.Value) ?? string.Empty)).ToList(), page, pageSize, total);
    }

    /// <summary>The document number behind each source id: from its journal entry, or its move between places.</summary>
    private async Task<Dictionary<Guid, string>> SourceNumbersAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        var numbers = await _db.JournalEntries.AsNoTracking().Where(e => ids.Contains(e.SourceId))
            .Select(e => new { e.SourceId, e.SourceNumber }).ToListAsync(ct);
        var moves = await _db.StockTransfers.AsNoTracking().Where(t => ids.Contains(t.Id))
            .Select(t => new { t.Id, t.Number }).ToListAsync(ct);
        // Journal entries with an empty source number are skipped. Journal numbers come first in
        // the concatenation, so an id with both a journal number and a transfer number keeps the
        // journal one. Ids found in neither are absent, and callers fall back through
        // GetValueOrDefault.
        return numbers.Where(n => n.SourceNumber != string.Empty).GroupBy(n => n.SourceId).Select(g => (g.Key, g.First().SourceNumber))
            .Concat(moves.Select(t => (t.Id, t.Number)))
            .GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
    }
}
