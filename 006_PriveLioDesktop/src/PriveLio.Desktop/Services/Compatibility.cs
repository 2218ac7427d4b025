namespace PriveLio.Desktop.Services;

/// <summary>
/// How this till's API version sits against the store's supported range.
/// </summary>
public enum Compatibility
{
    Same,
    TillBehind,
    TillTooOld,
    TillAhead,
    StoreTooOld,
}
