using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One view's design: the kind, the navigation label, and an icon key.
/// </summary>
public sealed record DesignKind(string Kind, string Label, string Icon);
