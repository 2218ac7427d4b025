/*
 * Builds a fixed role-to-permission matrix once, when the type is first used. Owner gets the full
 * list, Manager gets that list minus the owner-only codes, and the other roles get hand-picked
 * sets. Every set, including the empty fallback For returns for a role missing from the matrix,
 * also holds the two codes in Everyone, which Set appends.
 */
namespace PriveLio.Domain.Identity;

/// <summary>The permission codes each role holds by default (the matrix the roles page describes).</summary>
public static class Permissions
{
    /// <summary>
    /// Public constants for five codes; the lists below reuse them, so a change here flows into
    /// every role that holds them.
    /// </summary>
    public const string StoreConfigure = "store.configure";
    public const string PricingManage = "pricing.manage";
    public const string ReportsView = "reports.view";
    public const string StockView = "stock.view";
    public const string CostView = "cost.view";

    private static readonly string[] Everyone = ["profile.password", "crash.report"];

    private static readonly string[] Owner =
    [
        "sale.post", "sale.on_account", "sale.credit_override", "sale.expired_override", "sale.return", "sale.void",
        "sale.price_override", "sale.wholesale", "sale.below_cost", "order.cancel", "print.reprint", "catalog.quick_add",
        "payment.receive", "payment.make", "advance.refund", "expense.post", "cash.move_large", "expense.void", "cash.owner",
        "opening.post", "shift.operate", "shift.review", "accounting.view", "period.lock", "gateway.reconcile",
        "khata.late_charges", "khata.sms", StockView, CostView, "purchase.post", "purchase.void", "purchase.correct",
        "stock.adjust", "stock_adjustment.void", "catalog.edit", PricingManage, "supplier_return.post",
        "supplier_return.override", "supplier_return.approve", "branch_transfer.approve", "supplier_credit.post",
        "supplier_return.void", "parties.edit", "dashboard.view", ReportsView, "audit.view", "staff.manage",
        StoreConfigure, "account.manage", "backup.restore", "lan.certificate",
    ];

    /// <summary>
    /// Each of these eight codes also appears in Owner; a code missing from Owner would just be
    /// ignored, since Except only removes.
    /// </summary>
    private static readonly string[] OwnerOnly =
        ["staff.manage", "period.lock", "audit.view", "account.manage", "backup.restore", "lan.certificate", "purchase.correct", "cash.owner"];

    /// <summary>
    /// Except drops duplicates and Set builds HashSets, so a code repeated in any list collapses to
    /// one entry.
    /// </summary>
    private static readonly Dictionary<StaffRole, IReadOnlySet<string>> Matrix = new()
    {
        [StaffRole.Owner] = Set(Owner),
        [StaffRole.Manager] = Set(Owner.Except(OwnerOnly)),
        [StaffRole.Cashier] = Set(["sale.post", "sale.on_account", "payment.receive", "print.reprint", StockView, "shift.operate"]),
        [StaffRole.Accountant] = Set(["accounting.view", "payment.receive", "payment.make", "advance.refund", "expense.post",
            "expense.void", "opening.post", "shift.review", "gateway.reconcile", "khata.late_charges", "khata.sms",
            "parties.edit", "dashboard.view", ReportsView, StockView, CostView]),
        [StaffRole.Warehouse] = Set(["purchase.post", "stock.adjust", StockView, CostView, "catalog.edit", "supplier_return.post"]),
        [StaffRole.Auditor] = Set(["dashboard.view", ReportsView, "accounting.view", "shift.review", StockView, CostView, "audit.view"]),
    };

    /// <summary>The codes <paramref name="role"/> holds before any of the shop's own switches.</summary>
    public static IReadOnlySet<string> For(StaffRole role) => Matrix.GetValueOrDefault(role) ?? Set([]);

    /// <summary>
    /// Everyone is appended after Except has run for Manager, so the owner-only filter can never
    /// strip the shared codes.
    /// </summary>
    private static HashSet<string> Set(IEnumerable<string> codes) => [.. codes.Concat(Everyone)];
}
