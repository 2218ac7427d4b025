namespace PriveLio.Infrastructure.Backups;

public sealed partial class BackupService
{
    /// <summary>Copies a finished backup into the second folder and checks the copy there; returns why it failed, or null.</summary>
    private static async Task<string?> CopyAsync(string path, string folder, CancellationToken ct)
    {
        string target = Path.Combine(folder, Path.GetFileName(path));
        string part = target + ".part";
        try
        {
            Directory.CreateDirectory(folder);
            await using (var from = File.OpenRead(path))
            await using (var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                await from.CopyToAsync(to, ct);
            if (await BackupFile.HashFileAsync(part, ct) != await BackupFile.HashFileAsync(path, ct))
            {
                TryDelete(part);
                return $"The copy in {folder} did not read back the same as the backup.";
            }
            File.Move(part, target, overwrite: true);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryDelete(part);
            return $"Could not copy the backup to {folder}: {e.Message}";
        }
    }
}
