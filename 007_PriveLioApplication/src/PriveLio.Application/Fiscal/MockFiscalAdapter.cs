using System.Collections.Concurrent;
using PriveLio.Domain.Fiscal;

namespace PriveLio.Application.Fiscal;

/// <summary>
/// Makes an invoice look like it reached FBR - so the whole customer journey can be walked end to
/// end without a live route.
///
/// <para>
/// What it does is set by the profile's <see cref="MockBehaviour"/>: accept, reject, be offline,
/// or receive the invoice and lose the answer. Every invoice it received is kept, so a later
/// status query finds it.
/// </para>
/// </summary>
public sealed class MockFiscalAdapter : IFiscalAdapter
{
    public FiscalMode Mode => FiscalMode.Mock;

    private int _counter;

    // Everything answered, by DocumentId, so StatusAsync can answer a re-ask.
    private readonly ConcurrentDictionary<Guid, FiscalAnswer> _received = new();

    public Task<FiscalAnswer> SubmitAsync(FiscalSubmission submission, CancellationToken ct)
    {
        switch (submission.Profile.MockBehaviour)
        {
            case MockBehaviour.Down:
                throw new FiscalUnreachableException(
                    "The mock route is set to be down: nothing was sent.");

            case MockBehaviour.Reject:
                return Task.FromResult(_received[submission.DocumentId] = new FiscalAnswer(
                    "rejected", null,
                    "Mock rejection (test mode): the route refused this invoice."));

            case MockBehaviour.Timeout:
                // It WAS received - and it is kept - so the caller's re-ask finds it. The
                // exception still wins: from where the caller stands, the send failed, so the
                // sale stays PENDING rather than claiming an accept it never saw.
                _received[submission.DocumentId] = Accept();
                throw new FiscalTimeoutException(
                    "The mock received the invoice but its answer was lost (test mode).");

            default:
                return Task.FromResult(_received[submission.DocumentId] = Accept());
        }
    }

    public Task<FiscalAnswer> StatusAsync(Guid documentId, CancellationToken ct)
        => Task.FromResult(_received.TryGetValue(documentId, out var kept)
            ? kept
            : new FiscalAnswer("not_found", null, "The mock has no record of this invoice."));

    private FiscalAnswer Accept()
    {
        var irn = $"MOCK-{DateTime.UtcNow:yyyyMMdd}-{Interlocked.Increment(ref _counter):D6}";
        return new FiscalAnswer(
            "accepted", irn,
            "Accepted by the mock (test mode). Not an FBR invoice number.");
    }
}
