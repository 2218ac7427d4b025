/*
 * Defines two sealed JazzCash gateways that differ only in the fixed identifier string each passes
 * to the shared JazzCashGateway base, along with the caller's transport and options.
 */
using System.Security.Cryptography;

namespace PriveLio.Application.Payments;

public sealed class JazzCashSandboxGateway : JazzCashGateway
{
    public JazzCashSandboxGateway(JazzCashTransport transport, JazzCashOptions options)
        : base("jazzcash_sandbox", transport, options) { }
}

public sealed class JazzCashProductionGateway : JazzCashGateway
{
    public JazzCashProductionGateway(JazzCashTransport transport, JazzCashOptions options)
        : base("jazzcash", transport, options) { }
}
