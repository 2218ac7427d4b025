using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// B2B.3 — reserva "vista calculada". Una <see cref="CustomerOrder"/> está vigente mientras
/// <c>ReserveUntil</c> es null o ≥ hoy (la caducidad es efecto de leer la fecha, sin job). Este
/// helper agrega las unidades BASE vigentes por producto, EXCLUYENDO una orden (la que se está editando).
/// </summary>
internal static class Reservations
{
    /// <summary>Unidades base reservadas y aún vigentes por producto; omite una orden (al guardar/facturar esa orden).</summary>
    public static async Task<Dictionary<Guid, decimal>> HeldAsync(
        IStoreDb db, Guid tenantId, IReadOnlyCollection<Guid> productIds,
        Guid? exceptOrderId, DateOnly today, CancellationToken ct)
    {
        var rows = await (from l in db.CustomerOrderLines.AsNoTracking().Where(l => productIds.Contains(l.ProductId))
                          join o in db.CustomerOrders.AsNoTracking()
                              on l.OrderId equals o.Id
                          where o.TenantId == tenantId
                             && o.Status == OrderStatus.Open
                             && (o.ReserveUntil == null || o.ReserveUntil >= today)
                          select new { l.OrderId, l.ProductId, l.ReservedBaseQty })
                         .ToListAsync(ct);

        return rows.Where(r => exceptOrderId == null || r.OrderId != exceptOrderId)
                   .GroupBy(r => r.ProductId)
                   .ToDictionary(g => g.Key, g => g.Sum(r => r.ReservedBaseQty));
    }
}
