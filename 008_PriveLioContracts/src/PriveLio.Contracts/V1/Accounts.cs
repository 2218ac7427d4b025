namespace PriveLio.Contracts.V1;

/// <summary>
/// How a sale is paid.
/// </summary>
public enum TenderDto
{
    /// <summary>Cash is payment in cash.</summary>
    Cash = 1,

    /// <summary>Card is payment by card.</summary>
    Card = 2,

    /// <summary>BankTransfer is payment by bank transfer.</summary>
    BankTransfer = 3,

    /// <summary>EasyPaisa is payment through the EasyPaisa wallet.</summary>
    EasyPaisa = 4,

    /// <summary>JazzCash is payment through the JazzCash wallet.</summary>
    JazzCash = 5,

    /// <summary>OnAccount is payment charged to the customer's account.</summary>
    OnAccount = 6,

    /// <summary>Advance is payment from the customer's advance.</summary>
    Advance = 7,
}

/// <summary>
/// The kinds of account money is kept in.
/// </summary>
public enum MoneyAccountKindDto
{
    /// <summary>Bank is a bank account.</summary>
    Bank = 1,

    /// <summary>CardSettlement is the account card payments settle into.</summary>
    CardSettlement = 2,

    /// <summary>EasyPaisa is an EasyPaisa wallet account.</summary>
    EasyPaisa = 3,

    /// <summary>JazzCash is a JazzCash wallet account.</summary>
    JazzCash = 4,
}

/// <summary>
/// Whether a party is a customer or a supplier.
/// </summary>
public enum PartyTypeDto
{
    /// <summary>Customer is a customer.</summary>
    Customer = 1,

    /// <summary>Supplier is a supplier.</summary>
    Supplier = 2,
}
