using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

// ----- PC access ------------------------------------------------------------

// `ExpectedVersion` is the PC-access config's optimistic-concurrency token: the
// version the editor read.
public sealed record SavePcAccessRequest(IReadOnlyList<PcAccessInput> Pcs, int ExpectedVersion);
