/*
 * LAN certificate records: a fingerprint with UTC validity bounds, a set of a current and an
 * optional next and previous certificate, and an acknowledgement by fingerprint.
 */
namespace PriveLio.Contracts.V1;

public sealed record LanCertificateDto(string Fingerprint, DateTime NotBeforeUtc, DateTime NotAfterUtc);

public sealed record LanCertificatesDto(LanCertificateDto Current, LanCertificateDto? Next, DateTime? SwitchAtUtc, LanCertificateDto? Previous, DateTime? PreviousUntilUtc);

public sealed record AcknowledgeCertificateRequest(string Fingerprint);
