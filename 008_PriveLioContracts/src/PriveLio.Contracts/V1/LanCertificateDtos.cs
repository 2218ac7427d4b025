namespace PriveLio.Contracts.V1;

/// <summary>Сертификат LAN-сервера СТОРПС.</summary>
public sealed record LanCertificateDto(string Fingerprint, DateTime NotBeforeUtc, DateTime NotAfterUtc);

/// <summary>Сертификаты LAN-сервера СТОРПС: текущий и предыдущий.</summary>
public sealed record LanCertificatesDto(LanCertificateDto Current, LanCertificateDto? Previous);
