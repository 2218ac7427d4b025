/*
 * Declares the server calls for restoring a store: upload a backup file (cancellable), preview and
 * run a restore, list backups, read setup status.
 */
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The server's restore surface.
/// </summary>
public interface IRestoreApi
{
    Task<RestoreUploadDto> UploadBackupAsync(string path, CancellationToken ct);
    Task<RestorePreviewDto> PreviewRestoreAsync(RestorePreviewRequest r);
    Task<BackupStatusDto> BackupsAsync();
    Task<RestoreStatusDto> RestoreAsync(RestoreRequest r);
    Task<SetupStatusDto> SetupStatusAsync();
}
