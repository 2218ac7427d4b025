namespace PriveLio.Application.Payments;

/// <summary>
/// How we wait on a payment the customer has been asked about but whose answer has not come back.
/// </summary>
public sealed class JazzCashOptions
{
    /// <summary>How long a confirm stays alive.</summary>
    public TimeSpan Lifetime { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How long the API call waits for the customer before giving up and letting the device ask.
    /// </summary>
    public TimeSpan CallTimeout { get; set; } = TimeSpan.FromMinutes(4);

    /// <summary>
    /// How long one request holds, waiting for the customer's answer.
    /// </summary>
    public TimeSpan FirstAnswerWait { get; set; } = TimeSpan.FromSeconds(4);
}
