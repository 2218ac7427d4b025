namespace PriveLio.Contracts.V1;

/// <summary>
/// What a customer's payment is for &mdash; <see cref="PaymentPurposeDto.Settlement"/> pays a specific
/// invoice, <see cref="PaymentPurposeDto.Advance"/> adds to general credit, and
/// <see cref="PaymentPurposeDto.AdvanceRefund"/> withdraws general credit. The three are kept distinct
/// rather than
/// told apart by their sign.
/// </summary>
public enum PaymentPurposeDto
{
    /// <summary>Settlement pays a specific invoice.</summary>
    Settlement = 1,

    /// <summary>Advance adds to general credit.</summary>
    Advance = 2,

    /// <summary>AdvanceRefund withdraws general credit.</summary>
    AdvanceRefund = 3,
}

/// <summary>
/// The state of a customer's payment &mdash; from being asked for, through being completed, to being
/// left open to complete later.
/// </summary>
/// <remarks>
/// There is no intermediate "processing" state, because neither wallet reports one &mdash; and a
/// state the system cannot be told about is one the till cannot safely wait in.
/// </remarks>
public enum PaymentIntentStatusDto
{
    /// <summary>Created means the payment was created and not yet sent to the customer.</summary>
    Created = 1,

    /// <summary>
    /// AwaitingCustomer means the request has been sent and the customer has not yet answered it.
    /// </summary>
    AwaitingCustomer = 2,

    /// <summary>
    /// Paid means the wallet confirmed payment of the full amount. Confirmation is the wallet's server
    /// calling back with a signed status, or the wallet itself being asked and answering &mdash; the
    /// response the
    /// customer sees on his screen is never trusted for this.
    /// </summary>
    Paid = 3,

    /// <summary>
    /// Failed means the wallet reported the payment did not happen. Nothing is recorded on the bill, and
    /// the cashier is asked how else it is being paid.
    /// </summary>
    Failed = 4,

    /// <summary>
    /// Expired means the wallet's own time limit passed without an answer. The real outcome may still be
    /// settled at the wallet (the customer confirmed late), and a status enquiry against the wallet can
    /// still recover it &mdash; expiry is a state the system may know, not that the money did not move.
    /// </summary>
    Expired = 5,

    /// <summary>
    /// Cancelled means the cashier stopped waiting. As with expiry this does not mean the customer did not
    /// pay: where the wallet can still be asked, a late confirmation is reconciled rather than lost.
    /// </summary>
    Cancelled = 6,

    /// <summary>
    /// Refunded means a paid payment's money has been returned &mdash; always to the wallet that received
    /// it. Reachable only from <see cref="Paid"/>.
    /// </summary>
    Refunded = 7,
}
