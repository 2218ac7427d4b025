using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Finishing a restore, recovering from the cloud and pairing the store with it;
/// kept apart from <see cref="IRestoreApi"/>.
/// </summary>
public interface IRestoreFinishApi
{
    Task<RestoreFinishDto> RestoreFinishAsync();
    Task<RestoreFinishDto> FinishRestoreAsync(FinishRestoreRequest r);
    Task<RestoreFinishDto> RecoverFromCloudAsync(RecoverFromCloudRequest r);
    Task<RestoreFinishDto> RecoveryItemHandledAsync(Guid id);
    Task<CloudStatusDto> PairCloudAsync(PairStoreRequest r);
}
