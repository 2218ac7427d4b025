using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>Customer groups: named groups with a shared credit limit and days to pay, which customers can follow.</summary>
public sealed class CustomerGroupService
{
    /// <summary>Credit is extended the way a wholesaler knows: in rupees. Nobody has a limit in paise.</summary>
    public const decimal LimitMax = 100_000_000m;

    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    private readonly IClock clock;

    public CustomerGroupService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock)
    {
        this.db = db;
        this.uow = uow;
        this.audit = audit;
        this.clock = clock;
    }

    public async Task<CustomerGroupListDto> ListAsync(Actor actor, CancellationToken ct)
    {
        // Pricing, the Groups screen, and credit reports never route someone through Settings first.
        actor.RequireAny("store.configure", "parties.edit", "payment.receive", "reports.view");
        return new CustomerGroupListDto(await AllAsync(db, actor.TenantId, ct));
    }

    public static async Task<IReadOnlyList<CustomerGroupDto>> AllAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
    {
        var groups = await db.CustomerGroups.AsNoTracking()
            .Where(g => g.TenantId == tenantId)
            .ToListAsync(ct);
        if (groups.Count == 0)
        {
            return [];
        }

        var counts = await db.Customers.AsNoTracking()
            .Where(c => c.TenantId == tenantId && c.GroupId != null)
            .GroupBy(c => c.GroupId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        return groups
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => Dto(g, counts.GetValueOrDefault(g.Id)))
            .ToList();
    }

    public async Task<CustomerGroupDto> AddAsync(Actor actor, SaveCustomerGroupRequest r, CancellationToken ct)
        => await SaveAsync(actor, null, r, ct);

    public async Task<CustomerGroupDto> UpdateAsync(Actor actor, Guid id, SaveCustomerGroupRequest r, CancellationToken ct)
        => await SaveAsync(actor, id, r, ct);

    /// <summary>Checks the name, the credit limit (in rupees, at most two decimals) and the days to pay, then adds or updates the
    /// group and records it in the audit trail.</summary>
    /// <returns>The row, with how many customers already follow it.</returns>
    private async Task<CustomerGroupDto> SaveAsync(Actor actor, Guid? id, SaveCustomerGroupRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        var name = string.Join(' ', (r.Name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var errors = new Dictionary<string, object?>();
        if (name.Length == 0)
        {
            errors["name"] = "Name the group, e.g. Shopkeepers or Hotels.";
        }
        else if (name.Length > 60)
        {
            errors["name"] = $"Keep the name to {60} characters.";
        }

        if (r.CreditLimit is { } limit && (limit < 0 || limit > LimitMax || Money.Round(limit) != limit))
        {
            errors["creditLimit"] = "Enter the credit limit in rupees (0 to 100,000,000, at most 2 decimals), or leave it empty for none.";
        }

        if (r.CreditDays is { } days && (days < 0 || days > 365))
        {
            errors["creditDays"] = $"Enter the days given to pay (0 to {365}), or leave it empty for none.";
        }

        if (errors.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }

        var savedId = await uow.WriteAsync(async () =>
        {
            // Compared lowered; a second "Shopkeepers" in another case would make the
            // screen (and every customer picker) list the same group twice.
            var lower = name.ToLowerInvariant();
            if (await db.CustomerGroups.AnyAsync(g => g.TenantId == actor.TenantId && g.Id != id && g.Name.ToLower() == lower, ct))
            {
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?> { ["name"] = $"There is already a group called {name}." });
            }

            var now = clock.UtcNow;
            CustomerGroup row;
            object? before = null;
            if (id is { } existing)
            {
                row = await db.CustomerGroups.SingleOrDefaultAsync(x => x.Id == existing && x.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Customer group", existing);
                if (r.ExpectedVersion != row.Version)
                {
                    throw new ConflictException("concurrency.version_mismatch",
                        "This group was changed by someone else. Reload and try again.",
                        new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = row.Version });
                }

                before = new { row.Name, row.CreditLimit, row.CreditDays, row.IsActive };
                row.Version++;
            }
            else
            {
                row = new CustomerGroup { Id = Ids.New(), TenantId = actor.TenantId, CreatedAtUtc = now };
                db.CustomerGroups.Add(row);
            }

            row.Name = name;
            row.CreditLimit = r.CreditLimit;
            row.CreditDays = r.CreditDays;
            row.IsActive = r.IsActive;
            row.UpdatedAtUtc = now;

            audit.Record(actor, actor.TenantId, before is null ? "customer_group.add" : "customer_group.update", "customer_group", row.Id,
                before, new { row.Name, row.CreditLimit, row.CreditDays, row.IsActive });
            return row.Id;
        }, ct);

        return (await AllAsync(db, actor.TenantId, ct)).Single(g => g.Id == savedId);
    }

    /// <summary>The credit in force for one customer, from the customer and the group it follows, if any.</summary>
    public static async Task<CustomerCredit> CreditAsync(IStoreDb db, Customer customer, CancellationToken ct)
    {
        // The group read goes around the branch filter on purpose: a group exists once and every branch's sale obeys it.
        var group = customer.GroupId is { } id
            ? await db.CustomerGroups.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct)
            : null;
        return CustomerCredit.Of(customer, group);
    }

    /// <summary>Every group of the tenant by id, in one query.</summary>
    public static async Task<IReadOnlyDictionary<Guid, CustomerGroup>> ByIdAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
        => await db.CustomerGroups.AsNoTracking()
            .Where(g => g.TenantId == tenantId)
            .ToDictionaryAsync(g => g.Id, ct);

    /// <summary>The credit in force for one customer, with the groups already read by <see cref="ByIdAsync"/>.</summary>
    public static CustomerCredit CreditOf(Customer customer, IReadOnlyDictionary<Guid, CustomerGroup> groups)
        => CustomerCredit.Of(customer, customer.GroupId is { } id ? groups.GetValueOrDefault(id) : null);

    /// <summary>Credit limit in force per active customer: the customer's own, else the group's — two reads in all.</summary>
    public static async Task<IReadOnlyList<(Guid Id, string Name, decimal Limit)>> LimitsInForceAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
    {
        var groups = await db.CustomerGroups.AsNoTracking()
            .Where(g => g.TenantId == tenantId && g.CreditLimit != null)
            .ToDictionaryAsync(g => g.Id, g => g.CreditLimit!.Value, ct);
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.TenantId == tenantId && c.IsActive && (c.CreditLimit != null || c.GroupId != null))
            .Select(c => new { c.Id, c.Name, c.CreditLimit, c.GroupId })
            .ToListAsync(ct);
        return customers
            .Select(c => (c.Id, c.Name, Limit: c.CreditLimit ?? (c.GroupId is { } g && groups.TryGetValue(g, out var shared) ? shared : (decimal?)null)))
            .Where(c => c.Limit is not null)
            .Select(c => (c.Id, c.Name, Limit: c.Limit!.Value))
            .ToList();
    }

    /// <summary>Which column a credit decision cut, as every report names it.</summary>
    public static string From(CreditSource source) => source switch
    {
        CreditSource.Own => "own",
        CreditSource.Group => "group",
        _ => "none",
    };

    private static CustomerGroupDto Dto(CustomerGroup g, int customers) =>
        new(g.Id, g.Name, g.CreditLimit, g.CreditDays, g.IsActive, g.Version, customers);
}
