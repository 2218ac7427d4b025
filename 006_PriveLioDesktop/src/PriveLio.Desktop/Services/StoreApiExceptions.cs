/*
 * Exceptions the store client raises: ApiException carries the store's error body, and
 * StoreUnreachableException is the base for failing to reach the store.
 * CertificateChangedException derives from it, so a catch of the base also takes the certificate
 * case.
 */
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

public sealed class ApiException : Exception
{
    public int Status { get; }
    public string Code { get; }
    public ApiError Error { get; }

    public ApiException(int status, ApiError error) : base(error.Message)
    {
        Status = status;
        Code = error.Code;
        Error = error;
    }

    /// <summary>
    /// Returns null when the detail is absent or its value is null; otherwise the value's ToString.
    /// </summary>
    public string? Field(string name) =>
        Error.Details.TryGetValue(name, out var v) ? v?.ToString() :
        null;
}

public class StoreUnreachableException : Exception
{
    public StoreUnreachableException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

public sealed class CertificateChangedException : StoreUnreachableException
{
    public CertificateChangedException(string seen, Exception inner)
        : base("The store PC's security certificate changed and this till was not told about it, " +
               "so it does not trust it. Pair this till again: on the store PC, open Staff & counters " +
               "and choose Add a till.", inner)
    {
        Seen = seen;
    }

    public string Seen { get; }
}
