using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PriveLio.Contracts;

namespace PriveLio.Application.Payments;

/// <summary>
/// Builds the body of a notice from the test gateway, and derives the stable event id a retry reuses,
/// so that a retried notice carries the same id as the first attempt.
/// </summary>
public static class SimulatorNotice
{
    /// <summary>
    /// One JSON object: the event's id, type and time, with the payment's details under <c>data</c>.
    /// Serialised through <see cref="ApiJson.Options"/>; the time is written as UTC, to the second,
    /// with a trailing <c>Z</c>. The currency is always <c>PKR</c> and the notice is marked as a test.
    /// </summary>
    public static string Body(
        string eventId,
        string type,
        DateTime createdAtUtc,
        Guid merchantReference,
        string providerIntentId,
        string transactionReference,
        decimal? amount,
        string? refundReference,
        string? failureCode) =>
        JsonSerializer.Serialize(new
        {
            eventId,
            type,
            createdAtUtc = DateTime.SpecifyKind(createdAtUtc, DateTimeKind.Utc).ToString(
              "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            data = new
            {
                merchantReference = merchantReference.ToString(),
                providerIntentId,
                transactionReference,
                amount,
                currency = "PKR",
                refundReference,
                failureCode,
                test = true,
            },
        }, ApiJson.Options);

    /// <summary>
    /// A stable identifier for one notice: the same intent, type and <paramref name="discriminator"/>
    /// always give the same id, and a different discriminator tells two notices of one intent apart.
    /// </summary>
    public static string EventId(Guid intentId, string type, string discriminator)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{intentId:N}|{type}|{discriminator}"));
        return "evt_sim_" + Convert.ToHexStringLower(hash)[..32];
    }
}
