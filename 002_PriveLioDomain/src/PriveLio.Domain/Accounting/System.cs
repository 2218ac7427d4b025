/*
 * Fixed account codes live here as string constants, along with the one mapping from a sale's
 * collection tender to the account it debits and the chart that is seeded at setup. Code ranges
 * follow account type: 1xxx are assets, 2xxx liabilities, 3xxx equity, 4xxx income, and 5xxx and
 * 6xxx expenses. ForTender and IsCustomerAccount must agree on which tenders post to a customer
 * balance. Chart lists the same constants, so changing a code here also changes the seeded row.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Accounting;

/// <summary>The system chart of accounts. Codes are fixed.</summary>
public static class SystemAccounts
{
    /// <summary>
    /// Codes are strings, not numbers, so code ordering and comparison are textual, for example
    /// "1031" sorts between "1030" and "1040".
    /// </summary>
    public const string Cash = "1000";
    public const string Bank = "1010";
    /// <summary>
    /// Card tenders debit this clearing asset through ForTender, not Bank directly.
    /// </summary>
    public const string CardClearing = "1020";
    public const string EasyPaisa = "1030";
    public const string JazzCash = "1031";
    /// <summary>
    /// No tender maps here in ForTender; the account exists only through Chart and any other code
    /// that names it.
    /// </summary>
    public const string GatewayClearing = "1040";
    /// <summary>
    /// Tender.OnAccount debits this account, raising what the customer owes.
    /// </summary>
    public const string Receivables = "1100";
    public const string SupplierClaims = "1150";
    public const string SupplierAdvances = "1160";
    public const string Inventory = "1200";
    public const string InterBranch = "1300";
    public const string Payables = "2000";
    /// <summary>
    /// This is a liability, yet ForTender returns it for Tender.Advance, so settling from an
    /// advance debits it and lowers the balance held for the customer.
    /// </summary>
    public const string CustomerAdvances = "2100";
    public const string SalesTaxPayable = "2200";
    public const string OwnerEquity = "3000";
    public const string OpeningBalanceEquity = "3100";
    public const string OwnerDrawings = "3200";
    public const string Sales = "4000";
    /// <summary>
    /// Although returns reduce sales, this code sits in the 4xxx range and Chart types it as
    /// Income.
    /// </summary>
    public const string SalesReturns = "4100";
    public const string LatePaymentCharges = "4900";
    public const string CostOfGoodsSold = "5000";
    public const string CostOfSalesLaterCharges = "5050";
    public const string StockAdjustments = "5100";
    public const string ReturnDifferences = "5200";
    public const string Rounding = "5300";
    public const string CashOverShort = "5900";
    public const string OperatingExpenses = "6000";
    public const string Rent = "6100";
    public const string Salaries = "6200";
    public const string Utilities = "6300";
    public const string Transport = "6400";
    public const string Repairs = "6500";
    public const string BankCharges = "6600";
    /// <summary>
    /// Chart names each constant explicitly, so a new constant is only seeded once a matching row
    /// is added to Chart.
    /// </summary>
    public const string GatewayFees = "6700";

    /// <summary>Maps a collection tender to the asset account it debits.</summary>
    public static string ForTender(Tender tender) => tender switch
    {
        Tender.Cash => Cash,
        Tender.Card => CardClearing,
        Tender.BankTransfer => Bank,
        Tender.EasyPaisa => EasyPaisa,
        Tender.JazzCash => JazzCash,
        Tender.OnAccount => Receivables,
        Tender.Advance => CustomerAdvances,
        _ => throw new ArgumentOutOfRangeException(nameof(tender)),
    };

    /// <summary>
    /// This is an extension method on Tender, so it is called as tender.IsCustomerAccount(). It is
    /// true only for OnAccount and Advance, the tenders ForTender maps to Receivables and
    /// CustomerAdvances. Every other known tender maps to a cash, bank, card or wallet account.
    /// </summary>
    public static bool IsCustomerAccount(this Tender tender)
        => tender is Tender.OnAccount or Tender.Advance;

    /// <summary>The seeded standard chart: code, name, type.</summary>
    public static readonly IReadOnlyList<(string Code, string Name, AccountType Type)> Chart =
    [
        (Cash, "Cash in hand", AccountType.Asset),
        (Bank, "Bank", AccountType.Asset),
        (CardClearing, "Card settlements receivable", AccountType.Asset),
        (EasyPaisa, "EasyPaisa wallet", AccountType.Asset),
        (JazzCash, "JazzCash wallet", AccountType.Asset),
        (GatewayClearing, "Online payments to be settled", AccountType.Asset),
        (Receivables, "Customer accounts receivable", AccountType.Asset),
        (SupplierClaims, "Supplier return claims", AccountType.Asset),
        (SupplierAdvances, "Advances to suppliers", AccountType.Asset),
        (Inventory, "Inventory (owned stock)", AccountType.Asset),
        (InterBranch, "Inter-branch transfers", AccountType.Asset),
        (Payables, "Supplier accounts payable", AccountType.Liability),
        (CustomerAdvances, "Customer advances", AccountType.Liability),
        (SalesTaxPayable, "Sales tax payable", AccountType.Liability),
        (OwnerEquity, "Owner's equity", AccountType.Equity),
        (OpeningBalanceEquity, "Opening balance equity", AccountType.Equity),
        (OwnerDrawings, "Owner's drawings", AccountType.Equity),
        (Sales, "Sales", AccountType.Income),
        (SalesReturns, "Sales returns", AccountType.Income),
        (LatePaymentCharges, "Late payment charges", AccountType.Income),
        (CostOfGoodsSold, "Cost of goods sold", AccountType.Expense),
        (CostOfSalesLaterCharges, "Cost of goods sold: later purchase charges", AccountType.Expense),
        (StockAdjustments, "Stock adjustments", AccountType.Expense),
        (ReturnDifferences, "Supplier return differences", AccountType.Expense),
        (Rounding, "Rounding", AccountType.Expense),
        (CashOverShort, "Cash over / short", AccountType.Expense),
        (OperatingExpenses, "Operating expenses", AccountType.Expense),
        (Rent, "Rent", AccountType.Expense),
        (Salaries, "Salaries and wages", AccountType.Expense),
        (Utilities, "Electricity, gas and internet", AccountType.Expense),
        (Transport, "Transport and delivery", AccountType.Expense),
        (Repairs, "Repairs and maintenance", AccountType.Expense),
        (BankCharges, "Bank charges", AccountType.Expense),
        (GatewayFees, "Online payment gateway fees", AccountType.Expense),
    ];
}
