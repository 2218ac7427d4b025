namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Where the till's payment ask has got to — one value, because the gateway wants ONE
/// thing at the till at a time.
/// </summary>
public enum GatewayStage
{
    /// <summary>No ask in hand. Card buttons are the normal state.</summary>
    None,

    /// <summary>Asking whether to charge the bank terminal.</summary>
    AskCustomer,

    /// <summary>Sent to the gateway; waiting for it to accept or answer.</summary>
    Starting,

    /// <summary>Waiting for the customer at the terminal.</summary>
    Waiting,

    /// <summary>The customer paid, on the gateway's evidence.</summary>
    Paid,

    /// <summary>
    /// The gateway answered, and it said no — declined, cancelled, or busy.
    /// </summary>
    Failed,

    /// <summary>
    /// The gateway did not answer at all — the app is not running, or it is down.
    ///
    /// This is a different sentence from <see cref="NotConfirmed"/> and must stay one:
    /// "your bank said no" and "we cannot reach the terminal" are opposite advice.
    /// </summary>
    Unreachable,

    /// <summary>
    /// Started, asked, and got nothing: the till will not say the customer did not pay.
    /// </summary>
    NotConfirmed,
}
