using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One pattern option for the bill-number composer: what it means and what it
/// prints, together with the settings that produce it.
/// </summary>
public sealed record BillNumberExample(
    string Title, string BillPattern, string ReturnPattern,
    int Digits, string Scope, string Restart, string Sample);

/// <summary>Bill + return side by side for two example counters.</summary>
public sealed record BillNumberPreviewRow(string Counter, string Bill, string Return);

/// <summary>What one bracketed code gives into a number, for the composer key.</summary>
public sealed record BillNumberPartHelp(string Part, string Gives);
