namespace PriveLio.Contracts.V1;

/// <summary>
/// Session idle-timeout policy: IdleMinutes and CounterIdleMinutes.
/// Version is for optimistic concurrency — read, then save with the version you read.
/// </summary>
public sealed record SecuritySettingsDto(int IdleMinutes, int CounterIdleMinutes, int Version)
{
    // The allowed idle windows in minutes: 15 min ·· 24 hr.
    public static IReadOnlyList<int> Choices { get; } = [15, 30, 60, 120, 240, 480, 720, 1440];

    public static SecuritySettingsDto Default { get; } = new(120, 480, 0);
}

public sealed record SaveSecuritySettingsRequest(int IdleMinutes, int CounterIdleMinutes, int ExpectedVersion);
