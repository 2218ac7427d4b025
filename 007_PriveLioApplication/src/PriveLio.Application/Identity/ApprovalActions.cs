namespace PriveLio.Application.Identity;

/// <summary>
/// The actions a supervisor's one-time approval can authorize. The wire vocabulary is the
/// stable <c>SupervisorApproval.Action</c> string — renaming a member must not change the
/// value, because approvals already recorded must still match.
/// </summary>
public static class ApprovalActions
{
    public const string Sale = "sale";
    public const string Return = "return";
    public const string ReturnWithoutBill = "return_without_bill";
    public const string Reprint = "reprint";
    public const string HeldBillDiscard = "held_bill_discard";

    public const string SaleCredit = "sale_credit";
    public const string CashMove = "cash_move";
    public const string SaleExpired = "sale_expired";
    public const string SupplierReturn = "supplier_return";
    public const string BranchTransfer = "branch_transfer";
    public const string QuickAdd = "catalog_quick_add";

    /// <summary>
    /// Under borrowing, a latch may be redeemed by a supervisor other than its issuer — but
    /// never by just any supervisor. The approver must be able to grant every permission the
    /// action stands for, so a supervisor who cannot authorize a discount cannot launder one by
    /// first getting another's approval.
    /// </summary>
    public static IReadOnlySet<string>? Lendable(string action) => action switch
    {
        Sale => new HashSet<string>
        {
            "sale.price_override",
            "sale.below_cost",
            "sale.wholesale",
        },
        Return or ReturnWithoutBill => new HashSet<string> { "sale.return" },
        Reprint => new HashSet<string> { "print.reprint" },
        HeldBillDiscard => new HashSet<string> { "sale.void" },
        SaleCredit => new HashSet<string> { "sale.credit_override" },
        CashMove => new HashSet<string> { "cash.move_large" },
        SaleExpired => new HashSet<string> { "sale.expired_override" },
        SupplierReturn => new HashSet<string> { "supplier_return.approve" },
        BranchTransfer => new HashSet<string> { "branch_transfer.approve" },
        QuickAdd => new HashSet<string> { "catalog.quick_add", "stock.adjust" },
        _ => null,
    };
}
