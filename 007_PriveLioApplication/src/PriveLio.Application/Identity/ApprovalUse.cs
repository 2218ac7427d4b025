namespace PriveLio.Application.Identity;

using PriveLio.Application.Posting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;

/// <summary>
/// Arguments a manager lends with their PIN this moment: overrides they are
/// entitled to, the threshold they opened, the counts a void may compare. They
/// count only where used; a lent permission that does stamps one approval.
/// </summary>
public sealed class ApprovalUse
{
    private readonly LentPermissions _permissions;
    private readonly ManagerApproval _approval;
    private readonly Audit _audit;
    private readonly IClock _clock;

    internal ApprovalUse(Actor actor, LentPermissions permissions, ManagerApproval approval, Audit audit, IClock clock)
    {
        Actor = actor;
        _permissions = permissions;
        _approval = approval;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// An actor with one moment's grants: own permissions, always; each lent
    /// permission, while it is held and used. Pass it downstream in place of
    /// the actor, so the posting records only what exercised it.
    /// </summary>
    public Actor Actor { get; }

    public StaffRole ApproverRole { get; init; }

    public decimal? ApproverLimit { get; init; }

    /// <summary>The manager who lent their credentials (never the staff's name).</summary>
    public string ApproverName => _approval.ApprovedByName;

    /// <summary>Whether a permission was lent: a manager can vouch for it.</summary>
    public bool Lends(string permission) => _permissions.Lent.Contains(permission);

    /// <summary>Counts a lent permission as exercised: the approval is stamped for it.</summary>
    public void Use(string permission) => _permissions.Used.Add(permission);

    /// <summary>The lent permissions that were exercised.</summary>
    public IReadOnlyCollection<string> Used => _permissions.Used;

    /// <summary>
    /// Stamps the approval against the document it authorized, and records who
    /// used it (by name/id only: never a PIN) on the posting's audit row. Call
    /// only once the posting stands: nothing of a refused action persists.
    /// </summary>
    public void Complete(string documentType, Guid documentId)
    {
        if (_permissions.Used.Count == 0)
        {
            return;
        }

        _approval.UsedAtUtc = _clock.UtcNow;
        _approval.DocumentType = documentType;
        _approval.DocumentId = documentId;
        _audit.Record(Actor, Actor.TenantId, "approval.used", documentType, documentId, null,
            new
            {
                approvalId = _approval.Id,
                _approval.Action,
                permissions = _permissions.Used.Order().ToList(), // sorted text
                approvedBy = _approval.ApprovedByName,
                approvedByStaffId = _approval.ApprovedByStaffId,
                requestedBy = _approval.RequestedByName,
                requestedByStaffId = _approval.RequestedByStaffId,
            }, $"Approved by {_approval.ApprovedByName} with their PIN");
    }
}

/// <summary>
/// The actor's own permissions plus those lent for a single moment. It claims
/// exactly what its members claim, so it flows through static permission
/// enumerations (receipt and report parts), and a lent permission counts as
/// used only where it holds and something checks it.
/// </summary>
public sealed class LentPermissions : IReadOnlySet<string>
{
    private readonly HashSet<string> _all;
    private IReadOnlySet<string> _own;
    private IReadOnlySet<string> _lent;

    public LentPermissions(IReadOnlySet<string> own, IReadOnlySet<string> lent)
    {
        _own = own;
        _lent = lent;
        var all = new HashSet<string>();
        foreach (var permission in _own)
        {
            all.Add(permission);
        }

        foreach (var permission in _lent)
        {
            all.Add(permission);
        }

        _all = all;
        Used = new HashSet<string>();
    }

    internal HashSet<string> Used { get; }

    internal IReadOnlySet<string> Lent => _lent;

    public int Count => _all.Count;

    public bool Contains(string item)
    {
        if (_own.Contains(item))
        {
            return true;
        }

        if (_lent.Contains(item))
        {
            Used.Add(item);
            return true;
        }

        return false;
    }

    public IEnumerator<string> GetEnumerator() => _all.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public bool IsProperSubsetOf(IEnumerable<string> other) => _all.IsProperSubsetOf(other);

    public bool IsProperSupersetOf(IEnumerable<string> other) => _all.IsProperSupersetOf(other);

    public bool IsSubsetOf(IEnumerable<string> other) => _all.IsSubsetOf(other);

    public bool IsSupersetOf(IEnumerable<string> other) => _all.IsSupersetOf(other);

    public bool Overlaps(IEnumerable<string> other) => _all.Overlaps(other);

    public bool SetEquals(IEnumerable<string> other) => _all.SetEquals(other);
}
