using Microsoft.EntityFrameworkCore.Storage;

namespace PriveLio.Application.Posting;

/// <summary>
/// Runs ALL the work of one operation -> SaveChanges -> Commit as ONE atomic
/// unit; no handler calls SaveChanges itself. Failure rolls everything back.
/// The outermost write enters the posting gate before opening the transaction.
/// Nested write calls join the
/// outer transaction (depth counter) rather than requesting a second one.
/// </summary>
public sealed class UnitOfWork(IStoreDb db, PostingGate gate)
{
    private int _depth;
    private List<Action>? _afterCommit;

    /// <summary>
    /// Live-updates strictly-after-commit hook (plan699_3_Live_updates.md):
    /// runs the action only once the enclosing transaction has committed —
    /// roll back publishes nothing, and SQLite-down (write throws) publishes
    /// nothing. Outside a transaction (no enclosing WriteAsync) it runs
    /// immediately.
    /// </summary>
    public void AfterCommit(Action action)
    {
        if (_depth == 0)
        {
            action();
            return;
        }

        (_afterCommit ??= []).Add(action);
    }

    public async Task<T> WriteAsync<T>(Func<Task<T>> work, CancellationToken ct)
    {
        // Nested call: join the outer write. The outermost call owns it.
        if (_depth > 0)
        {
            _depth++;
            try
            {
                var nested = await work();
                await db.SaveChangesAsync(ct);
                return nested;
            }
            finally
            {
                _depth--;
            }
        }

        using var maintenance = await gate.EnterAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        List<Action>? afterCommit = null;

        _depth = 1;
        try
        {
            var result = await work();
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            // Committed: transaction-owned work is final. Only now is it safe
            // to publish — never on roll back (the catch below drops these).
            afterCommit = _afterCommit;
            _afterCommit = null;
            foreach (var publish in afterCommit ?? [])
                publish();
            return result;
        }
        catch
        {
            _afterCommit = null;
            await transaction.RollbackAsync(CancellationToken.None);
            // No work may outlive a rolled-back transaction: drop tracked state
            // so neither retries nor later reads see phantom rows.
            db.ChangeTracker.Clear();
            throw;
        }
        finally
        {
            _depth = 0;
        }
    }
}
