using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Hardware;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One scale in the Billings list: the service's figures plus what the page knows about it now.</summary>
public sealed record BillingScaleResult(
	string Title,
	bool Ok,
	string Message,
	IReadOnlyList<BillingScaleExchangeDto> Exchanges,
	IReadOnlyList<BillingScaleFieldDto> Fields,
	string Raw)
{
	public string Tone => Ok ? "success" : "danger";

	public string Word => Ok ? "Done" : "Problem";

	public bool HasExchanges => Exchanges.Count > 0;

	public bool HasFields => Fields.Count > 0;
}
