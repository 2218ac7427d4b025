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
            var counters = lth.Counters.Select((c, i) => new RestoreCounterDto(c.Id, c.Code, c.Name,
                // The first counter carries numbers to continue from.
                i == 0 ? $"{lth.BranchCode}-{c.Code}-S000214" : null,
                i == 0 ? $"{lth.BranchCode}-{c.Code}-R000006" : null,
                $"{lth.BranchCode}-{c.Code}-S{(i == 0 ? 232 : 1):D6}",
                $"{lth.BranchCode}-{c.Code}-R{(i == 0 ? 7 : 1):D6}",
                $"{lth.BranchCode}-{c.Code}-S1000001",
                $"{lth.BranchCode}-{c.Code}-R1000001", i == 0)).ToList();

            var items = Recovery == "partly"
                ? new List<RecoveryItemDto>
                {
                    new(Guid.NewGuid(), 1412, "gateway_settlement.posted", $"{lth.BranchCode}-GS000004",
                        null, DateTime.UtcNow.AddHours(-3),
                        $"Gateway settlement {lth.BranchCode}-GS000004, Rs 18,540.00",
                        "Online-payment settlements are not put back by themselves. Record this settlement again under Online payments › Settlements, with the gateway's file.",
                        null, null),
                }
                : new List<RecoveryItemDto>();

            return new RestoreFinishDto(
                CloudConnected: true,
                RecoveredFromCloud: lti,
                Paired: Paired,
                CloudBaseUrl: lti ? "https://cloud.example/" : null,
                Recovery: new RestoreRecoveryDto(
                    Recovery,
                    RecoveredAt: Recovery is null ? null : DateTime.UtcNow.AddMinutes(-2),
                    (Recovery is "done" or "partly") ? DateTime.UtcNow.AddMinutes(-1) : null,
                    CloudCursor: 1394,
                    FetchedThrough: Recovery is null ? 0 : 1413,
                    CloudTip: 1413,
                    RowsTotal: Recovery is null ? 0 : 18,
                    RowsRemaining: items.Count,
                    null,
                    ActorName: "Owner",
                    Items: items),
                Counters: counters,
                Gap: Paired ? 6 : 0,
                GapSince: null,
                StaffRestored: 0,
                StaffTotal: 1,
                LastPairAttempt: null,
                LastPairingError: null,
                null,
                OpenRefusals: Array.Empty<string>());
        }

        public Task<RestoreFinishDto> RestoreFinishAsync()
            => Task.FromResult(State());

        public Task<RestoreFinishDto> FinishRestoreAsync(FinishRestoreRequest r)
            => Refusal is { } refused ? Task.FromException<RestoreFinishDto>(refused) : Task.FromResult(State());

        public Task<RestoreFinishDto> RecoverFromCloudAsync(RecoverFromCloudRequest r)
            => Task.FromResult(State());

        public Task<RestoreFinishDto> RecoveryItemHandledAsync(Guid id)
            => Task.FromResult(State());

        public Task<CloudStatusDto> PairCloudAsync(PairStoreRequest r)
            => Task.FromResult(lth.Cloud);
    }
}
