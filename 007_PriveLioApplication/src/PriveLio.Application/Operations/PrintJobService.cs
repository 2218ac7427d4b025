/*
 * Records each print of a sale, sale return, purchase receipt, customer order or shift report as a
 * print job, and later takes the printing PC's report of how it went. CreateAsync runs inside one
 * unit-of-work write. In that write it checks that the document belongs to the caller's tenant and
 * counts earlier copies to number the new one. It then enforces the reprint permission, taken from
 * an approval's actor when there is one and from the caller otherwise, and writes an audit line
 * for copies after the first. UpdateAsync moves a queued job to sent, failed or unknown only once,
 * and both methods return the same DTO shape.
 */
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Operations;

/// <summary>
/// Server-side print audit: every print is logged, and a reprint (a copy after the first) of anything
/// but a shift report needs <c>print.reprint</c>, or an approval, in the same request.
/// </summary>
public sealed class PrintJobService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly ApprovalService _approvals;

    public PrintJobService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock, ApprovalService approvals)
    {
        _db = db;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _approvals = approvals;
    }

    /// <summary>
    /// Whitelist of printable document kinds. Each kind needs a matching arm in the existence
    /// switch in CreateAsync, or it falls to the default arm and is reported as not found.
    /// </summary>
    private static readonly string[] Documents = { "sale", "sale_return", "purchase", "customer_order", "shift" };

    public async Task<PrintJobDto> CreateAsync(Actor actor, CreatePrintJobRequest r, CancellationToken ct)
    {
        if (!Documents.Contains(r.DocumentType)) throw new DomainException("print.unknown_document", $"Cannot print a '{r.DocumentType}'.");

        var job = await _uow.WriteAsync(async () =>
        {
            // The document must exist, and be this shop's.
            var exists = r.DocumentType switch
            {
                "sale" => await _db.Sales.AnyAsync(s => s.Id == r.DocumentId && s.TenantId == actor.TenantId, ct),
                "sale_return" => await _db.SaleReturns.AnyAsync(s => s.Id == r.DocumentId && s.TenantId == actor.TenantId, ct),
                "purchase" => await _db.PurchaseReceipts.AnyAsync(s => s.Id == r.DocumentId && s.TenantId == actor.TenantId, ct),
                "customer_order" => await _db.CustomerOrders.AnyAsync(s => s.Id == r.DocumentId && s.TenantId == actor.TenantId, ct),
                "shift" => await _db.Shifts.AnyAsync(s => s.Id == r.DocumentId && s.TenantId == actor.TenantId, ct),
                _ => false,
            };
            if (!exists) throw new NotFoundException(r.DocumentType, r.DocumentId);

            // Only copies that went out, or may have gone out, are counted; failed jobs and jobs
            // still queued are not, so the first copy gets number 0. Example: one earlier Sent job
            // and one Failed job give copiesSoFar 1, which makes this copy number 1, a reprint.
            var copiesSoFar = await _db.PrintJobs.CountAsync(
                j => j.DocumentType == r.DocumentType && j.DocumentId == r.DocumentId
                     && (j.Status == PrintJobStatus.Sent || j.Status == PrintJobStatus.Unknown), ct);

            // Called for every print, not only for reprints. The result may be null; when it is
            // present, its actor's rights are checked instead of the caller's.
            var approval = await _approvals.UseAsync(actor, r.ApprovalId, "reprint",
                ApprovalSubjects.Reprint(r.DocumentType, r.DocumentId), ct);
            if (copiesSoFar > 0 && r.DocumentType != "shift")
            {
                // Anyone may reprint a shift report.
                (approval?.Actor ?? actor).Require("print.reprint");
            }

            // One clock reading, so CreatedAtUtc and UpdatedAtUtc start out equal.
            var now = _clock.UtcNow;
            var job = new PrintJob
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                DocumentType = r.DocumentType,
                DocumentId = r.DocumentId,
                CopyNumber = copiesSoFar,
                Format = (PrintFormat)r.Format,
                PrinterName = r.PrinterName,
                StaffId = actor.StaffId,
                DeviceName = string.IsNullOrWhiteSpace(r.DeviceName) ? actor.DeviceName : r.DeviceName,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
            };
            _db.PrintJobs.Add(job);

            // Every reprint past the original copy is audited, with who copies what. (The first print
            // is logged too — as a job row — but is not a "reprint" worth a line in the change log.)
            if (job.CopyNumber > 0)
            {
                _audit.Record(actor, actor.TenantId, "print.reprint", r.DocumentType, r.DocumentId,
                    after: new { job.Id, job.CopyNumber, job.PrinterName });
            }
            // Ties the used approval to the new job's id inside the same write.
            approval?.Complete("print_job", job.Id);
            return job;
        }, ct);

        return ToDto(job);
    }

    /// <summary>The PC that actually printed reports back: sent, failed or unknown.</summary>
    public async Task<PrintJobDto> UpdateAsync(Actor actor, Guid id, UpdatePrintJobRequest r, CancellationToken ct)
    {
        // Parsed before the write is opened, so a bad status fails without touching the database.
        var status = r.Status switch { "sent" => PrintJobStatus.Sent, "failed" => PrintJobStatus.Failed, "unknown" => PrintJobStatus.Unknown, _ => throw new DomainException("print.bad_status", "Status must be sent, failed or unknown.") };
        var job = await _uow.WriteAsync(async () =>
        {
            var j = await _db.PrintJobs.SingleOrDefaultAsync(j => j.Id == id && j.TenantId == actor.TenantId, ct) ?? throw new NotFoundException("Print job", id);
            // Only a queued job takes a report. Once a job is sent, failed or unknown its status
            // is fixed, and a second report is a conflict.
            if (j.Status != PrintJobStatus.Queued) throw new ConflictException("print.already_final", "This print job already has a final status.");
            j.Status = status;
            j.Error = r.Error;
            j.UpdatedAtUtc = _clock.UtcNow;
            return j;
        }, ct);
        return ToDto(job);
    }

    /// <summary>
    /// Status goes out lowercased, matching the strings that UpdateAsync accepts.
    /// </summary>
    private static PrintJobDto ToDto(PrintJob j) => new(j.Id, j.DocumentType, j.DocumentId, j.CopyNumber, (PrintFormatDto)j.Format, j.Status.ToString().ToLowerInvariant(), j.Error);
}
