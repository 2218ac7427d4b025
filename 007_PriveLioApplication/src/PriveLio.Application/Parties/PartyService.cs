/*
 * Reads and saves a tenant's customers and suppliers, and pairs each one with balances looked up
 * per party in ledger accounts identified by code. Plain lists query the database for up to 200
 * parties and then make one ledger call per account for each party. The account sheets instead
 * load every party plus whole-account balance maps once, total them, then search, filter, sort and
 * page in memory. Saves validate the request first, then run inside uow.WriteAsync, where they
 * check the version, update the entity, and record an audit entry and an outbox event. Each save
 * then re-reads the saved party so the result carries fresh balances and names.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Purchasing;
using PriveLio.Application.Posting;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>Customer & supplier management, plus the screens' grid views: every party with their balance in one call.</summary>
public sealed class PartyService(IStoreDb db, UnitOfWork uow, ILedgerQueries ledger, Outbox outbox, Audit audit, IClock clock)
{
    /// <summary>The full customer list (up to 200, named), optionally matching a few letters of the name, phone, code or CNIC.</summary>
    public async Task<IReadOnlyList<CustomerDto>> CustomersAsync(Actor actor, string? q, CancellationToken ct)
    {
        // Every query here is scoped to the actor's tenant, so a search can never return another
        // shop's customers.
        var query = db.Customers.AsNoTracking().Where(c => c.TenantId == actor.TenantId);
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The term is lowercased to match the lowercased name and code columns; phone and CNIC
            // are compared as typed, since they hold mostly digits.
            var term = q.Trim().ToLower();
            query = query.Where(c => c.Name.ToLower().Contains(term) || (c.Phone != null && c.Phone.Contains(term)) || (c.Code != null && c.Code.ToLower().Contains(term)) || (c.Cnic != null && c.Cnic.Contains(term)));
        }
        // The 200 cap is applied before balances are fetched, because each row below costs two
        // ledger calls: 200 customers means 400 calls.
        var customers = await query.OrderBy(c => c.Name).Take(200).ToListAsync(ct);
        // Price list names are loaded once as an id-to-name map; a PriceListId with no matching
        // list yields a null name through GetValueOrDefault.
        var lists = await db.PriceLists.AsNoTracking().Where(l => l.TenantId == actor.TenantId)
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var groups = await CustomerGroupService.ByIdAsync(db, actor.TenantId, ct);
        var result = new List<CustomerDto>(customers.Count);
        // The 2100 balance is negated before it becomes the advance, so a ledger figure of -500
        // shows as an advance of 500.
        foreach (var c in customers)
            result.Add(ToDto(c,
                await ledger.PartyBalanceAsync("1100", c.Id, ct),
                -await ledger.PartyBalanceAsync("2100", c.Id, ct),
                c.PriceListId is { } pl ? lists.GetValueOrDefault(pl) : null, groups));
        return result;
    }

    /// <summary>
    /// Throws NotFoundException both when the id is unknown and when it belongs to another tenant,
    /// so the two cases look the same to the caller.
    /// </summary>
    public async Task<CustomerDto> GetCustomerAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var c = await db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Customer", id);
        // The list name is null when the customer has no price list or when the lookup finds none.
        var listName = c.PriceListId is { } pl
            ? await db.PriceLists.AsNoTracking().Where(l => l.Id == pl).Select(l => l.Name).SingleOrDefaultAsync(ct) : null;
        return ToDto(c, await ledger.PartyBalanceAsync("1100", c.Id, ct),
            -await ledger.PartyBalanceAsync("2100", c.Id, ct), listName,
            await CustomerGroupService.ByIdAsync(db, actor.TenantId, ct));
    }

    /// <summary>
    /// Saves with id null create a customer and saves with an id update it; either way the return
    /// value is a fresh read through GetCustomerAsync.
    /// </summary>
    public async Task<CustomerDto> SaveCustomerAsync(Actor actor, Guid? id, CustomerUpsertRequest r, CancellationToken ct)
    {
        actor.Require("parties.edit");
        // A missing name is thrown on its own, before the other fields are checked, so the caller
        // sees only that one error until it is fixed.
        if (string.IsNullOrWhiteSpace(r.Name)) throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["name"] = "Enter the customer's name." });
        // The credit limit goes through Money.NonNegative before the field errors are gathered; a
        // null limit skips the check.
        if (r.CreditLimit is { } limit) Money.NonNegative(limit, "credit limit");
        var code = Clean(r.Code);
        var cnic = Clean(r.Cnic);
        var bad = new Dictionary<string, object?>();
        // Clean has already trimmed the code, so the 20-character limit applies to the trimmed
        // text.
        if (code != null && code.Length > 20) bad["code"] = "Keep the code to 20 characters.";
        // A valid CNIC is stored in its grouped form, for example "35202 1234567 1" becomes
        // "35202-1234567-1"; anything that doesn't reduce to 13 digits is reported.
        if (cnic != null) { var normalized = NormalizeCnic(cnic); if (normalized != null) cnic = normalized; else bad["cnic"] = "A CNIC has 13 digits, e.g. 35202-1234567-1."; }
        if (r.CreditDays is { } days && (days is < 0 or > 365)) bad["creditDays"] = "Enter the days given to pay (0 to 365), or leave it empty.";
        // All the collected field errors are thrown together in one exception, so the form can
        // highlight every bad field at once.
        if (bad.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);
        // A null, empty or unrecognised kind falls back to Retail, and the name match ignores
        // case.
        var kind = Enum.TryParse<CustomerKind>(r.Kind, true, out var parsedKind) ? parsedKind : CustomerKind.Retail;
        var savedId = await uow.WriteAsync(async () =>
        {
            // The price list must exist in the actor's own tenant; any other id is treated as not
            // found.
            if (r.PriceListId is { } listId && !await db.PriceLists.AnyAsync(l => l.Id == listId && l.TenantId == actor.TenantId, ct))
                throw new NotFoundException("Price list", listId);
            // Codes are unique per tenant regardless of case. The x.Id != id test skips the record
            // being edited, and for a new customer (id null) it excludes nothing.
            if (code != null && await db.Customers.AnyAsync(x => x.TenantId == actor.TenantId && x.Id != id && x.Code != null && x.Code.ToLower() == code.ToLower(), ct))
                throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["code"] = $"Another customer already has the code {code}." });
            Customer customer;
            object? before = null;
            if (id is { } existingId)
            {
                customer = await db.Customers.SingleOrDefaultAsync(x => x.Id == existingId && x.TenantId == actor.TenantId, ct)
                           ?? throw new NotFoundException("Customer", existingId);
                // Optimistic concurrency check: the client must send back the Version it loaded,
                // or the save is refused. A successful update then raises the version by one.
                if (r.ExpectedVersion != customer.Version)
                    throw new ConflictException("concurrency.version_mismatch",
                        "This customer was changed by someone else. Reload and try again.");
                // The field values are snapshot before any change, and this snapshot becomes the
                // audit entry's before-state. It stays null for new customers, which later code
                // uses to tell create from update.
                before = new { customer.Name, customer.Code, customer.Phone, customer.Cnic, customer.Kind, customer.PriceTier, customer.CreditLimit, customer.CreditDays, customer.PriceListId, customer.GroupId, customer.NoSms };
                // Changing this record's price list needs pricing.manage.
                if (customer.PriceListId != r.PriceListId) actor.Require("pricing.manage");
                customer.Version++;
            }
            else
            {
                // A new customer gets a fresh id, the actor's tenant and the clock's time; its
                // version is whatever the entity starts with.
                customer = new Customer { Id = Ids.New(), TenantId = actor.TenantId, CreatedAtUtc = clock.UtcNow };
                db.Customers.Add(customer);
            }
            customer.Name = r.Name.Trim();
            // Blank phone and address are stored as null rather than as empty strings.
            customer.Phone = string.IsNullOrWhiteSpace(r.Phone) ? null : r.Phone.Trim();
            customer.Address = string.IsNullOrWhiteSpace(r.Address) ? null : r.Address.Trim();
            customer.Kind = kind;
            // The request's tier number is cast straight to the enum.
            customer.PriceTier = (PriceTier)r.PriceTier;
            customer.CreditLimit = r.CreditLimit;
            customer.Code = code;
            customer.Cnic = cnic;
            customer.CreditDays = r.CreditDays;
            customer.Notes = Clean(r.Notes);
            // A new customer needs pricing.manage only when a price list is set. Updates were
            // checked earlier, and only when the list actually changes.
            if (before == null) { if (r.PriceListId != null) actor.Require("pricing.manage"); }
            customer.PriceListId = r.PriceListId;
            // A null GroupId leaves the group as it is, and the NoGroup marker clears it. An
            // unchanged id skips the lookup, so a customer can keep a group that has since been
            // switched off.
            if (r.GroupId is { } gid)
            {
                if (gid == CustomerUpsertRequest.NoGroup)
                    customer.GroupId = null;
                else if (gid != customer.GroupId)
                {
                    // A new group must belong to this tenant and be active; both failures come
                    // back as a groupId field error.
                    var group = await db.CustomerGroups.AsNoTracking().SingleOrDefaultAsync(g => g.Id == gid && g.TenantId == actor.TenantId, ct);
                    if (group == null)
                        throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["groupId"] = "Choose one of the shop's customer groups." });
                    if (!group.IsActive)
                        throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["groupId"] = $"{group.Name} is switched off: switch it on first (Settings › Payments › Customer groups)." });
                    customer.GroupId = gid;
                }
            }
            // A null NoSms leaves the stored flag unchanged, so older clients that don't send it
            // can't reset it.
            if (r.NoSms is { } noSms) customer.NoSms = noSms;
            // The audit entry holds the before snapshot (null on create) and the same fields after
            // the change, inside the same write as the update.
            audit.Record(actor, actor.TenantId, before == null ? "customer.create" : "customer.update", "customer", customer.Id,
                before, new { customer.Name, customer.Code, customer.Phone, customer.Cnic, customer.Kind, customer.PriceTier, customer.CreditLimit, customer.CreditDays, customer.PriceListId, customer.GroupId, customer.NoSms });
            // The event carries the new version, plus a key and a masked form derived from the
            // phone through CustomerMobile in place of the phone itself.
            await outbox.AddAsync(actor, "customer.upserted", "customer", customer.Id,
                new { customer.Id, customer.Name, customer.Version, MobileKey = CustomerMobile.Key(actor.TenantId, customer.Phone), MobileMasked = CustomerMobile.Masked(customer.Phone), customer.Code, customer.Kind, customer.PriceTier, customer.CreditLimit, customer.CreditDays, customer.IsActive, customer.GroupId, customer.PriceListId }, ct, customer.Version);
            return customer.Id;
        }, ct);
        return await GetCustomerAsync(actor, savedId, ct);
    }

    /// <summary>The full supplier list (up to 200, named), optionally matching a few letters of the name.</summary>
    public async Task<IReadOnlyList<SupplierDto>> SuppliersAsync(Actor actor, string? q, CancellationToken ct)
    {
        // Supplier search matches the name only, ignoring case, unlike the customer search.
        var query = db.Suppliers.AsNoTracking().Where(s => s.TenantId == actor.TenantId);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var term = q.Trim().ToLower();
            query = query.Where(s => s.Name.ToLower().Contains(term));
        }
        var suppliers = await query.OrderBy(s => s.Name).Take(200).ToListAsync(ct);
        var result = new List<SupplierDto>(suppliers.Count);
        // Each supplier costs three ledger calls through SupplierDtoAsync, so 200 suppliers mean
        // 600 calls.
        foreach (var s in suppliers)
            result.Add(await SupplierDtoAsync(s, ct));
        return result;
    }

    /// <summary>Add a supplier or update one, and hand them back. Name is the only required field.</summary>
    public async Task<SupplierDto> SaveSupplierAsync(Actor actor, Guid? id, SupplierUpsertRequest r, CancellationToken ct)
    {
        // Validation mirrors the customer save: the name error alone first, then the other field
        // errors collected and thrown together.
        actor.Require("parties.edit");
        if (string.IsNullOrWhiteSpace(r.Name))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["name"] = "Enter the supplier's name." });
        var bad = new Dictionary<string, object?>();
        // A null return window means no limit; otherwise it must fall between 1 and 3650 days.
        if (r.ReturnWindowDays is { } days && (days is < 1 or > 3650))
            bad["returnWindowDays"] = "Enter the number of days (1 to 3650), or leave it empty for no limit.";
        if (r.CreditDays is { } credit && (credit is < 0 or > 365))
            bad["creditDays"] = "Enter the days they give to pay (0 to 365), or leave it empty.";
        var email = Clean(r.Email);
        if (email is not null && (email.Length > 120 || email.IndexOf('@') < 1 || email.LastIndexOf('.') < email.IndexOf('@') || email.Contains(' ')))
            bad["email"] = "Enter an email address like accounts@brand.pk, or leave it empty.";
        var ntn = Clean(r.Ntn);
        if (ntn is not null && ntn.Length > 20)
            bad["ntn"] = "Keep the NTN to 20 characters, as printed on their bills.";
        if (bad.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);
        var savedId = await uow.WriteAsync(async () =>
        {
            Supplier s;
            if (id is { } existingId)
            {
                s = await db.Suppliers.SingleOrDefaultAsync(x => x.Id == existingId && x.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Supplier", existingId);
                // Same version check as customers: a stale ExpectedVersion throws a conflict, and
                // a match raises the version by one.
                if (r.ExpectedVersion != s.Version)
                    throw new ConflictException("concurrency.version_mismatch",
                        "This supplier was changed by someone else. Reload and try again.");
                s.Version++;
            }
            else
            {
                s = new Supplier { Id = Ids.New(), TenantId = actor.TenantId, CreatedAtUtc = clock.UtcNow };
                db.Suppliers.Add(s);
            }
            s.Name = r.Name.Trim();
            s.Phone = string.IsNullOrWhiteSpace(r.Phone) ? null : r.Phone.Trim();
            s.Address = string.IsNullOrWhiteSpace(r.Address) ? null : r.Address.Trim();
            s.ReturnWindowDays = r.ReturnWindowDays;
            s.Notes = Clean(r.Notes);
            s.ContactPerson = Clean(r.ContactPerson);
            s.Email = email;
            s.Ntn = ntn;
            // A brand-new supplier sent with no credit days takes the shop's buying default; otherwise the
            // value sent is stored as is.
            s.CreditDays = id is null && r.CreditDays is null
                ? Settings.BuyingSettingsService.BuyingOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct)).SupplierCreditDays
                : r.CreditDays;
            // Supplier audits record no before-state, even on update, only the fields after the
            // change.
            audit.Record(actor, actor.TenantId, id is null ? "supplier.create" : "supplier.update", "supplier", s.Id, null,
                new { s.Name, s.ContactPerson, s.Phone, s.Email, s.Ntn, s.ReturnWindowDays, s.CreditDays });
            await outbox.AddAsync(actor, "supplier.upserted", "supplier", s.Id,
                new { s.Id, s.Name, s.Version, s.CreditDays, s.ReturnWindowDays, s.IsActive }, ct, s.Version);
            return s.Id;
        }, ct);
        // The saved row is read back by id without a tenant filter, since savedId came from this
        // tenant's own write.
        var saved = await db.Suppliers.AsNoTracking().SingleAsync(x => x.Id == savedId, ct);
        return await SupplierDtoAsync(saved, ct);
    }

    public async Task<SupplierDto> GetSupplierAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var s = await db.Suppliers.AsNoTracking().SingleOrDefaultAsync(s => s.Id == id && s.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Supplier", id);
        return await SupplierDtoAsync(s, ct);
    }

    /// <summary>
    /// The 2000 balance is negated into Balance, while the 1160 and 1150 balances pass through as
    /// the advance and claims figures unchanged.
    /// </summary>
    private async Task<SupplierDto> SupplierDtoAsync(Supplier s, CancellationToken ct)
        => ToDto(s,
            -await ledger.PartyBalanceAsync("2000", s.Id, ct),
            await ledger.PartyBalanceAsync("1160", s.Id, ct),
            await ledger.PartyBalanceAsync("1150", s.Id, ct));

    private static SupplierDto ToDto(Supplier s, decimal balance, decimal advance, decimal claims)
        => new(s.Id, s.Name, s.Phone, s.Address, balance, s.Version, s.ReturnWindowDays, advance, claims,
               s.ContactPerson, s.Email, s.Ntn, s.CreditDays, s.Notes);

    /// <summary>
    /// The effective credit limit and days come from CustomerGroupService.CreditOf, using the
    /// customer's own fields and its group. Each value is sent with the source it came from.
    /// </summary>
    private static CustomerDto ToDto(Customer c, decimal balance, decimal advance, string? priceListName, IReadOnlyDictionary<Guid, CustomerGroup> groups)
    {
        var credit = CustomerGroupService.CreditOf(c, groups);
        return new CustomerDto(c.Id, c.Name, c.Phone, c.Address, c.Kind.ToString().ToLowerInvariant(), (PriceTierDto)c.PriceTier,
            c.CreditLimit, balance, c.IsActive, c.Version, advance, c.PriceListId, priceListName, c.Code, c.Cnic, c.CreditDays,
            c.Notes, c.GroupId, c.GroupId is { } gid ? groups.GetValueOrDefault(gid)?.Name : null,
            credit.Limit, CustomerGroupService.From(credit.LimitFrom), credit.Days, CustomerGroupService.From(credit.DaysFrom), c.NoSms);
    }

    /// <summary>
    /// Who owes the shop money: one page of customers, and a strip on top with the totals so the search box and the
    /// balance filter can't move them. The money is the ledger's receivable account, and what they've paid ahead is the
    /// advances account. Each row also carries the name of the customer's price list.
    /// </summary>
    public async Task<CustomerListDto> CustomerAccountsAsync(Actor actor, string? q, string? balance, int page, int pageSize, CancellationToken ct)
    {
        // Any one of the three permissions is enough to view this sheet.
        actor.RequireAny(["payment.receive", "reports.view", "parties.edit"]);
        // Each call returns balances for the whole account keyed by party id. A customer missing
        // from the map reads as 0 through GetValueOrDefault.
        var owed = await ledger.PartyBalancesAsync("1100", ct);
        var held = await ledger.PartyBalancesAsync("2100", ct);
        // Every customer in the tenant is loaded, with no cap, because the totals and the filters
        // need all of them.
        var all = await db.Customers.AsNoTracking().Where(c => c.TenantId == actor.TenantId).ToListAsync(ct);
        var lists = await db.PriceLists.AsNoTracking().Where(l => l.TenantId == actor.TenantId)
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var groups = await CustomerGroupService.ByIdAsync(db, actor.TenantId, ct);
        var rows = all.Select(c => ToDto(c, owed.GetValueOrDefault(c.Id), -held.GetValueOrDefault(c.Id),
            c.PriceListId is { } pl ? lists.GetValueOrDefault(pl) : null, groups)).ToList();
        // The totals are taken before search and filter, so the strip shows the whole shop's
        // figures whatever the screen is narrowed to.
        var totalOwed = rows.Sum(r => r.Balance);
        var totalHeld = rows.Sum(r => r.Advance);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var term = q.Trim();
            // The search runs in memory. Name and code ignore case, while phone and CNIC must
            // match exactly as typed.
            rows = rows.Where(c => c.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                                   || (c.Phone?.Contains(term, StringComparison.Ordinal) ?? false)
                                   || (c.Code?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                                   || (c.Cnic?.Contains(term, StringComparison.Ordinal) ?? false)).ToList();
        }
        // "over_limit" keeps active customers whose balance exceeds their effective limit, largest
        // excess first: a balance of 12500 against a 10000 limit sorts by 2500. An unknown or null
        // filter lists everyone by name, ignoring case.
        rows = balance switch
        {
            "owes" => rows.Where(c => c.Balance > 0).OrderByDescending(c => c.Balance).ThenBy(c => c.Name).ToList(),
            "advance" => rows.Where(c => c.Advance > 0).OrderByDescending(c => c.Advance).ThenBy(c => c.Name).ToList(),
            "over_limit" => rows.Where(c => c.IsActive && c.EffectiveCreditLimit is { } limit && c.Balance > limit).OrderByDescending(c => c.Balance - c.EffectiveCreditLimit!.Value).ThenBy(c => c.Name).ToList(),
            _ => rows.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList(),
        };
        // The page is at least 1 and the page size is held between 1 and 200. Page 3 of size 50
        // skips 100 rows, and a page past the end comes back empty. The returned count is the row
        // total after filtering.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 200);
        return new CustomerListDto(rows.Skip((page - 1) * pageSize).Take(pageSize).ToList(), page, pageSize, rows.Count, totalOwed, totalHeld);
    }

    /// <summary>
    /// Who the shop owes money to: the same page, off the ledger's payable account (the goods they've sent in, less
    /// what's been paid), plus what's been handed over for stock still to come, and the goods that arrived with no
    /// bill against them yet (the ledger's received accounts), so the strip reads what the sheet's columns read.
    /// </summary>
    public async Task<SupplierListDto> SupplierAccountsAsync(Actor actor, string? q, string? balance, int page, int pageSize, CancellationToken ct)
    {
        // Same shape as the customer sheet, with supplier permissions and three balance maps.
        actor.RequireAny(["payment.make", "purchase.post", "reports.view", "parties.edit"]);
        var owed = await ledger.PartyBalancesAsync("2000", ct);
        var advance = await ledger.PartyBalancesAsync("1160", ct);
        var claims = await ledger.PartyBalancesAsync("1150", ct);
        var rows = (await db.Suppliers.AsNoTracking().Where(s => s.TenantId == actor.TenantId).ToListAsync(ct))
            .Select(s => ToDto(s, -owed.GetValueOrDefault(s.Id), advance.GetValueOrDefault(s.Id), claims.GetValueOrDefault(s.Id))).ToList();
        // As with customers, the totals cover every supplier before the search and balance filter
        // narrow the rows.
        var totalOwed = rows.Sum(r => r.Balance);
        var totalAdvance = rows.Sum(r => r.Advance);
        var totalClaims = rows.Sum(r => r.OpenClaims);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var term = q.Trim();
            // The search covers name, contact person and phone. The phone must match exactly,
            // while the other two ignore case.
            rows = rows.Where(s => s.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                                   || (s.ContactPerson?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                                   || (s.Phone?.Contains(term, StringComparison.Ordinal) ?? false)).ToList();
        }
        // An unrecognised filter, including "over_limit", falls through to the full list sorted by
        // name.
        rows = balance switch
        {
            "payable" => rows.Where(s => s.Balance > 0).OrderByDescending(s => s.Balance).ThenBy(s => s.Name).ToList(),
            "advance" => rows.Where(s => s.Advance > 0).OrderByDescending(s => s.Advance).ThenBy(s => s.Name).ToList(),
            _ => rows.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList(),
        };
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 200);
        return new SupplierListDto(rows.Skip((page - 1) * pageSize).Take(pageSize).ToList(), page, pageSize, rows.Count,
            totalOwed, totalAdvance, totalClaims);
    }

    /// <summary>The 13 digits of a CNIC, grouped 5-7-1 (35202-1234567-1); null when they don't add up to 13.</summary>
    public static string? NormalizeCnic(string text)
    {
        // Only spaces and hyphens are stripped, so any other character is left in place and fails
        // the digit test below.
        var digits = new string(text.Where(ch => ch is not ' ' and not '-').ToArray());
        // char.IsAsciiDigit rejects non-ASCII digits. "3520212345671" comes back as
        // "35202-1234567-1", while 12 or 14 digits give null.
        return digits.Length == 13 && digits.All(char.IsAsciiDigit)
            ? $"{digits[..5]}-{digits.Substring(5, 7)}-{digits[12]}" : null;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and anything else is trimmed, so optional fields
    /// never store empty strings.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
