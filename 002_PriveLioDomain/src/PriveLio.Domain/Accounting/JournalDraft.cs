/*
 * Collects journal lines through chained Debit and Credit calls, each line carrying one account,
 * one side's amount and optional party, shift and tender tags. Zero-amount lines are dropped as
 * they are added. Callers add all lines first, then call EnsureBalanced before relying on the
 * draft. CashDrawer separately computes a drawer's expected closing cash.
 */
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Accounting;

public sealed record DraftLine(string AccountCode, decimal Debit, decimal Credit,
    PartyType? PartyType, Guid? PartyId, Guid? ShiftId, Tender? Tender);

/// <summary>Builds a journal entry's lines; balance is enforced, not assumed.</summary>
public sealed class JournalDraft
{
    private readonly List<DraftLine> _lines = [];

    public IReadOnlyList<DraftLine> Lines => _lines;

    /// <summary>
    /// Returns the same draft, so calls chain, as in Debit(a, 50).Credit(b, 50).
    /// </summary>
    public JournalDraft Debit(string account, decimal amount, PartyType? partyType = null,
        Guid? partyId = null, Guid? shiftId = null, Tender? tender = null)
        => Add(account, amount, 0, partyType, partyId, shiftId, tender);

    public JournalDraft Credit(string account, decimal amount, PartyType? partyType = null,
        Guid? partyId = null, Guid? shiftId = null, Tender? tender = null)
        => Add(account, 0, amount, partyType, partyId, shiftId, tender);

    public decimal TotalDebit => _lines.Sum(l => l.Debit);
    public decimal TotalCredit => _lines.Sum(l => l.Credit);

    public void EnsureBalanced()
    {
        if (_lines.Count == 0)
            throw new DomainException("journal.empty", "A journal entry needs at least one line.");
        // Decimal totals are compared exactly: debits 100.00 against credits 99.99 throws
        // journal.unbalanced.
        if (TotalDebit != TotalCredit)
            throw new DomainException("journal.unbalanced",
                $"Debits {TotalDebit} do not equal credits {TotalCredit}.");
    }

    private JournalDraft Add(string account, decimal debit, decimal credit, PartyType? partyType,
        Guid? partyId, Guid? shiftId, Tender? tender)
    {
        Money.NonNegative(debit, "debit");
        Money.NonNegative(credit, "credit");
        // A draft built only from zero amounts stays empty and then fails EnsureBalanced with
        // journal.empty.
        if (debit == 0 && credit == 0) return this; // empty lines are simply omitted
        _lines.Add(new DraftLine(account, debit, credit, partyType, partyId, shiftId, tender));
        return this;
    }
}

/// <summary>Expected closing cash: the opening float plus cash tendered less change given.</summary>
public static class CashDrawer
{
    /// <summary>
    /// Example: a float of 100 with lines (50, 5) and (20, 0) gives 100 + 45 + 20 = 165; no lines
    /// give the float itself.
    /// </summary>
    public static decimal Expected(decimal openingFloat,
        IEnumerable<(decimal TenderAmount, decimal ChangeGiven)> cashLines)
        => openingFloat + cashLines.Sum(l => l.TenderAmount - l.ChangeGiven);
}
