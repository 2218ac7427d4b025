/*
 * Keeps each tenant's list of expense categories by merging a fixed catalog of built-in categories
 * with the rows stored for that tenant. A built-in lives only in the catalog until someone first
 * changes it; then a row records whether it is switched on, and its version. A custom category
 * gets its own row plus an expense account under group 6000. Reads go through AllAsync and Merge.
 * Writes run inside uow.WriteAsync, check the name with Check and UniqueNameAsync, record audit
 * snapshots built by AuditOf, and then re-read the merged list to return the saved category.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Operations;

/// <summary>The expense classification list: the built-in categories, plus any the shop has added.</summary>
public sealed class ExpenseCategoryService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    /// <summary>
    /// Supplies UtcNow for the CreatedAtUtc and UpdatedAtUtc stamps on new and changed rows.
    /// </summary>
    private readonly IClock clock;

    public ExpenseCategoryService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock)
        => (this.db, this.uow, this.audit, this.clock) = (db, uow, audit, clock);

    /// <summary>The categories an expense can be filed under today — the built-ins plus the ones the shop has switched on.</summary>
    public async Task<IReadOnlyList<ExpenseCategoryDto>> ActiveAsync(Actor actor, CancellationToken ct)
        => (await AllAsync(db, actor.TenantId, ct)).Where(c => c.IsActive).ToList();

    /// <summary>Settings › Cash &amp; shifts › Expense categories.</summary>
    public async Task<ExpenseCategoryListDto> ListAsync(Actor actor, CancellationToken ct)
    {
        // Listing needs the store.configure permission, while ActiveAsync above serves any actor.
        actor.Require("store.configure");
        return new ExpenseCategoryListDto(await AllAsync(db, actor.TenantId, ct));
    }

    /// <summary>
    /// Rows are read without tracking, so the returned DTOs are detached snapshots. The result
    /// lists the built-ins in catalog order, followed by the custom categories sorted by name
    /// case-insensitively.
    /// </summary>
    public static async Task<IReadOnlyList<ExpenseCategoryDto>> AllAsync(
        IStoreDb db, Guid tenantId, CancellationToken ct)
        => Merge(await db.ExpenseCategories.AsNoTracking().Where(c => c.TenantId == tenantId).ToListAsync(ct));

    /// <summary>
    /// Every catalog entry appears whether or not it has a row. Stored rows only decide its on/off
    /// state and version.
    /// </summary>
    private static IReadOnlyList<ExpenseCategoryDto> Merge(IReadOnlyList<ExpenseCategory> rows)
    {
        var builtIn = ExpenseCategories.All.Select(c =>
        {
            // When a built-in has no row, its Version is 0. UpdateAsync reads a missing row as
            // version 0 too, so the first change to a built-in must send ExpectedVersion 0.
            var row = rows.FirstOrDefault(r => r.Code == c.Code);
            // A built-in carries its name and account from the catalog; it only ever varies in whether it is switched off, and
            // `other` can never be, so there is always somewhere to put an expense.
            return row is null
                ? new ExpenseCategoryDto(c.Code, c.Name, c.AccountCode, IsBuiltIn: true, IsActive: true, 0)
                : new ExpenseCategoryDto(c.Code, c.Name, c.AccountCode, IsBuiltIn: true, row.IsActive || c.Code == "other", row.Version);
        });
        // This skips rows flagged built-in and any row whose code matches a catalog code, so a
        // stored row cannot appear twice or shadow a built-in.
        var custom = rows.Where(r => !r.IsBuiltIn && ExpenseCategories.All.All(c => c.Code != r.Code))
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => new ExpenseCategoryDto(r.Code, r.Name, r.AccountCode, IsBuiltIn: false, r.IsActive, r.Version));
        return builtIn.Concat(custom).ToList();
    }

    /// <summary>Code → display name: the name in force when the expense is read, so a renamed category reads as it is now.</summary>
    public static async Task<IReadOnlyDictionary<string, string>> NamesAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
        => (await AllAsync(db, tenantId, ct)).ToDictionary(c => c.Code, c => c.Name);

    /// <summary>What an expense may be filed under.</summary>
    public static async Task<ExpenseCategoryDto> ForNewExpenseAsync(
        IStoreDb db, Guid tenantId, string code, CancellationToken ct)
    {
        // This searches the merged list, switched-off categories included, so an inactive one is
        // found and refused below.
        var category = (await AllAsync(db, tenantId, ct)).FirstOrDefault(c => c.Code == code);
        if (category is not null && !category.IsActive)
        {
            // Say so plainly rather than booking against a category that is switched off.
            throw new DomainException("expense_category.inactive", $"{category.Name} is switched off (Settings › Cash & shifts › Expense categories). Choose another category.",
                new Dictionary<string, object?> { ["category"] = category.Name + " is switched off." });
        }
        // When the code matches no category, this returns null, and the caller receives it.
        return category!;     // An unknown code is not switched off.
    }

    /// <summary>Add a category. It becomes an account of its own under the expense group.</summary>
    public async Task<ExpenseCategoryDto> AddAsync(Actor actor, AddExpenseCategoryRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // The name is cleaned and validated before the write starts, so a bad name fails without
        // opening a transaction.
        var name = Check(r.Name);
        var code = await uow.WriteAsync(async () =>
        {
            // This runs inside the write so that the uniqueness check and the insert share one
            // unit of work.
            await UniqueNameAsync(actor.TenantId, name, except: null, ct);
            var group = "6000";                 // every category sits under it.
            var taken = await db.Accounts.AsNoTracking()
                .Where(a => a.TenantId == actor.TenantId && a.Code.StartsWith(group + "-"))
                .Select(a => a.Code).ToListAsync(ct);
            // next is the highest numeric suffix among the tenant's 6000-xx account codes, and a
            // suffix that does not parse counts as 0. For example, with 6000-01 and 6000-03 taken,
            // next is 3 and the new category is numbered 4. Gaps are not reused.
            var next = taken.Select(c => int.TryParse(c.Substring(group.Length + 1), out var n) ? n : 0).DefaultIfEmpty(0).Max();
            // When the highest suffix is already 99, adding one more would pass 99, so the add is
            // refused.
            if (next >= 99)
            {
                throw new DomainException("expense_category.limit", "A shop can add up to 99 expense categories.");
            }

            var now = clock.UtcNow;
            // A new custom category starts at Version 1, so its first update must send
            // ExpectedVersion 1.
            var category = new ExpenseCategory
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                Code = ExpenseCategories.CustomCode(next + 1),
                Name = name,
                AccountCode = MoneyAccountKinds.SubCode(group, next + 1),
                IsBuiltIn = false,
                IsActive = r.IsActive,
                Version = 1,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
            };
            db.ExpenseCategories.Add(category);
            // The account copies the category's name and on/off state and hangs under group 6000.
            // UpdateAsync keeps the name and state in step later.
            db.Accounts.Add(new Account
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                Code = category.AccountCode,
                Name = name,
                Type = AccountType.Expense,
                IsSystem = false,
                IsActive = r.IsActive,
                ParentCode = group,
            });
            audit.Record(actor, actor.TenantId, "expense_category.add", "expense_category", category.Id, null, AuditOf(category));
            return category.Code;
        }, ct);

        // This re-reads the list after the write commits and returns the merged DTO. Single throws
        // if the code is not there.
        return (await AllAsync(db, actor.TenantId, ct)).Single(c => c.Code == code);
    }

    /// <summary>Rename a category or switch it off. An expense can no longer be filed under a category that is switched off.
    ///          <c>other</c> is never switched off.</summary>
    public async Task<ExpenseCategoryDto> UpdateAsync(Actor actor, string code, UpdateExpenseCategoryRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // When the code is not in the catalog, FirstOrDefault yields a default entry whose Code is
        // null. Every later builtIn.Code is null test relies on this.
        var builtIn = ExpenseCategories.All.FirstOrDefault(c => c.Code == code);
        // A custom name goes through Check's cleaning and limits. A built-in's name is only
        // trimmed and is compared against the catalog further down.
        var name = builtIn.Code is null ? Check(r.Name) : (r.Name ?? string.Empty).Trim();      // a built-in's name is reference data: it rides along, and cannot be set to anything else

        await uow.WriteAsync(async () =>
        {
            var row = await db.ExpenseCategories.SingleOrDefaultAsync(c => c.TenantId == actor.TenantId && c.Code == code, ct);
            if (row is null && builtIn.Code is null)
            {
                throw new NotFoundException("Expense category", code);
            }
            // Optimistic concurrency: a built-in with no row yet counts as version 0, matching
            // what Merge reports.
            var current = row?.Version ?? 0;
            if (current != r.ExpectedVersion)
            {
                throw new ConflictException("concurrency.version_mismatch", "This category was changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = current });
            }
            if (builtIn.Code is not null)
            {
                // A built-in request may leave the name empty or repeat the catalog name exactly
                // (ordinal comparison). Any other value is refused.
                if (name.Length > 0 && !string.Equals(name, builtIn.Name, StringComparison.Ordinal))
                {
                    throw new DomainException("expense_category.built_in", $"{builtIn.Name} is one of PriveLio's own categories: it keeps its name. " +
                        "Add a category of your own instead, and switch this one off if you do not use it.",
                        new Dictionary<string, object?> { ["name"] = "A built-in category keeps its name." });
                }
                if (!r.IsActive && code == "other")
                {
                    throw new DomainException("expense_category.other_required", $"{builtIn.Name} stays on, so there is always somewhere to record an expense.",
                        new Dictionary<string, object?> { ["isActive"] = "This category cannot be switched off." });
                }
            }
            else
            {
                // row cannot be null here, because a missing row with no catalog entry has already
                // thrown. Excluding its own Id lets the category keep its current name.
                await UniqueNameAsync(actor.TenantId, name, except: row!.Id, ct);
            }
            var now = clock.UtcNow;
            // The before-snapshot for a built-in with no row is built from its catalog defaults,
            // so the audit entry still shows the earlier state.
            var before = row is null
                ? (object)new { Code = code, Name = builtIn.Name, AccountCode = builtIn.AccountCode, IsBuiltIn = true, IsActive = true }
                : AuditOf(row);

            // A built-in has no row until someone first changes it.
            if (row is null)
            {
                // Version starts at 0 so that the increment below stores 1.
                row = new ExpenseCategory
                {
                    Id = Ids.New(),
                    TenantId = actor.TenantId,
                    Code = code,
                    Name = builtIn.Name,
                    AccountCode = builtIn.AccountCode,
                    IsBuiltIn = true,
                    Version = 0,
                    CreatedAtUtc = now,
                };
                db.ExpenseCategories.Add(row);
            }
            // Only custom categories rename and sync their account; a built-in's name and account
            // are left as the catalog has them.
            if (!row.IsBuiltIn)
            {
                row.Name = name;
                // If no account with the category's code exists, only the category row changes.
                var account = await db.Accounts.SingleOrDefaultAsync(a => a.TenantId == actor.TenantId && a.Code == row.AccountCode, ct);
                if (account is not null)
                {
                    account.Name = name;
                    account.IsActive = r.IsActive;
                }
            }
            row.IsActive = r.IsActive;
            // The increment applies to every saved update, so the next request must send the new
            // value.
            row.Version++;
            row.UpdatedAtUtc = now;
            audit.Record(actor, actor.TenantId, "expense_category.update", "expense_category", row.Id, before, AuditOf(row));
            return true;
        }, ct);

        // This returns the state as merged after the commit, including the forced-on rule for
        // other.
        return (await AllAsync(db, actor.TenantId, ct)).Single(c => c.Code == code);
    }

    /// <summary>“Travel” and “travel” are the same name to the people keeping the books.</summary>
    private async Task UniqueNameAsync(Guid tenantId, string name, Guid? except, CancellationToken ct)
    {
        // Built-in rows are skipped here because every catalog name is checked below. The row
        // being renamed is excluded through except.
        var taken = await db.ExpenseCategories.AsNoTracking()
            .Where(c => c.TenantId == tenantId && !c.IsBuiltIn && c.Id != except).Select(c => c.Name).ToListAsync(ct);
        // The comparison ignores case, so Travel and travel clash, including with a built-in's
        // name.
        if (taken.Concat(ExpenseCategories.All.Select(c => c.Name)).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["name"] = $"Another expense category is called {name}." });
        }
    }

    private static string Check(string name)
    {
        // Splitting on null separators splits on whitespace, so runs of spaces, tabs and line
        // breaks collapse to single spaces. For example, "  Staff   meals " becomes "Staff meals".
        var clean = string.IsNullOrWhiteSpace(name) ? string.Empty : string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The checks run in order: empty, longer than 60 characters after collapsing, then control
        // characters. Only the first fault found is reported.
        var fault = clean.Length == 0 ? "Name the category, e.g. Packing material or Staff meals."
            : clean.Length > 60 ? "Keep the name to 60 characters."
            : clean.Any(char.IsControl) ? "The name has a character that cannot be printed." : null;
        if (fault is not null)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["name"] = fault });
        }
        return clean;
    }

    /// <summary>
    /// The snapshot holds the business fields only, leaving out Id, Version and timestamps, so
    /// audit entries compare meaning rather than bookkeeping.
    /// </summary>
    private static object AuditOf(ExpenseCategory c)
        => new { c.Code, c.Name, c.AccountCode, c.IsBuiltIn, c.IsActive };
}
