/*
 * Drives the desktop app into a named demo state: the key picks a case that may save settings
 * through the store API, navigate the shell, then set view-model fields or replace session data
 * with sample values. Most cases open a settings section through SettingsPageAsync and return true
 * without further steps when it gives back null. Cases that replace session data store
 * shell.RefreshStatusAsync in the shared _afterShotAsync field. A key with no case returns false,
 * and every matched case returns true.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using PriveLio.Contracts.V1;
using PriveLio.Desktop;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.Dev;

/// <summary>Puts the app into a named demo state before a screenshot is taken.</summary>
internal static partial class Snapshot
{
    /// <summary>
    /// Returns false only when key matches no case, so a true result does not mean the page was
    /// found or edited.
    /// </summary>
    public static async Task<bool> RunAsync(string key, ShellViewModel shell, StoreApi api)
    {
        switch (key)
        {
            // Each save request carries the Version from the read just before it, so the three
            // settings are each read and then written in turn before the shell refreshes and opens
            // the appearance section.
            case "round4-seed":
                var display = await api.DisplaySettingsAsync();
                await api.SaveDisplaySettingsAsync(new SaveDisplaySettingsRequest("everywhere", display.Version));
                var policy = await api.SignInPolicyAsync();
                await api.SaveSignInPolicyAsync(new SaveSignInPolicyRequest(
                    10, true, null, 4, true, 5, 5, policy.Version));
                var backups = await api.BackupSettingsAsync();
                // KeepCount comes from the current backup settings, while the other fields are
                // fixed sample values.
                await api.SaveBackupSettingsAsync(new SaveBackupSettingsRequest(
                    "21:00", true, backups.KeepCount, null, null, 3, backups.Version));
                await shell.RefreshStatusAsync();
                await shell.NavigateAsync("settings?section=appearance");
                return true;

            case "settings-search":
                var searched = await SettingsPageAsync(shell, "business");
                // When no page comes back, no search is set and the case still succeeds.
                if (searched is not null) searched.SearchText = "receipt";
                return true;

            case "settings-sign-in":
                var sign = await SettingsPageAsync(shell, "security");
                if (sign is null) return true;
                var pol = await api.SignInPolicyAsync();
                // FillSignIn loads the saved policy first, and the lines below then override
                // single fields on the page; this case sends no save request.
                sign.FillSignIn(pol);
                // First throws InvalidOperationException if the choice list has no entry with that
                // value.
                sign.PasswordMinLength = sign.PasswordLengthChoices.First(c => c.Value == 10);
                sign.PasswordLettersAndDigits = true;
                sign.PasswordExpiry = sign.PasswordExpiryChoices.First(c => c.Value == 90);
                sign.PinMinLength = sign.PinLengthChoices.First(c => c.Value == 5);
                sign.LockoutTries = sign.LockoutTriesChoices.First(c => c.Value == 3);
                sign.LockoutMinutes = sign.LockoutMinutesChoices.First(c => c.Value == 15);
                await ScrollToCardAsync("Passwords and PINs", "Save password and PIN rules");
                return true;

            case "settings-pc-access":
                var access = await SettingsPageAsync(shell, "pc-access");
                if (access is null) return true;
                var grant = await api.PcAccessAsync();
                // Recaption the store's own PC as the shop till and add a sample second PC
                // so the list has two rows worth looking at.
                grant = grant with
                {
                    Pcs =
                    [
                        .. grant.Pcs.Select(p => p.IsStorePc ? p with { Name = "SHOP-PC" } : p),
                        new PcAccessDto(
                            Guid.NewGuid(), "Counter 2 PC (sample)", false, "till",
                            ["owner", "manager", "cashier"], DateTime.UtcNow.AddMinutes(-3)),
                    ],
                };
                // The edited grant goes into both the session store and the page, so both show the
                // two sample rows without any save call to the API.
                shell.Session.Store = shell.Session.Store with { PcAccess = grant };
                access.FillPcAccess(grant);
                _afterShotAsync = shell.RefreshStatusAsync;
                // Only the store's own PC row is touched, if one exists; First throws if that row
                // has no cashier role.
                var tillRow = access.PcRows.FirstOrDefault(r => r.IsStorePc);
                if (tillRow is not null)
                    tillRow.Roles.First(r => r.Role == "cashier").On = false;
                return true;

            case "settings-backups":
                var viewmodel = await SettingsPageAsync(shell, "backups");
                if (viewmodel is null) return true;
                await Task.Delay(400);
                viewmodel.BackupKeepDaysOn = true;
                viewmodel.BackupKeepDays = "90";
                viewmodel.BackupKeepCount = "30";
                // Takes the first letter from Z down to G whose root folder does not exist, for
                // example Z when there is no Z: drive; First throws if all twenty roots exist.
                var drive = "ZYXWVUTSRQPONMLKJIHG".First(l => !Directory.Exists($"{l}:\\"));
                viewmodel.BackupCopyTo = $"{drive}:\\PriveLio backups";
                await ScrollToCardAsync("Backup schedule", "Save backup schedule");
                return true;

            case "settings-backups-status":
                var schedule = await api.BackupSettingsAsync();
                var free = "ZYXWVUTSRQPONMLKJIHG".First(l => !Directory.Exists($"{l}:\\"));
                var wanted = $"{free}:\\PriveLio backups";
                // Saving happens only when the copy path differs, ignoring case, and every other
                // schedule field is carried over from the read, so a repeat run skips the write.
                if (!string.Equals(schedule.CopyTo, wanted, StringComparison.OrdinalIgnoreCase))
                    await api.SaveBackupSettingsAsync(new SaveBackupSettingsRequest(
                        schedule.DailyAt, schedule.OnShiftClose, schedule.KeepCount,
                        schedule.KeepDays, wanted, schedule.WarnAfterDays, schedule.Version));
                // The backup runs before the page opens, so the page loads with that backup
                // already made.
                await api.BackUpNowAsync();
                var backupsPage = await SettingsPageAsync(shell, "backups");
                if (backupsPage is not null)
                {
                    await Task.Delay(500);
                    // The folder is replaced only on the view model's record, and a null Backups
                    // value skips the replacement.
                    if (backupsPage.Backups is { } last)
                        backupsPage.Backups = last with { Folder = NeutralBackupFolder };
                    await ScrollToCardAsync("Backups", "Back up now");
                }
                return true;

            case "settings-history":
                var log = await SettingsPageAsync(shell, "history");
                if (log is not null) await Task.Delay(500);
                return true;

            case "settings-display":
                var screens = await SettingsPageAsync(shell, "appearance");
                if (screens is null) return true;
                await Task.Delay(300);
                screens.UrduEverywhere = true;
                await ScrollToCardAsync("Item names on screens", "Save item names on screens");
                return true;

            case "sync-paused":
            case "sync-unpair":
            case "sync-unpair-waiting":
                await shell.NavigateAsync("sync");
                await SettleAsync(shell);
                // For sync-unpair, the cloud state becomes connected, synced a minute ago, with
                // zero pending events and dead letters, and any existing CloudUrl is kept. The
                // other two keys use SamplePaused applied to the current cloud state.
                var cloud = key == "sync-unpair"
                    ? shell.Store.Cloud with
                    {
                        State = "connected", LastSyncUtc = DateTime.UtcNow.AddMinutes(-1),
                        PendingEvents = 0, DeadLetters = 0,
                        CloudUrl = shell.Store.Cloud.CloudUrl ?? "https://cloud.privelio.example/",
                        Detail = null,
                    }
                    : SamplePaused(shell.Store.Cloud);
                // Sync falls back to SyncSettingsDto.Default only when the store has none.
                shell.Store = shell.Store with
                {
                    Cloud = cloud,
                    Sync = shell.Store.Sync ?? SyncSettingsDto.Default,
                };
                // The session gets the same store record, so it matches what the shell shows.
                shell.Session.Store = shell.Store;
                if (shell.Page is SyncFbrViewModel syncPage)
                {
                    syncPage.ShowStoreAgain();
                    // Only the two unpair keys open the dialog; sync-unpair prefills Confirm with
                    // UNPAIR, and sync-unpair-waiting leaves it empty.
                    if (key != "sync-paused")
                        shell.Dialog = new UnpairDialogViewModel(api, shell.Store.Cloud, shell.Store.Licence)
                        {
                            Confirm = key == "sync-unpair" ? "UNPAIR" : string.Empty,
                        };
                }
                _afterShotAsync = shell.RefreshStatusAsync;
                return true;

            case "stock-urdu":
                await shell.NavigateAsync("stock");
                await SettleAsync(shell);
                return true;

            case "sale-detail-urdu-names":
                await shell.NavigateAsync("sales");
                await SettleAsync(shell);
                // At most the first 30 rows are checked, one API call each, and the first sale
                // with a non-blank Urdu line name is opened; if none qualifies, the list stays as
                // it is.
                if (shell.Page is SalesViewModel sales)
                    foreach (var row in sales.Rows.Take(30))
                    {
                        var recorded = await api.SaleAsync(row.Id);
                        if (recorded.Lines.Any(l => !string.IsNullOrWhiteSpace(l.UrduName)))
                        {
                            await sales.OpenCommand.ExecuteAsync(row);
                            break;
                        }
                    }
                return true;
        }
        // Unknown keys reach here and report false.
        return false;
    }
}
