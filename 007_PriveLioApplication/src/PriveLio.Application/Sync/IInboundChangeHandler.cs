using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Sync;

/// <summary>
/// A registered per-Kind strategy that applies one approved cloud
/// <see cref="InboundChange"/> locally.
/// </summary>
public interface IInboundChangeHandler
{
    string Kind { get; }

    Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct);

    /// <summary>The permission this handler requires; catalog.edit unless overridden.</summary>
    string ResolvePermission => "catalog.edit";

    /// <summary>Applies the change over the local version. Handlers that cannot do so keep
    /// this default, which refuses.</summary>
    Task ApplyOverAsync(InboundChange change, Actor actor, CancellationToken ct)
        => throw new DomainException(
            "cloud_change.cannot_apply",
            "This kind of change cannot be applied over this PC's version.");

    /// <summary>Keeps the local version; the default changes nothing.</summary>
    Task KeepLocalAsync(InboundChange change, Actor actor, CancellationToken ct)
        => Task.CompletedTask;
}
