namespace PriveLio.Contracts.V1;

/// <summary>The expiry report at a date -- the batches expiring within the window or already expired, the count
/// of expired ones, the batches with no expiry date, and the echoed inputs. A read: no row is written.</summary>
/// <param name="AsOf">Reported on date (echoed).</param>
/// <param name="Days">Window ahead of AsOf, days (echoed).</param>
/// <param name="Rows">Near expiry and expired batches.</param>
/// <param name="Expired">How many batches are already past their expiry date.</param>
/// <param name="Unknown">Batches with no expiry date still on the shelf.</param>
public sealed record NearExpiryDto(DateOnly AsOf, int Days, IReadOnlyList<NearExpiryRowDto> Rows, int Expired, IReadOnlyList<NearExpiryUnknownDto> Unknown);
