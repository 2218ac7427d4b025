namespace PriveLio.Application;

/// <summary>
/// In-process freeze switch for the store: while on, writes are refused. Turned on around maintenance (a restore)
/// and across a shift rollover, so no sale or line lands mid-switch.
///
/// Each switch carries a reason code + message, so the UI can tell the cashier WHY the store is closed. A switch can
/// also carry a deadline (UntilUtc): the gate lets itself lapse on read once the deadline passes, so it cannot stick
/// forever if the switching thread dies between its own Enter and Leave. A switch with no deadline stays on until
/// Leave().
///
/// State is process-global, so the most recent switch wins.
/// </summary>
public sealed class MaintenanceGate
{
    private volatile State? _state;

    public bool IsOn => _state is { } state && (state.UntilUtc is not { } until || DateTime.UtcNow < until);
    public string Code => _state?.Code ?? string.Empty;
    public string Message => _state?.Message ?? string.Empty;

    /// <summary>
    /// Switches the store on until Leave(). With lapsesAfter, the gate also releases itself past that age (the
    /// rollover's safety valve).
    /// </summary>
    public void Enter(string code, string message, TimeSpan? lapsesAfter = null)
        => _state = new State(code, message, lapsesAfter is { } span ? DateTime.UtcNow + span : null);

    public void Leave() => _state = null;

    private sealed record State(string Code, string Message, DateTime? UntilUtc);
}
