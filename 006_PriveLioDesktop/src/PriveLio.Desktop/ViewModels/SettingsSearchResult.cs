/*
 * Wraps a settings search entry, passing its Title and Where through unchanged.
 */
using PriveLio.Domain;

namespace PriveLio.Desktop.ViewModels;

public sealed record SettingsSearchResult(SettingsSearchEntry Entry)
{
    public string Title => Entry.Title;
    public string Where => Entry.Where;
}
