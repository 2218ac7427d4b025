namespace PriveLio.Application.Parties;

/// <summary>What became of one SMS send.</summary>
public enum SmsOutcome
{
    Sent,
    Refused,
    Unreachable
}
