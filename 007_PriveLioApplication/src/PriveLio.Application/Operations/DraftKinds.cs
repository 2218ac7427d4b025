namespace PriveLio.Application.Operations;

/// <summary>The documents a draft may hold.</summary>
public static class DraftKinds
{
    public const string Purchase = "purchase";
    public const string StockAdjustment = "stock_adjustment";
    public const string Expense = "expense";

    public static readonly IReadOnlyList<string> All = [Purchase, StockAdjustment, Expense];
}

/// <summary>The permission each draft's document needs.</summary>
internal static class Perm
{
    public const string PurchasePost = "purchase.post";
    public const string StockAdjust = "stock.adjust";
    public const string ExpensePost = "expense.post";
}
