using PriveLio.Contracts.V1;

namespace PriveLio.Application.Licensing;

/// <summary>
/// The current licence grant, and asking the cloud for a fresh answer.
/// </summary>
public interface ILicenceTerms
{
    Task<GrantPayload?> CurrentGrantAsync(CancellationToken ct);
    Task<LicenceDto> RefreshAsync(CancellationToken ct);
}
