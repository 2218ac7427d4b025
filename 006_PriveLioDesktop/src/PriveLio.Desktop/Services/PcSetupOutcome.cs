namespace PriveLio.Desktop.Services;

/// <summary>
/// What one pair-and-complete attempt ended as, and therefore what the setup wizard
/// should do next. "The server was slow, ask again" and "this code is wrong" are
/// opposite advice, so the arms are kept apart.
/// </summary>
public enum PcSetupOutcome
{
    /// <summary>Paired and every step completed. The only way to be "finished".</summary>
    Done,

    StoreServerSlow,

    Refused,

    Blocked,

    Failed,
}
