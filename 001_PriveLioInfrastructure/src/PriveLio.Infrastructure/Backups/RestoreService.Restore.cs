using System.Text.Json;
using PriveLio.Application;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Infrastructure.Backups;

public sealed partial class RestoreService
{
    /// <summary>
    /// Carries out a previewed restore. A signed-in owner confirms it with their own password. The store stops taking
    /// writes, a safety backup of it as it is is taken, the staged copy is prepared for this PC, and it is swapped in at
    /// the store's next start, which is asked for at once.
    /// </summary>
    public async Task<RestoreStatusDto> RestoreAsync(Actor? actor, RestoreRequest r, CancellationToken ct)
    {
        await EnsureAllowedAsync(actor, ct);
        if (ReadState(Folder) is { State: "pending" } waiting)
            return waiting.CommandId == r.CommandId ? Describe(waiting)
                : throw new DomainException("restore.pending", "A restore is already waiting for the store to restart.", null);

        PreviewNote note = await LoadAsync(r.PreviewId, ct)
            ?? throw new DomainException("restore.not_found", "That preview has expired: choose the backup again.", null);
        if (note.Staging is null || !File.Exists(note.Staging))
            throw new DomainException("restore.password_needed", "Type the backup's password and check it again first.", null);
        if (actor is not null)
        {
            string? hash = await _db.Staff.AsNoTracking().Where(s => s.Id == actor.StaffId).Select(s => s.PasswordHash).SingleOrDefaultAsync(ct);
            if (hash is null || string.IsNullOrEmpty(r.OwnerPassword) || !_hasher.Verify(r.OwnerPassword, hash))
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?> { ["ownerPassword"] = "This is not the password you sign in with." });
        }

        using var writes = await _gate.EnterAsync(ct);
        _maintenance.Enter("restore", "The store is being restored from a backup; it restarts in a moment.");
        try
        {
            string? safety = File.Exists(_options.DatabasePath) ? await _database.BackupAsync("pre-restore", ct) : null;
            string staging = Path.Combine(Folder, "restore-staged.db"); // kept by Cleanup until the swap
            StoreRestore.DeleteQuietly(staging);
            File.Move(note.Staging, staging);
            RestoreResult prepared = await StoreRestore.PrepareAsync(staging, _database.BackupFolder, r.AuthorityEpoch,
                r.CloudHighestSequence, note.CreatedAtUtc, ct);

            var state = new RestoreState(r.CommandId, "pending",
                "The backup is prepared and a safety backup was taken: the store puts it in place when it restarts.",
                new RestoreOutcomeDto(prepared.BusinessName, prepared.BranchCode, prepared.BackupCreatedAtUtc, prepared.PreviousEpoch,
                    prepared.NewEpoch, prepared.Sales, prepared.LastSaleDate, prepared.NumbersAdvancedBy,
                    safety is null ? string.Empty : Path.GetFileName(safety), string.Empty, note.Paired, null, prepared.FiscalToCheck, true),
                _clock.UtcNow, staging, actor?.StaffName, false);
            await File.WriteAllTextAsync(PendingPath(Folder), JsonSerializer.Serialize(state, Json), ct);
            await WriteStateAsync(Folder, state, ct);
            // Writes stay refused: anything written now would be lost at the swap.
            if (_restarter.CannotRestartReason is null) _restarter.Restart();
            return Describe(state);
        }
        catch (Exception ex) when (ex is RestoreException or IOException or UnauthorizedAccessException)
        {
            _maintenance.Leave();
            throw new DomainException(ex is RestoreException re ? re.Code : "restore.failed", "The restore could not be prepared: " + ex.Message, null);
        }
        catch
        {
            _maintenance.Leave();
            throw;
        }
    }
}
