namespace PriveLio.Application.Licensing;

/// <summary>Where the terminal's licence stands.</summary>
public enum LicenceState
{
    NotActivated,
    Active,
    Grace,
    Restricted,
    Suspended
}
