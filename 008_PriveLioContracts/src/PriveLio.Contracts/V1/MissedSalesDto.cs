/*
 * Pairs a From–To date range with its list of missed-sale rows and an integer Total.
 */
namespace PriveLio.Contracts.V1;
public sealed record MissedSalesDto(DateOnly From, DateOnly To, IReadOnlyList<MissedSaleRowDto> Rows, int Total);
