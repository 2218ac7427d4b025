namespace PriveLio.Contracts.V1;

/// <summary>
/// Live figure for each "something is waiting for you" sidebar pill
/// (Section J - Activity). One aggregate call feeds the whole nav;
/// every figure counts only waiting/unresolved work, NEVER all history
/// (a pill must mean "something is waiting for attention", and a
/// history count there would look broken).
///
/// A null member means NO pill for that entry - nothing is waiting, or
/// the signed-in user may not see that queue (the count endpoint is
/// scoped per user, so a cashier never leaks another queue's total).
/// </summary>
public sealed record NavBadgesDto(
    int? OpenOrders,
    int? FbrWaiting,
    int? CloudProblems,
    int? IncomingTransfers,
    int? OpenSupplierClaims,
    int? ItemsToReview = null);
