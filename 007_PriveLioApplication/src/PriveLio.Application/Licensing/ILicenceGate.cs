namespace PriveLio.Application.Licensing;

/// <summary>
/// Whether the terminal may post — the licence side of the gate.
/// </summary>
public interface ILicenceGate
{
    Task EnsureCanPostAsync(string what, CancellationToken ct);
}
