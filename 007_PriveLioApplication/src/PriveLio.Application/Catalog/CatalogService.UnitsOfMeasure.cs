/*
 * Lists the tenant's units of measure sorted by name, each projected to an anonymous object
 * holding only its id, code and name; no permission is checked here.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed partial class CatalogService
{
    public async Task<IReadOnlyList<object>> UnitsAsync(Actor actor, CancellationToken ct)
    {
        var units = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(_db.UnitsOfMeasure
            .Where(u => u.TenantId == actor.TenantId).OrderBy(u => u.Name), ct);
        return units.Select(u => (object)new { u.Id, u.Code, u.Name }).ToList();
    }
}
