namespace PriveLio.Contracts.V1;

public sealed record LanStatusDto(bool Enabled, int Port, IReadOnlyList<string> Addresses, string? Fingerprint);

/// <summary>Код для ввода на терминале кассира.</summary>
public sealed record TerminalPairingCodeDto(string Code, DateTime ExpiresAtUtc, LanStatusDto Lan);

/// <summary>Зарегистрированный терминал.</summary>
/// <param name="PinSignIn">Терминал входит по PIN-коду.</param>
public sealed record TerminalDto(
    Guid Id,
    string Name,
    string Status,
    DateTime EnrolledAtUtc,
    DateTime? LastSeenAtUtc,
    bool PinSignIn = false,
    string? AppVersion = null,
    string? Certificate = null);

/// <summary>Список терминалов плюс состояние LAN-сервера.</summary>
public sealed record TerminalsDto(
    LanStatusDto Lan,
    IReadOnlyList<TerminalDto> Terminals,
    Guid? StorePcId = null,
    bool StorePcPinSignIn = false,
    LanCertificatesDto? Certificates = null,
    string? StoreServerVersion = null);
