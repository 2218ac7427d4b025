namespace PriveLio.Contracts.V1;

/// <summary>
/// All version information lives here &mdash; never a hard-coded number in controllers or mapping code.
/// </summary>
/// <remarks>
/// The /api/v<b>1</b>/ prefix increments only on breaking changes. Additive changes &mdash; new fields,
/// new endpoints, new enum values &mdash; do not require a new version.
/// </remarks>
public static class ApiVersion
{
    /// <summary>Current is the API's major version.</summary>
    public const string Current = "1";

    /// <summary>Prefix is the route prefix of every endpoint of this version.</summary>
    public const string Prefix = "/api/v" + Current;

    /// <summary>
    /// MinimumClient is the oldest mobile app version this server will talk to; older clients receive
    /// POS_CLIENT_OUTDATED. Raised by ADR only.
    /// </summary>
    public const string MinimumClient = "0.1.0";

    /// <summary>
    /// MinimumServer is the oldest server this client build will talk to (checked against the version
    /// advertised by the service discovery endpoint). Raised by ADR only.
    /// </summary>
    public const string MinimumServer = "0.1.0";

    /// <summary>
    /// ClientVersionHeader is the header every mobile HTTP request carries, and every sync request too &mdash; it is
    /// how minimum/recommended/blocked versions are enforced precisely rather than inferred from the
    /// operating system's version string.
    /// </summary>
    public const string ClientVersionHeader = "X-PriveLio-Version";

    /// <summary>
    /// CartHeader groups the reservations (holds) of one in-progress sale so that the till-close guard can
    /// require cancellation of <em>that</em> sale's holds (POS_CART_HAS_HOLDS) rather than refuse a
    /// concurrent sale's. Omitted means cart <b>0</b>: the client either sends one per sale, from the second
    /// reservation on, or every reservation of its sale shares cart 0, which prevents close outright.
    /// </summary>
    public const string CartHeader = "X-PriveLio-Cart";
}
