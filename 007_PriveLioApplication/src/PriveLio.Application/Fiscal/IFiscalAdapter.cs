using PriveLio.Domain.Fiscal;

namespace PriveLio.Application.Fiscal;

/// <summary>One implementation per fiscal mode.</summary>
public interface IFiscalAdapter
{
    FiscalMode Mode { get; }

    /// <summary>Send one submission.</summary>
    Task<FiscalAnswer> SubmitAsync(FiscalSubmission submission, CancellationToken ct);

    /// <summary>Ask where a submission stands.</summary>
    Task<FiscalAnswer> StatusAsync(Guid documentId, CancellationToken ct);
}
