namespace PriveLio.Application.Fiscal;

/// <summary>
/// FBR's POS API endpoints.
/// </summary>
public static class PralEndpoints
{
    /// <summary>Production -- FBR's production POS API.</summary>
    public const string Production = "https://gw.fbr.gov.pk/imsp/v1/api/Live/PostData";

    /// <summary>Sandbox -- same path as Production, on FBR's sandbox gateway.</summary>
    public const string Sandbox = "https://esp.fbr.gov.pk:8244/FBR/v1/api/Live/PostData";

    /// <summary>
    /// FBR's fiscal component -- a JSON service running locally on the counter PC.
    /// </summary>
    public const string FiscalComponent = "http://localhost:8524/api/IMSFiscal/GetInvoiceNumberByModel";

    /// <summary>Resolve an <c>AppOptions.Fiscal.Endpoint</c> string to a URL.</summary>
    public static string For(string environment) => environment switch
    {
        "production" => Production,
        "fiscal_component" => FiscalComponent,
        _ => Sandbox,
    };
}
