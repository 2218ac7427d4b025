namespace PriveLio.Contracts.V1;

// Customer create/update payload. ExpectedVersion carries the version the
// caller last saw when updating. The editable customer set: identity
// (Name+Phone), fiscal/billing (Cnic, NoSms), credit terms (Code, CreditLimit,
// CreditDays, PriceTier, PriceListId), plus Address/Kind/Notes/GroupId.
// The customer id is not a field here; the body never carries one.
//
// Code is the customer's credit-account number and may be omitted.
// Notes is a free-text memo. GroupId is the party-group id (NoGroup = no group).
public sealed record CustomerUpsertRequest(
    string Name,
    string Phone,
    string? Address,
    string Kind,
    PriceTierDto PriceTier,
    decimal? CreditLimit,
    int? ExpectedVersion = null,
    // Price list assigned to this customer; null when the customer takes no list.
    System.Guid? PriceListId = null,
    // Customer code — operator-settable.
    string? Code = null,
    // CNIC identity number.
    string? Cnic = null,
    int? CreditDays = null,
    string? Notes = null,
    // Party/category membership; NoGroup = none.
    System.Guid? GroupId = null,
    // When true, no SMS is sent to this customer.
    bool? NoSms = null)
{
    public static readonly System.Guid NoGroup = System.Guid.Empty;
};

// Supplier out-shape. Balance is carried as-is. ReturnWindowDays is nullable
// with no sentinel.
//
// Advance + OpenClaims are the bilateral-ledger columns:
// prepaid purchase credit vs debit notes / disputed-goods credit.
// ContactPerson/Email/Ntn/CreditDays/Notes are optional metadata; all nullable.
public sealed record SupplierDto(
    System.Guid Id,
    string Name,
    string? Phone,
    string? Address,
    decimal Balance,
    int Version,
    int? ReturnWindowDays = null,
    decimal Advance = 0m,
    decimal OpenClaims = 0m,
    string? ContactPerson = null,
    string? Email = null,
    string? Ntn = null,
    int? CreditDays = null,
    string? Notes = null);
