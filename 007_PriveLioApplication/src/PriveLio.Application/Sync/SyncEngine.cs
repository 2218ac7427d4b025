using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using PriveLio.Application.Payments;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Hardware;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>
/// Tunables for the sync loop. <see cref="StaleAfter"/> is how long an attempt (cycle) may stay
/// 'running' before it is treated as failed; <see cref="BatchSize"/> is how many outbox events
/// one push sends.
/// </summary>
public sealed class SyncOptions
{
    public int BatchSize { get; set; } = 200;
    public TimeSpan StaleAfter { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>Numbers per pass when the store's records are sent again.</summary>
    public int ResendBatchSize { get; set; } = 200;
    /// <summary>A short pause between passes when the store's records are sent again.</summary>
    public TimeSpan ResendPause { get; set; } = TimeSpan.FromSeconds(1);
}
