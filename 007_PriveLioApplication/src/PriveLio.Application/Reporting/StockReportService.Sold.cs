using PriveLio.Contracts.V1;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Reportes por lote de inventario (v1.0.4):
///   1) Stock Report por tienda / por bodega (snapshot al fecha "as of")
///   2) Entrada y Salida (Stock In/Out) por rango de fechas
///   3) Slow Moving (productos sin movimiento OUT en N días)
/// </summary>
public sealed partial class StockReportService
{
    // ══════════════════════════════════════════════════════════════════════
    // Helper interno
    // ══════════════════════════════════════════════════════════════════════

    private async Task<Dictionary<Guid, decimal>> SoldAsync(
        Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Ventas del rango (cantidad en unidad base)
        var sales = _db.Sales.AsNoTracking()
            .Where(s => s.Status == DocumentStatus.Posted && s.TenantId == tenantId &&
                        s.BusinessDate >= from && s.BusinessDate <= to);
        var sold = await (from l in _db.SaleLines.AsNoTracking()
                          join s in sales on l.SaleId equals s.Id
                          select new { l.ProductId, l.BaseQty }).ToListAsync(ct);

        // Devoluciones del rango
        var returns = _db.SaleReturns.AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.BusinessDate >= from && r.BusinessDate <= to);
        var returned = await (from l in _db.SaleReturnLines.AsNoTracking()
                              join r in returns on l.ReturnId equals r.Id
                              select new { l.ProductId, l.BaseQty }).ToListAsync(ct);

        // Neto por producto = vendido - devuelto
        return sold.Select(x => (x.ProductId, Qty: x.BaseQty))
            .Concat(returned.Select(x => (x.ProductId, Qty: -x.BaseQty)))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
    }
}
