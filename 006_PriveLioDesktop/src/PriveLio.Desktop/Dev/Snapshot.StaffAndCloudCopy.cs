/*
 * Drives the running app into one scripted screen state, chosen by a capture key. It navigates the
 * shell to a Settings area, the sync page or the staff page, overwrites view-model or session data
 * with sample values, then scrolls to a card or opens a dialog. Keys that share a block differ
 * only in whether a dialog opens or extra state is injected. It returns false only for an
 * unrecognised key; a matched key returns true even when its page cannot be reached. Several cases
 * write sample data into the shell's stores and put shell.RefreshStatusAsync into the shared
 * _afterShotAsync field.
 */
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Dev-only helpers that open one screen in a set state (a Settings area, the sync page or the
/// staff page) so the running app shows that bit of work, ready to be captured.
/// </summary>
internal static partial class Snapshot
{
    /// <summary>Returns true if the key was recognised.</summary>
    public static async Task<bool> TryCaptureAsync(string key, ShellViewModel shell, StoreApi api)
    {
        // Each case returns true on every path, including early exits, so true means "key
        // matched", not "screen prepared".
        switch (key)
        {
            case "r8c-sign-in-history":
            {
                var s = await SettingsPageAsync(shell, "security");
                // A null page means the Settings area could not be opened; the key still counts as
                // recognised.
                if (s is null) return true;
                var policy = await api.SignInPolicyAsync();
                s.FillSignIn(policy);
                // Show history values so the "used in last N changes" warning appears.
                s.PasswordHistory = s.PasswordHistoryChoices.First(c => c.Value == 5);
                // First throws if either choice list has no entry with that value, so the lists
                // must offer 5 and 3.
                s.PinHistory = s.PinHistoryChoices.First(c => c.Value == 3);
                await ScrollToCardAsync("Passwords and PINs", "Save password and PIN rules", true);
                return true;
            }

            case "r8c-pc-people":
            case "r8c-person-dialog":
            {
                var s = await SettingsPageAsync(shell, "pc-access");
                if (s is null) return true;
                var access = await api.PcAccessAsync();
                // Takes the first active cashier, or null if none exists; null later empties the
                // People list and skips the dialog.
                var staff = (await api.StaffAsync()).FirstOrDefault(x => x.IsActive && x.Role == "cashier");
                // Demo rows so the design is visible before any device has asked in.
                var demoPc = new PcAccessDto(Guid.NewGuid(), "Counter 2 PC (sample)", false, "till",
                    new[] { "owner", "manager", "cashier" }, DateTime.UtcNow.AddMinutes(-3));
                // First throws when the access data lists no store PC; the with-expression gives a
                // renamed copy without changing the fetched record.
                var store = access.Pcs.First(p => p.IsStorePc) with { Name = "SHOP-PC" };
                // Builds sample rules for that cashier: the store PC's rule takes its allowed flag
                // from whether the store PC's roles include "cashier", and the sample PC's rule is
                // "allow".
                var demoRules = staff is null ? null : new PersonPcRulesDto(staff.Id, staff.DisplayName, "cashier", true,
                    new[]
                    {
                        new PersonPcRuleDto(store.DeviceId, store.Name, true, "role", store.Roles.Contains("cashier"), false),
                        new PersonPcRuleDto(demoPc.DeviceId, demoPc.Name, false, "allow", true, true),
                    }, access.Version);
                // The PC list becomes exactly the store PC plus the sample PC, replacing whatever
                // the server returned.
                access = access with { Pcs = [store, demoPc], People = demoRules is null ? Array.Empty<PersonPcRulesDto>() : [demoRules] };
                // The altered access data also goes into the session store, so code reading the
                // session sees the same sample rows as the page.
                shell.Session.Store = shell.Session.Store with { PcAccess = access };
                s.FillPcAccess(access);
                _afterShotAsync = shell.RefreshStatusAsync;
                await Task.Delay(300);

                // Stays null when the picker has no manager.
                s.StaffForPcRule = s.StaffForPcRules.FirstOrDefault(x => x.Role == "manager");
                await ScrollToCardAsync("People on particular PCs");
                // The dialog opens only for the dialog key and only when sample rules exist.
                if (key == "r8c-person-dialog" && demoRules is not null)
                {
                    var dialog = new PersonPcRulesDialogViewModel(api, demoRules.StaffId, demoRules.DisplayName);
                    dialog.Fill(demoRules);
                    dialog.Loaded = true;
                    shell.Dialog = dialog;
                }
                return true;
            }

            case "r8c-backups-times":
            {
                var s = await SettingsPageAsync(shell, "backups");
                if (s is null) return true;
                await Task.Delay(400);                       // folder status loads
                s.BackupDaily = true;
                s.BackupTime = "09:00";
                s.BackupTime2 = "14:00";
                s.BackupTime3 = "21:00";
                // Clears the fourth slot so exactly three times show.
                s.BackupTime4 = string.Empty;
                await ScrollToCardAsync("Backup schedule", "Save backup schedule");
                return true;
            }

            case "r8c-cloud-copy":
            case "r8c-cloud-copy-dialog":
            {
                var s = await SettingsPageAsync(shell, "backups");
                if (s is null) return true;
                await Task.Delay(500);
                if (key == "r8c-cloud-copy")
                {
                    await s.LoadCloudCopiesCommand.ExecuteAsync(null);
                    await ScrollToCardAsync("Copy to PriveLio Cloud");
                }
                else
                {
                    // Show the "off" state the dialog starts from.
                    var on = s.Backups;
                    // The with-expression swaps only the Cloud status on a copy; when Backups is
                    // null nothing is replaced.
                    if (on is not null) s.Backups = on with { Cloud = new CloudCopyStatusDto(false, "off", "Off: backups stay on this PC (and in the second folder, if one is set).", null, null, null, null, 0, 0, null, null, null, 0) };
                    s.CloudCopyOn = false;
                    _afterShotAsync = shell.RefreshStatusAsync;
                    await ScrollToCardAsync("Copy to PriveLio Cloud");
                    // The dialog is built from s.Backups after the override, so it starts from the
                    // "off" status set above.
                    shell.Dialog = new CloudCopyDialogViewModel(s.Backups);
                }
                return true;
            }

            case "r8c-sync-resend":
            case "r8c-sync-resend-running":
            {
                await shell.NavigateAsync("sync");
                await SettleAsync(shell);
                if (key == "r8c-sync-resend-running")
                {
                    // Dates the running resend four minutes back, so it shows as already under
                    // way.
                    var started = DateTime.UtcNow.AddMinutes(-4);
                    var live = shell.Store.Cloud with
                    {
                        Resend = new ResendStatusDto("running", Guid.NewGuid(), started, shell.Session.Staff.DisplayName, 4280, 2200, 610, 1590, 0, null, null)
                    };
                    shell.Store = shell.Store with { Cloud = live };
                    // Both the shell store and the session store point at the same updated record,
                    // so they stay in step.
                    shell.Session.Store = shell.Store;
                    // ShowStoreAgain is called only when the current page is the sync view model;
                    // otherwise the page keeps its old data.
                    if (shell.Page is SyncFbrViewModel r) r.ShowStoreAgain();
                    _afterShotAsync = shell.RefreshStatusAsync;
                }
                await ScrollToCardAsync("Send everything again");
                return true;
            }

            case "r8c-staff":
            case "r8c-staff-editor":
            {
                await shell.NavigateAsync("staff");
                await SettleAsync(shell);
                // If navigation did not land on the staff page, the key still counts as handled.
                if (shell.Page is not StaffPageViewModel page) return true;
                var staff = page.Staff.FirstOrDefault(s => s.IsActive && s.Role == "cashier");
                if (staff is null) return true;
                var updated = staff with { PcRules = "Only on Counter 2 PC (sample)" };
                // Records are immutable, so the edited copy replaces the original at its position
                // in the page's collection.
                page.Staff[page.Staff.IndexOf(staff)] = updated;
                if (key == "r8c-staff-editor")
                    shell.Dialog = new StaffEditorDialogViewModel(api, updated, shell.Session.Staff.Id,
                        _ => Task.FromResult<string?>(null));
                return true;
            }

            default:
                // Only an unknown key reaches this branch.
                return false;
        }
    }
}
