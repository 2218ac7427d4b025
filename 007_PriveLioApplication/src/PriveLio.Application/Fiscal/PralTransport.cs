using System.Net.Http;
using System.Net.Http.Headers;
using PriveLio.Application.Sync;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Fiscal;

/// <summary>
/// An HTTP response that actually came back -- including a 500. Never for "no
/// response at all".
/// </summary>
public sealed record PralHttpResult(int StatusCode, string Body);

/// <summary>
/// The fiscal path's own circuit. Once tripped it stays open only until
/// <see cref="OpenUntil"/> has passed, after which an attempt is allowed again,
/// so a reconnect is still noticed.
/// </summary>
public sealed class FiscalCircuit
{
    private readonly Lock _lock = new();
    private DateTime? _openUntil;

    public DateTime? OpenUntil { get { using (_lock.EnterScope()) return _openUntil; } }

    /// <summary>True only while the window is still in the future.</summary>
    public bool IsOpen(DateTime nowUtc) { using (_lock.EnterScope()) return _openUntil > nowUtc; }

    public void Trip(DateTime nowUtc, TimeSpan openFor) { using (_lock.EnterScope()) _openUntil = nowUtc + openFor; }

    public void Reset() { using (_lock.EnterScope()) _openUntil = null; }
}
