/*
 * Builds a fixed restore-finish state for snapshot runs of the restore workspace, freshly on each
 * call, from the shared sample store and the Recovery, Paired, _backupWasPaired and Refusal
 * values. Each API method answers with State() and ignores its argument, except finishing, which
 * can fail with Refusal, and pairing, which returns the store's cloud status. Times are set
 * relative to now, so two calls give slightly different timestamps.
 */
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// The state the restore workspace opens in under <c>--snapshot</c>: counters with numbers to
    /// continue, staff to restore and, when <c>Recovery</c> is "partly", one gateway settlement
    /// left to record again.
    /// </summary>
    private sealed partial class SampleRestoreFinish : IRestoreFinishApi
    {
        public RestoreFinishDto State()
        {
            // Only the counter at index 0 gets last-used numbers and is flagged true; its next
            // numbers are 232 and 7, formatted to six digits as S000232 and R000007, while every
            // other counter has null last numbers and starts at S000001 and R000001.
            var counters = _store.Counters.Select((c, i) => new RestoreCounterDto(c.Id, c.Code, c.Name,
                // The first counter carries numbers to continue from.
                i == 0 ? $"{_store.BranchCode}-{c.Code}-S000214" : null,
                i == 0 ? $"{_store.BranchCode}-{c.Code}-R000006" : null,
                $"{_store.BranchCode}-{c.Code}-S{(i == 0 ? 232 : 1):D6}",
                $"{_store.BranchCode}-{c.Code}-R{(i == 0 ? 7 : 1):D6}",
                $"{_store.BranchCode}-{c.Code}-S1000001",
                $"{_store.BranchCode}-{c.Code}-R1000001", i == 0)).ToList();

            // Only "partly" lists an item; any other value, null included, gives an empty list, so
            // Listed becomes 0.
            var items = Recovery == "partly"
                ? new List<RecoveryItemDto>
                {
                    new(Guid.NewGuid(), 1412, "gateway_settlement.posted", $"{_store.BranchCode}-GS000004",
                        null, DateTime.UtcNow.AddHours(-3),
                        $"Gateway settlement {_store.BranchCode}-GS000004, Rs 18,540.00",
                        "Online-payment settlements are not put back by themselves. Record this settlement again under Online payments › Settlements, with the gateway's file.",
                        null, null),
                }
                : new List<RecoveryItemDto>();

            // With Recovery null there is no start time, and ThroughSequence and Applied are 0;
            // "done" and "partly" also get a finish time one minute ago, and CloudNumbers is 6
            // only when paired.
            return new RestoreFinishDto(
                Pending: true,
                BackupWasPaired: _backupWasPaired,
                Paired: Paired,
                CloudUrl: _backupWasPaired ? "https://cloud.example/" : null,
                Recovery: new RestoreRecoveryDto(
                    Recovery!,
                    StartedAtUtc: Recovery is null ? null : DateTime.UtcNow.AddMinutes(-2),
                    (Recovery is "done" or "partly") ? DateTime.UtcNow.AddMinutes(-1) : null,
                    BackupSequence: 1394,
                    ThroughSequence: Recovery is null ? 0 : 1413,
                    CloudHighest: 1413,
                    Applied: Recovery is null ? 0 : 18,
                    Listed: items.Count,
                    null,
                    By: "Owner",
                    Items: items),
                Counters: counters,
                CloudNumbers: Paired ? 6 : 0,
                CloudNote: null,
                RestoreMark: 0,
                NextMark: 0,
                FinishedAtUtc: null,
                FinishedBy: null,
                null,
                Notes: Array.Empty<string>());
        }

        public Task<RestoreFinishDto> RestoreFinishAsync()
            => Task.FromResult(State());

        /// <summary>
        /// When Refusal is set, the task is faulted, so awaiting it throws that exception instead
        /// of returning the state.
        /// </summary>
        public Task<RestoreFinishDto> FinishRestoreAsync(FinishRestoreRequest r)
            => Refusal is { } refused ? Task.FromException<RestoreFinishDto>(refused) : Task.FromResult(State());

        public Task<RestoreFinishDto> RecoverFromCloudAsync(RecoverFromCloudRequest r)
            => Task.FromResult(State());

        public Task<RestoreFinishDto> RecoveryItemHandledAsync(Guid id)
            => Task.FromResult(State());

        public Task<CloudStatusDto> PairCloudAsync(PairStoreRequest r)
            => Task.FromResult(_store.Cloud);
    }
}
