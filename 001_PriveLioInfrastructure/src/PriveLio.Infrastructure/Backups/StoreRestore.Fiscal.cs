using PriveLio.Domain.Common;
using PriveLio.Domain.Fiscal;
using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Infrastructure.Backups;

public static partial class StoreRestore
{
    /// <summary>
    /// A pending FBR document in a restored store is not sent again by itself: the old store PC may have sent it
    /// after the backup was made. Each is marked unknown, with why, so Sync &amp; FBR shows what to check.
    /// </summary>
    private static async Task<int> MarkFiscalToCheckAsync(StoreDbContext db, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var docs = await db.FiscalDocuments
            .Where(d => d.Status == FiscalStatus.Pending || d.Status == FiscalStatus.Retrying).ToListAsync(ct);
        foreach (var doc in docs)
        {
            doc.Attempts += 1;
            doc.Status = FiscalStatus.UnknownOutcome;
            doc.LastMessage = FiscalRestoredMessage;
            doc.NextAttemptAtUtc = null;
            doc.UpdatedAtUtc = now;
            db.FiscalAttempts.Add(new FiscalAttempt
            {
                Id = Ids.New(), DocumentId = doc.Id, AttemptNo = doc.Attempts, Kind = "restore",
                StartedAtUtc = now, FinishedAtUtc = now, Outcome = "unknown", Message = FiscalRestoredMessage,
            });
            if (doc.Kind == FiscalDocumentKind.Sale && doc.SaleId is { } saleId)
                (await db.Sales.SingleAsync(s => s.Id == saleId, ct)).FiscalStatus = FiscalStatus.UnknownOutcome;
        }
        return docs.Count;
    }
}
