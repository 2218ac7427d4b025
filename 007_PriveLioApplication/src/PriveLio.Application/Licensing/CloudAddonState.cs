namespace PriveLio.Application.Licensing;

/// <summary>Where a cloud add-on subscription stands.</summary>
public enum CloudAddonState
{
    Active,
    Grace,
    Ended,
    Lapsed = Grace,
    Stale = Ended,
    Expired = Ended
}
