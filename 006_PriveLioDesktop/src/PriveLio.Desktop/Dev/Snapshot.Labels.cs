/*
 * Stages the label screens for a snapshot key by driving the real pages and view-models: the label
 * settings page, the label designer dialog, the label printer settings in ZPL or TSPL form, and
 * the print-labels dialog opened from the catalog. Every recognised key returns true even when a
 * step finds nothing and stops early, so only an unknown key returns false and can be tried
 * elsewhere. The short delays give previews and layout time to finish before the caller captures
 * the screen.
 */
using System.Windows;
using System.Windows.Automation;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// Puts the Labels area into a specific state by driving the real pages/view-models.
    /// Returns false when the key is not one of the label states.
    /// </summary>
    public static async Task<bool> RunLabelsAsync(string key, ShellViewModel shell, StoreApi api)
    {
        // Each case ends in return true, including its early exits, so a key that matches here is
        // never handed on.
        switch (key)
        {
            case "r10a-settings-labels":
            {
                var page = await LabelSettingsPageAsync(shell, showEditor: true);
                // A null page means the settings page did not open; the key is still claimed.
                if (page is null) return true;
                await page.Labels.RefreshPreviewsAsync();
                await Task.Delay(300);
                await ScrollToCardAsync("Price tag 60 × 40 (designed)", null, false);
                return true;
            }

            case "r10a-designer-fields":
            case "r10a-designer":
            case "r10a-designer-item":
            {
                // Only the Fields variant opens the page without the editor; a null page gives
                // null labels.
                var labels = (await LabelSettingsPageAsync(shell, showEditor: key != "r10a-designer-fields"))?.Labels;
                if (labels is null) return true;
                // First throws if the Roll50x30 layout is absent from the list; the other two keys
                // take whatever layout is last.
                var design = key == "r10a-designer-fields"
                    ? labels.Layouts.First(l => l.Id == LabelLayoutDto.Roll50x30.Id)   // blank → seeded, then the Fields tab
                    : labels.Layouts.Last();                                          // the saved sample layout
                var dialog = new LabelDesignerViewModel(design, design.Peek(), api, labels.ShopName,
                    save: null, canSave: labels.CanSave);
                // When the item search finds nothing, the item key falls through to the same
                // price-element path as the plain designer key.
                ProductSummaryDto? item = null;
                if (key == "r10a-designer-item")
                    item = (await api.ProductsAsync("Cooking oil", page: 1, pageSize: 1)).Items.FirstOrDefault();
                if (item is not null)
                {
                    dialog.Selected = dialog.Elements.FirstOrDefault(e => e.Kind == "barcode");
                    await dialog.UseItemCommand.ExecuteAsync(item);                // the item's name / MRP / barcode
                }
                else
                {
                    dialog.Selected = dialog.Elements.FirstOrDefault(e => e.Kind == "price") ?? dialog.Elements.FirstOrDefault();
                    await dialog.RenderNowAsync();
                }
                // The dialog is shown only after its selection and render are done.
                shell.Dialog = dialog;
                await Task.Delay(500);
                return true;
            }

            case "r10a-printer-zpl":
            case "r10a-printer-tspl":
            {
                await shell.NavigateAsync("settings?section=printer");
                await SettleAsync(shell);
                // If navigation did not land on the settings page, nothing is staged but the key
                // is still claimed.
                if (shell.Page is not SettingsViewModel vm) return true;
                await ScrollHomeAsync();
                var p = vm.Printers;
                UseSampleLabelPrinters(p);                                  // no real devices on this PC
                if (key == "r10a-printer-zpl")
                {
                    // Single throws unless exactly one entry matches, so each list must hold these
                    // values once.
                    p.LabelLanguage = p.LabelLanguages.Single(l => l.Value == "zpl");
                    p.LabelPrinterChoice = p.LabelPrinterChoices.Single(c => c.Value == "network");
                    p.LabelAddress = "127.0.0.1:9";                                  // discard port, resolves fast
                    p.LabelDarkness = p.LabelDarknesses.Single(d => d.Value == "8");
                    p.LabelSpeed    = p.LabelSpeeds   .Single(s => s.Value == "4");
                    // Prefers the first non-sheet test layout and keeps the current one when every
                    // layout is a sheet.
                    p.TestLayout = p.TestLayouts.FirstOrDefault(l => !l.IsSheet) ?? p.TestLayout;
                    await p.PrintTestLabelCommand.ExecuteAsync(null);        // fails to reach port 9 → the error result
                }
                else
                {
                    p.LabelLanguage = p.LabelLanguages.Single(l => l.Value == "tspl");
                    // Takes the first choice whose value starts with TSC, case-sensitively; First
                    // throws when there is none. The TSPL branch only fills the form and prints
                    // nothing.
                    p.LabelPrinterChoice = p.LabelPrinterChoices.First(c => c.Value.StartsWith("TSC", StringComparison.Ordinal));
                    p.LabelDpi = p.LabelDpis.Single(d => d.Value == "300");
                    p.LabelMediaChoice = p.LabelMedias.Single(m => m.Value == "mark");
                    p.LabelMediaGap = "3";
                    p.LabelDarkness = p.LabelDarknesses.Single(d => d.Value == "10");
                    p.LabelSpeed    = p.LabelSpeeds   .Single(s => s.Value == "3");
                    // Show a non-zero calibration.
                    p.LabelOffsetX = "0.5"; p.LabelOffsetY = "-1";
                    p.TestLayout = p.TestLayouts.FirstOrDefault(l => !l.IsSheet) ?? p.TestLayout;
                }
                await Task.Delay(300);
                await ScrollToCardAsync("Label printer on this PC", "Print test label");
                // Only the ZPL branch ran a test print, so only it scrolls to the result message,
                // which may be null.
                if (key == "r10a-printer-zpl") await ScrollToResultAsync(p.LabelTest?.Message);   // the printer reply
                return true;
            }

            case "r10a-label-dialog":
            {
                // Labels from Catalog → Select → (tick items) → Print labels: per-item rows, layout pick, drafts, totals.
                await shell.NavigateAsync("catalog");
                await SettleAsync(shell);

                // A designed layout for the picker, added to the store's layouts.
                var design = SampleDesign();
                // Falls back to the default label settings when the store has none.
                var labels = shell.Session.Store.Labels ?? LabelSettingsDto.Default;
                // The record copy drops any layout that already has the design's id before
                // appending it, so the design appears once however many times the key runs; the
                // store's own settings are left as they were and the copy goes only to the dialog.
                var settings = labels with
                {
                    Layouts = new List<LabelLayoutDto>(labels.Layouts.Where(l => l.Id != design.Id)) { design },
                    DefaultLayoutId = design.Id,   // so the dialog opens on the designed label
                };

                var items = new List<(ProductSummaryDto, int)>();
                // Names with no search hit are skipped, so the dialog gets zero to three rows:
                // four labels each for oil and soap, twelve for the matchbox.
                foreach (var name in new[] { "Cooking oil", "Bath soap", "Matchbox" })
                {
                    var hit = (await api.ProductsAsync(name, page: 1, pageSize: 1)).Items.FirstOrDefault();
                    if (hit is not null) items.Add((hit, name == "Matchbox" ? 12 : 4));
                }

                // An in-memory printer profile for the dialog, set for TSPL at 203 dpi.
                var printer = new DevicePrintSettings { LabelPrinterName = "TSC TE244 (sample)", LabelLanguage = "tspl", LabelDpi = 203 };
                shell.Dialog = new LabelDialogViewModel(api, items, settings, printer)
                {
                    PackedOn = "05-10-2026",
                };
                await Task.Delay(400);   // previews render
                return true;
            }

            // Not a label key: false lets the caller route it to another handler.
            default:
                return false;
        }
    }
}
