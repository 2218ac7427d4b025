/*
 * Builds the staff-role list a store screen shows, with one row per built-in role giving its name,
 * description, active staff count and held permissions grouped under the catalogue's headings.
 * ListAsync gates on the actor's permissions and reads the tenant's active staff, discount limits
 * and role settings once. It also reads the quick-add mode once. Then, for each role, it asks
 * RoleGrants which permissions are held, passes them to Describe and fills the discount, wholesale
 * and owner-cash settings onto the returned record. Describe reads no database itself and works
 * only from its arguments and the static tables.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Identity;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>
/// The staff roles the store has, with the permissions each one carries. A
/// role's permissions default to its column of <see cref="Permissions.For"/>.
/// Built in rather than stored: a role is a fixed set of grants today, not
/// something a store edits.
/// </summary>
public sealed class RoleService
{
    /// <summary>
    /// The order of these six entries is the order of the rows ListAsync returns. The descriptions
    /// are display text only: the grants a row lists come from RoleGrants or Permissions.For, so
    /// editing a description changes no access.
    /// </summary>
    private static readonly (StaffRole Role, string Name, string Description)[] Roles =
    {
        (StaffRole.Owner, "Owner", "Everything, including staff accounts, closing the books, the audit log, the plan and billing, restoring a backup, the owner's own cash and correcting a supplier bill after its day."),
        (StaffRole.Manager, "Manager", "Runs the shop: everything except staff accounts, closing the books, the audit log, restoring a backup, the tills' certificate, correcting a supplier bill after its day and (unless the owner gives it) the owner's own cash."),
        (StaffRole.Cashier, "Cashier", "Bills at the till, takes khata payments and reprints receipts; sees stock. Sees only their own bills."),
        (StaffRole.Accountant, "Accountant", "The books, payments, expenses, opening balances and reports; does not bill or change stock."),
        (StaffRole.Warehouse, "Warehouse", "Receives, adjusts and counts stock, edits items and sends goods back to suppliers."),
        (StaffRole.Auditor, "Auditor", "Reads the reports, the books, stock and the audit log; changes nothing."),
    };

    /// <summary>
    /// Permission -> (group, plain-language label). Ordered for the screen: the
    /// work the shop actually does first, administration last.
    /// </summary>
    private static readonly (string Group, string Key, string Label)[] Catalogue =
    {
        ("Selling", "sale.post", "Bill at the till, take customer orders and deliver them"),
        ("Selling", "sale.on_account", "Sell on khata (credit)"),
        ("Selling", "sale.credit_override", "Put a bill on khata over the customer's limit or with an overdue bill, or approve it for someone else, where the shop asks for an approval"),
        ("Selling", "sale.expired_override", "Sell an item that has expired stock, or approve it for someone else, where the shop asks for an approval"),
        ("Selling", "sale.return", "Take returns against a bill"),
        ("Selling", "sale.void", "Void a bill the same day, when nothing was returned against it"),
        ("Selling", "sale.price_override", "Change a price, or give or approve a discount beyond the shop's limit (up to the role's own limit, if set)"),
        ("Selling", "sale.wholesale", "Switch a bill between retail and wholesale prices, or approve the switch for someone else"),
        ("Selling", "sale.below_cost", "Sell below cost, with a reason"),
        ("Selling", "order.cancel", "Cancel what is left of a customer order"),
        ("Selling", "print.reprint", "Reprint a receipt (marked duplicate)"),
        ("Selling", "catalog.quick_add", "Add an item at the till when a scanned code matches none, or approve it for someone else (as Settings › Products allows)"),

        ("Money", "payment.receive", "Receive khata payments and advances from customers"),
        ("Money", "payment.make", "Pay suppliers"),
        ("Money", "advance.refund", "Pay back a customer's unused advance"),
        ("Money", "expense.post", "Record expenses and move cash to or from the bank"),
        ("Money", "cash.move_large", "Move cash of the amount the shop asks an approval from, or approve it for someone else"),
        ("Money", "expense.void", "Void an expense the same day"),
        ("Money", "cash.owner", "Record the owner's own cash taken out of the shop or put in (drawer, bank or wallet), and void it the same day"),
        ("Money", "opening.post", "Enter what customers and suppliers owed before PriveLio"),
        ("Money", "shift.operate", "Open a till shift and count the drawer at the close"),
        ("Money", "shift.review", "See every shift and its Z report"),
        ("Money", "accounting.view", "See the books: day book, ledgers, trial balance, balance sheet"),
        ("Money", "period.lock", "Close the books through a date, or open them again"),
        ("Money", "gateway.reconcile", "Enter or import what an online payment gateway paid out, match it to the payments, post and reverse it"),
        ("Money", "khata.late_charges", "Post late payment charges on customers' khata from the preview (as Settings › Payments allows), and void one the same day"),
        ("Money", "khata.sms", "Send SMS payment reminders to customers through the shop's SMS account, and read the reminders sent"),

        ("Stock and purchasing", "stock.view", "See stock and its movements (quantities)"),
        ("Stock and purchasing", "cost.view", "See what stock cost: average and last costs, stock value, purchase orders, adjustments, counts and transfers"),
        ("Stock and purchasing", "purchase.post", "Receive stock and supplier bills, and purchase orders"),
        ("Stock and purchasing", "purchase.void", "Void a supplier bill the same day"),
        ("Stock and purchasing", "purchase.correct", "Correct a supplier bill after its day while its goods are untouched: change its supplier, or void it"),
        ("Stock and purchasing", "stock.adjust", "Adjust, count and transfer stock, and send it to other branches"),
        ("Stock and purchasing", "stock_adjustment.void", "Void a stock adjustment the same day"),
        ("Stock and purchasing", "catalog.edit", "Add and edit items"),
        ("Stock and purchasing", "pricing.manage", "Price lists, contract prices, quantity breaks and promotions"),
        ("Stock and purchasing", "supplier_return.post", "Send goods back to a supplier"),
        ("Stock and purchasing", "supplier_return.override", "Send goods back after the supplier's return window"),
        ("Stock and purchasing", "supplier_return.approve", "Send goods back to a supplier, or approve it for someone else, where the shop asks for an approval of every return"),
        ("Stock and purchasing", "branch_transfer.approve", "Send goods to another branch, or approve it for someone else, where the shop asks for an approval of every transfer"),
        ("Stock and purchasing", "supplier_credit.post", "Record a supplier's credit note and write off what they did not credit"),
        ("Stock and purchasing", "supplier_return.void", "Void a return to a supplier the supplier has not credited"),

        ("Customers and suppliers", "parties.edit", "Add and edit customers and suppliers"),

        ("Reports", "dashboard.view", "Open the dashboard"),
        ("Reports", "reports.view", "See every bill, sales, profit and the reports"),
        ("Reports", "audit.view", "Read the audit log"),

        ("Administration", "staff.manage", "Add staff, change their roles and reset their passwords"),
        ("Administration", "store.configure", "Store settings, FBR POS, backups, PriveLio Cloud, tills and updates"),
        ("Administration", "account.manage", "The plan and licence, and billing, invoices and support in PriveLio Cloud"),
        ("Administration", "backup.restore", "Restore a backup in place of the store's data, confirmed with their own password"),
        ("Administration", "lan.certificate", "Change the certificate tills on other PCs check the store PC by"),

        ("Your account", "profile.password", "Change one's own password and PIN"),
        ("Support", "crash.report", "Hand this PC's crash reports (no customer details) to the store server"),
    };

    /// Permission -> plain-language label, for anything that needs a sentence.
    public static IReadOnlyDictionary<string, string> Labels { get; } = Catalogue.ToDictionary(c => c.Key, c => c.Label);

    /// <summary>
    /// Permissions that deserve a mark of their own on the screen.
    /// </summary>
    public static readonly IReadOnlySet<string> Sensitive = new HashSet<string>
    {
        "sale.price_override", "sale.wholesale", "sale.below_cost", "sale.credit_override",
        "sale.expired_override", "cash.move_large", "sale.void",
        "purchase.void", "stock_adjustment.void", "expense.void",
        "advance.refund", "opening.post", "period.lock", "stock.adjust",
        "supplier_return.override", "supplier_return.approve", "branch_transfer.approve",
        "supplier_credit.post",
        "staff.manage", "store.configure", "backup.restore",
        "gateway.reconcile", "khata.late_charges", "cash.owner",
        "purchase.correct", "supplier_return.void",
    };

    private readonly IStoreDb db;
    /// <summary>
    /// Supplies the per-role discount limits, which are keyed by DiscountLimitService.RoleKey
    /// rather than by StaffRole itself.
    /// </summary>
    private readonly DiscountLimitService limits;

    public RoleService(IStoreDb db, DiscountLimitService limits) { this.db = db; this.limits = limits; }

    public async Task<IReadOnlyList<RoleDto>> ListAsync(Actor actor, CancellationToken ct)
    {
        // The gate stands before every read, so the list is open only to an actor holding
        // staff.manage or audit.view.
        actor.RequireAny("staff.manage", "audit.view");

        // Only the role column of active staff in the actor's tenant is fetched, and the grouping
        // happens in memory. For example, three active cashiers and one inactive one give Cashier
        // a count of 3. A role with no active staff has no entry here and reads as 0 through
        // GetValueOrDefault below.
        var counts = (await db.Staff.AsNoTracking()
                .Where(s => s.TenantId == actor.TenantId && s.IsActive)
                .Select(s => s.Role).ToListAsync(ct))
            .GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count());

        // The shop's discount limits and role settings, read once for every row.
        var discounts = (await limits.AllAsync(actor.TenantId, ct)).ToDictionary(d => d.Role);
        // Keyed by role, so each role needs at most one settings row per tenant, because a
        // duplicate key makes the dictionary build throw. A role with no row gets null, and
        // RoleGrants works from that null.
        var rows = await db.RoleSettings.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId)
            .ToDictionaryAsync(r => r.Role, ct);
        // Read once and handed to every role's Held call, because whether catalog.quick_add is
        // granted can depend on this mode.
        var quickAdd = await RoleGrants.QuickAddModeAsync(db, ct);

        // Held combines the role, its settings row (possibly null) and the quick-add mode into the
        // permission set Describe lists. Describe leaves Discount, Wholesale and OwnerCash unset,
        // so the `with` copy fills them in. Discount is found through RoleKey, and a role with no
        // limit gets the default value.
        return Roles.Select(r => Describe(r.Role, r.Name, r.Description,
                counts.GetValueOrDefault(r.Role), RoleGrants.Held(r.Role, rows.GetValueOrDefault(r.Role), quickAdd)) with
            { Discount = discounts.GetValueOrDefault(DiscountLimitService.RoleKey(r.Role)),
              Wholesale = RoleGrants.WholesaleOf(r.Role, rows.GetValueOrDefault(r.Role)),
              OwnerCash = RoleGrants.OwnerCashOf(r.Role, rows.GetValueOrDefault(r.Role)) }).ToList();
    }

    /// <summary>One role's row, grouped the way the catalogue groups it.</summary>
    /// <param name="held">The permissions counted and listed; defaults to the role's
    /// column of the matrix.</param>
    public static RoleDto Describe(StaffRole role, string name, string description, int activeStaff,
        IReadOnlySet<string>? held = null)
    {
        // Falls back to the fixed matrix column only when no set is passed, which ListAsync never
        // does.
        held ??= Permissions.For(role);
        // Where keeps catalogue order, and GroupBy yields groups in order of first appearance, so
        // headings and the permissions under them follow the catalogue's order. A heading with no
        // held permission is left out. For example, a role holding only sale.post and stock.view
        // gets two groups, Selling and then Stock and purchasing.
        var groups = Catalogue.Where(c => held.Contains(c.Key))
            .GroupBy(c => c.Group)
            .Select(g => new PermissionGroupDto(g.Key,
                [.. g.Select(c => new PermissionDto(c.Key, c.Label, Sensitive.Contains(c.Key)))]))
            .ToList();

        // A permission this catalogue does not name is still listed, under its
        // own heading, with its key for a label.
        var unlisted = held.Where(p => !Labels.ContainsKey(p)).Order().ToList();
        // The Other heading is added only when needed and always comes after every catalogue
        // heading, with its keys sorted.
        if (unlisted.Count > 0)
        {
            // With no catalogue entry to draw on, the label is the key itself.
            groups.Add(new PermissionGroupDto("Other", [.. unlisted.Select(p => new PermissionDto(p, p, Sensitive.Contains(p)))]));
        }

        // The key is the enum name in lower case, so StaffRole.Warehouse becomes "warehouse". Both
        // counts are taken over the whole held set, including any permissions under Other. For
        // example, a set of 10 permissions of which 3 are in Sensitive gives PermissionCount 10
        // and SensitiveCount 3.
        return new RoleDto(
            Key: role.ToString().ToLowerInvariant(),
            Name: name,
            Description: description,
            PermissionCount: held.Count,
            SensitiveCount: held.Count(Sensitive.Contains),
            ActiveStaff: activeStaff,
            Groups: groups);
    }
}
