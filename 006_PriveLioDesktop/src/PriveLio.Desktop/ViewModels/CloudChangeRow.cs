using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One staged cloud change plus whether this account may settle
/// it.</summary>
/// <param name="Change">The staged cloud change.</param>
/// <param name="CanSettle">Whether this account may settle it.</param>
public sealed record CloudChangeRow(InboundChangeDto Change, bool CanSettle)
{
    /// <summary>The status of the change.</summary>
    public string Status => Change.Status;

    /// <summary>The subject of the change.</summary>
    public string Subject => Change.Subject;

    /// <summary>A short summary of the change.</summary>
    public string Summary => Change.Summary;

    /// <summary>The detail of the change.</summary>
    public string Detail => Change.Detail;

    /// <summary>Who requested the change.</summary>
    public string RequestedBy => Change.RequestedBy;

    /// <summary>When the change was received, in UTC.</summary>
    public DateTime ReceivedAtUtc => Change.ReceivedAtUtc;

    /// <summary>Whether this is a settings change.</summary>
    public bool IsSettings => Change.Kind.StartsWith("settings.", StringComparison.Ordinal);

    /// <summary>The permission this kind of change requires to settle:
    /// <c>settings.*</c> gates as <c>store.configure</c>,
    /// <c>product.pricing</c> as <c>pricing.manage</c>, and the remaining
    /// kinds as <c>catalog.edit</c>.</summary>
    /// <param name="kind">The change kind.</param>
    /// <returns>The required permission.</returns>
    public static string SettlePermission(string kind)
        => kind.StartsWith("settings.", StringComparison.Ordinal) ? "store.configure"
         : kind == "product.pricing" ? "pricing.manage"
         : "catalog.edit";
}
