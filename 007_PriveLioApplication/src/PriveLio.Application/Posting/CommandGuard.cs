using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>
/// Idempotency service: replays return the stored result, reuse with a
/// different request fingerprint is a conflict, and a new command is recorded
/// atomically with the work.
/// </summary>
public sealed class CommandGuard(IStoreDb db, IClock clock)
{
    /// <summary>If the command already ran, returns its stored result id.</summary>
    public async Task<Guid?> ExistingResultAsync(Guid commandId, string commandType, string requestHash, CancellationToken ct)
    {
        if (commandId == Guid.Empty)
            throw new DomainException("command.id_required", "Every posting needs a client-generated command ID.");

        var existing = await db.CommandRecords.AsNoTracking().SingleOrDefaultAsync(c => c.CommandId == commandId, ct);
        if (existing == null)
            return null;

        if (existing.CommandType != commandType || existing.RequestHash != requestHash)
        {
            throw new ConflictException(
                "command.id_reused",
                "This command ID was already used for a different request. Nothing was posted.",
                new Dictionary<string, object?> { ["commandId"] = commandId, ["originalType"] = existing.CommandType });
        }

        return existing.ResultId;
    }

    /// <summary>Record a completed command; called inside the same UnitOfWork write.</summary>
    public void Record(Actor actor, Guid commandId, string commandType, string requestHash, string resultType, Guid resultId)
    {
        db.CommandRecords.Add(new CommandRecord
        {
            CommandId = commandId,
            TenantId = actor.TenantId,
            CommandType = commandType,
            RequestHash = requestHash,
            ResultType = resultType,
            ResultId = resultId,
            StaffId = actor.StaffId,
            CreatedAtUtc = clock.UtcNow,
        });
    }
}
