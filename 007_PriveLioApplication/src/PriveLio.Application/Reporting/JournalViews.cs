using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;

namespace PriveLio.Application.Reporting;

/// <summary>A journal entry as the journal page lists it: account names beside the codes, and the party each line moved.</summary>
internal static class JournalViews
{
    public static JournalEntryDto ToDto(this JournalEntry e, IReadOnlyDictionary<string, string> accounts, IReadOnlyDictionary<Guid, string> parties) =>
        new(e.Id, e.Number, e.BusinessDate, e.PostedAtUtc, e.SourceType, e.SourceNumber, e.Memo,
            e.Lines.OrderBy(l => l.LineNo).Select(l => new JournalLineDto(l.AccountCode, accounts.GetValueOrDefault(l.AccountCode, l.AccountCode),
                l.Debit, l.Credit, l.PartyId is { } p ? parties.GetValueOrDefault(p) : null)).ToList());
}
