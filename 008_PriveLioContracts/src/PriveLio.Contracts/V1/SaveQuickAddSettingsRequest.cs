namespace PriveLio.Contracts.V1;

/// <summary>
/// Owner (SettingsManage) POLICY save for the ONE shared policy item (queue A4.2
/// owner defaults 5 + 8). ExpectedVersion is the caller's last-rendered
/// settings_version.
/// </summary>
public sealed record SaveQuickAddSettingsRequest(string Mode, int ExpectedVersion);
