using System.Collections.Concurrent;
using PriveLio.Domain.Fiscal;

namespace PriveLio.Application.Fiscal;

/// <summary>
/// What a route is asked to settle: the signed <c>INV-01</c> field array, plus what a router
/// needs to pick and address the transport.
///
/// Carried as <b>the finished JSON string</b> rather than a typed object, on purpose: the
/// signature covers the <i>exact bytes</i> of the array. Re-serialising a parsed object would
/// change the whitespace, the order, or an escape, and the recomputed hash would no longer match
/// what was signed. So this service never reconstructs the payload - it forwards what it was given.
/// </summary>
/// <param name="DocumentId">
/// Identifies the invoice across every attempt: a route typically takes more than one attempt -
/// but there is one invoice, and it is asked about by this id.
/// </param>
/// <param name="SaleNumber">
/// The sale's own number - the local reference, used where nothing else identifies the
/// transaction: a log line, a support call, the answer screen.
/// </param>
/// <param name="AtCounter">
/// Whether the sale happened at the counter.
/// </param>
/// <param name="Environment">
/// Explicit environment override (<c>"SANDBOX"</c> / <c>"PRODUCTION"</c>), or
/// <see langword="null"/> when none is given.
/// </param>
/// <param name="Usin">
/// The per-invoice idempotency key. Generated once when the invoice is prepared and carried through
/// every retry, so an uncertain answer can be checked against the invoice that was actually sent
/// instead of risking a duplicate. <see langword="null"/> only for callers with no idempotency
/// concept (mocks).
/// </param>
public sealed record FiscalSubmission(
    Guid DocumentId,
    string SaleNumber,
    string PayloadJson,
    TaxProfile Profile,
    bool AtCounter = false,
    string? Environment = null,
    string? Usin = null);

/// <summary>
/// The router's answer for one submission.
///
/// <para>
/// <paramref name="Outcome"/> is a status word such as <c>accepted</c> or <c>rejected</c>. Kept
/// as a string on purpose: the device's code does no arithmetic on it.
/// </para>
/// </summary>
public sealed record FiscalAnswer(string Outcome, string? Reference, string? Message);

/// <summary>
/// "No route is reachable right now" - nothing was sent.
///
/// <para>
/// <b>Separate from <see cref="FiscalTimeoutException"/> deliberately:</b> this one is certain the
/// invoice never left the device.
/// </para>
/// </summary>
public sealed class FiscalUnreachableException : Exception
{
    public FiscalUnreachableException(string message) : base(message) { }
}

/// <summary>
/// The submission was sent but no answer came back - and its outcome is therefore
/// <b>unknown</b>. The invoice <b>may</b> have been received and accepted.
///
/// <para>Must be treated as a possible success: re-query the route with
/// <see cref="FiscalSubmission.DocumentId"/> for the outcome, and <b>never resend as a new
/// invoice</b> - that is how one sale becomes two invoices.</para>
/// </summary>
public sealed class FiscalTimeoutException : Exception
{
    public FiscalTimeoutException(string message) : base(message) { }
}

/// <summary>
/// Nothing has left the device because the invoice could not be <b>built</b>. Distinct from both
/// the two above: those are "could not deliver"; this is "would not."
/// </summary>
public sealed class FiscalNotSentException : Exception
{
    public FiscalNotSentException(string message) : base(message) { }
}
