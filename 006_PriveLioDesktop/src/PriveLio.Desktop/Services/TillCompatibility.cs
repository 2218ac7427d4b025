namespace PriveLio.Desktop.Services;

using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;

/// <summary>
/// What a screen that needs the store's settings or data needs to know before
/// showing them. Compatibility decides whether the till can run at all; this
/// decides whether it is running *new enough software*: a till holding a bill can
/// save it first, but a till left open while the style list was renamed will label
/// the next bill wrongly. Plain records: the rule is a pure function, testable with
/// no HTTP and no UI.
/// </summary>
public sealed record VersionCheck(
    Compatibility State, string TillVersion, string StoreVersion, string MinimumClient)
{
    /// <summary>Works out the state from the two installed versions and their floors.</summary>
    public static VersionCheck Of(string tillVersion, HealthDto health, string minimumServer = "0.1.0")
    {
        var till = ReleaseVersion.TryParse(tillVersion, out var parsedTill) ? parsedTill : new ReleaseVersion(0, 0, 0, 0, null);
        var store = ReleaseVersion.TryParse(health.Version, out var parsedStore) ? parsedStore : new ReleaseVersion(0, 0, 0, 0, null);
        var client = ReleaseVersion.TryParse(health.MinimumClient, out var parsedClient) ? parsedClient : new ReleaseVersion(0, 0, 0, 0, null);
        var server = ReleaseVersion.TryParse(minimumServer, out var parsedServer) ? parsedServer : new ReleaseVersion(0, 0, 0, 0, null);

        var state = till < client ? Compatibility.TillTooOld
            : store < server ? Compatibility.StoreTooOld
            : till < store ? Compatibility.TillBehind
            : till > store ? Compatibility.TillAhead
            : Compatibility.Same;

        return new VersionCheck(state, till.ToString(), store.ToString(), client.ToString());
    }

    /// <summary>True when a screen must not carry on until something else is
    /// updated first. Only these two states block: a till a minor behind still
    /// takes money, and one a minor ahead still works (it only lacks the store's
    /// new settings).</summary>
    public bool Blocks => State is Compatibility.TillTooOld or Compatibility.StoreTooOld;

    /// <summary>One line saying what is wrong, for the screen's banner.</summary>
    public string Headline => State switch
    {
        Compatibility.TillTooOld => "Update this till",
        Compatibility.StoreTooOld => "Update the store PC first",
        Compatibility.TillBehind => "Update to " + StoreVersion + " from the store PC",
        Compatibility.TillAhead => $"This till runs a newer PriveLio ({TillVersion}) than the store PC ({StoreVersion})",
        _ => string.Empty,
    };

    /// <summary>What to do, for the line under the headline.</summary>
    public string Detail => State switch
    {
        Compatibility.TillTooOld =>
            $"This till runs PriveLio {TillVersion}, and the store PC runs {StoreVersion}, which serves {MinimumClient} " +
            "or later. Bills are kept on this PC; update it to carry on.",
        Compatibility.StoreTooOld =>
            $"This till runs PriveLio {TillVersion}, which needs the store PC to run 0.1.0 or later; it runs " +
            StoreVersion + ". On the store PC, " +
            "open Settings › System & updates and install the update, then open PriveLio here again.",
        Compatibility.TillBehind =>
            $"The store PC runs PriveLio {StoreVersion}; this till runs {TillVersion}. " +
            "It takes about a minute, and the bill on screen is kept.",
        Compatibility.TillAhead =>
            "On the store PC, open Settings › System & updates and install " + TillVersion + " there too. " +
            "Until then this till keeps working.",
        _ => string.Empty,
    };
}
