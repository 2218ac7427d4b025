using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Accounting;

public sealed class Account
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AccountType Type { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>The parent group code for a per-account sub-code (e.g. 1010
    /// for "1010-02"), null for group and fixed system accounts.</summary>
    public string? ParentCode { get; set; }
}

public sealed class MoneyAccount
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public MoneyAccountKind Kind { get; set; }
    /// <summary>Stored account number, rendered masked.</summary>
    public string? Number { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsMain { get; set; }
    /// <summary>The account's ledger code.</summary>
    public string AccountCode { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    /// <summary>Optimistic-concurrency token for renames.</summary>
    public int Version { get; set; } = 1;
}

/// <summary>Money-account kinds, their ledger group codes and tenders.
/// Sub-codes are per account, at most <see cref="MaxPerKind"/> per kind.</summary>
public static class MoneyAccountKinds
{
    public const int MaxPerKind = 99;

    public static string GroupCode(MoneyAccountKind kind) => kind switch
    {
        MoneyAccountKind.Bank => SystemAccounts.Bank,
        MoneyAccountKind.CardSettlement => SystemAccounts.CardClearing,
        MoneyAccountKind.EasyPaisa => SystemAccounts.EasyPaisa,
        MoneyAccountKind.JazzCash => SystemAccounts.JazzCash,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>The tender a money account is paid with.</summary>
    public static Tender TenderOf(MoneyAccountKind kind) => kind switch
    {
        MoneyAccountKind.Bank => Tender.BankTransfer,
        MoneyAccountKind.CardSettlement => Tender.Card,
        MoneyAccountKind.EasyPaisa => Tender.EasyPaisa,
        MoneyAccountKind.JazzCash => Tender.JazzCash,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>The kind a tender posts via; other tenders have none.</summary>
    public static MoneyAccountKind? ForTender(Tender tender) => tender switch
    {
        Tender.BankTransfer => MoneyAccountKind.Bank,
        Tender.Card => MoneyAccountKind.CardSettlement,
        Tender.EasyPaisa => MoneyAccountKind.EasyPaisa,
        Tender.JazzCash => MoneyAccountKind.JazzCash,
        _ => null,
    };

    /// <summary>A per-account sub-code: ("1010", 2) → "1010-02".</summary>
    public static string SubCode(string groupCode, int n) => $"{groupCode}-{n:D2}";

    /// <summary>"1010-02" → "1010"; a group code returns itself.</summary>
    public static string GroupOf(string code)
    {
        var dash = code.IndexOf('-');
        return dash > 0 ? code[..dash] : code;
    }

    /// <summary>True for cash and money-account codes, sub-codes included.</summary>
    public static bool IsMoneyCode(string code)
    {
        var group = GroupOf(code);
        return group is SystemAccounts.Cash or SystemAccounts.Bank or SystemAccounts.CardClearing
            or SystemAccounts.EasyPaisa or SystemAccounts.JazzCash;
    }

    /// <summary>Renders a stored account number for display: only the last four
    /// letters or digits stay visible. The store holds the full number.</summary>
    public static string? Mask(string? number)
    {
        if (string.IsNullOrWhiteSpace(number)) return null;
        var chars = new string(number.Where(char.IsLetterOrDigit).ToArray());
        return chars.Length <= 4 ? number.Trim() : "****" + chars[^4..];
    }

    /// <summary>Display label: "Name ****1234", or just "Name" without a number.</summary>
    public static string Label(string name, string? number)
    {
        var masked = Mask(number);
        return masked is null ? name : $"{name} {masked}";
    }

    public static readonly IReadOnlyList<MoneyAccountKind> All =
        [MoneyAccountKind.Bank, MoneyAccountKind.CardSettlement, MoneyAccountKind.EasyPaisa, MoneyAccountKind.JazzCash];
}

public sealed class JournalEntry
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>Business date — the same day boundary as sales and cash sessions.</summary>
    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public string Number { get; set; } = string.Empty;
    /// <summary>What kind of occurrence produced this entry ("sale", "reversal"…).</summary>
    public string SourceType { get; set; } = string.Empty;
    public Guid SourceId { get; set; }
    /// <summary>A human number on the source ("SL-3-…"), denormalised so journal
    /// screens show it without a join.</summary>
    public string SourceNumber { get; set; } = string.Empty;
    /// <summary>Set on an entry that reverses another (never on the original).</summary>
    public Guid? ReversalOfId { get; set; }
    public string Memo { get; set; } = string.Empty;
    public Guid StaffId { get; set; }
    public List<JournalLine> Lines { get; set; } = [];
}

public sealed class JournalLine
{
    public Guid Id { get; set; }
    public Guid EntryId { get; set; }
    public int LineNo { get; set; }
    public Guid AccountId { get; set; }
    /// <summary>Denormalised so reports and exports need no account lookup.</summary>
    public string AccountCode { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>Set on customer and supplier lines.</summary>
    public PartyType? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public Guid? ShiftId { get; set; }
    public Tender? Tender { get; set; }
}
