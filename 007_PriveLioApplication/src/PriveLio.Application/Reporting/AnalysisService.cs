namespace PriveLio.Application.Reporting;

using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The Analysis-module reads. Read-only: no command, no journal post, no validator.
///
/// Every read resolves its permission (<c>analysis.{view,reports}</c>), and every sales report is branch-scoped
/// through the actor's <c>IBranchScope</c> (an extra <c>.Where(x =&gt; scope.IsIn(x.BranchId))</c> on the query).
/// </summary>
public sealed partial class AnalysisService
{
    private readonly IStoreDb db;
    private readonly IClock clock;

    public AnalysisService(IStoreDb db, IClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    private Task<Dictionary<DateOnly, decimal>> LaterChargesToCostOfSalesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct)
        => LaterChargesToCostOfSalesAsync(db, tenantId, from, to, ct);

    private static void Period(DateOnly from, DateOnly to)
    {
        if (to < from)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["to"] = "The end date is before the start date." });
        }
    }
}
