using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One staff role tick-box on the pairing screen.</summary>
public sealed partial class PcRoleChoice(string role, bool on, bool locked, Action changed) : ObservableObject
{
    public string Role { get; } = role;
    public string Label { get; } = Contracts.V1.StaffRoles.Label(role);
    /// <summary>Owners can do everything everywhere on their own store.</summary>
    public bool Locked { get; } = locked;
    public bool Enabled => !Locked;

    [ObservableProperty] private bool _on = on || locked;

    partial void OnOnChanged(bool value) => changed();
}

/// <summary>What one paired PC may do. The owner's own PC is fixed; any other PC is
/// chosen in this store's settings.</summary>
public sealed partial class PcAccessRow : ObservableObject
{
    public PcAccessRow(PcAccessDto pc, bool thisPc)
    {
        DeviceId = pc.DeviceId;
        Name = pc.Name;
        IsStorePc = pc.IsStorePc;
        ThisPc = thisPc;
        LastSeen = pc.IsStorePc
            ? "The store server runs here"
            : pc.LastSeenAtUtc is { } seen ? $"Last seen {seen.ToLocalTime():dd-MM-yyyy h:mm tt}" : "Not seen yet";
        _use = Contracts.V1.PcUses.All.Contains(pc.Use) ? pc.Use : "till_and_office";
        Roles = Contracts.V1.StaffRoles.All.Select(r =>
            new PcRoleChoice(r, pc.Roles.Contains(r), pc.IsStorePc && r == "owner",
                () => OnPropertyChanged(nameof(Summary)))).ToList();
    }

    public Guid DeviceId { get; }
    public string Name { get; }
    public bool IsStorePc { get; }
    public bool ThisPc { get; }
    public string LastSeen { get; }
    public IReadOnlyList<PcRoleChoice> Roles { get; }

    /// <summary>One picked use: changing it unpicks the others (a PC is one thing at a time).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UseBoth), nameof(UseTill), nameof(UseOffice), nameof(Summary))]
    private string _use;

    public bool UseBoth
    {
        get => Use == "till_and_office";
        set { if (value) Use = "till_and_office"; }
    }
    public bool UseTill
    {
        get => Use == "till";
        set { if (value) Use = "till"; }
    }
    public bool UseOffice
    {
        get => Use == "office";
        set { if (value) Use = "office"; }
    }

    public string Summary => ToDto().Summary + (IsStorePc ? ". Owners always sign in here with everything they may do." : ".");

    public PcAccessDto ToDto() => new(DeviceId, Name, IsStorePc, Use,
        Roles.Where(r => r.On).Select(r => r.Role).ToList());
    /// <summary>What to save: only this store's setting (an owner's own PC keeps everything).</summary>
    public PcAccessInput ToInput() => new(DeviceId, Use, Roles.Where(r => r.On).Select(r => r.Role).ToList());
}

/// <summary>One dated change to this store's settings, as the settings page lists it.</summary>
public sealed class SettingsHistoryRow(SettingsChangeDto change)
{
    public SettingsChangeDto Change { get; } = change;
    public string When => Change.AtUtc.ToLocalTime().ToString("dd-MM-yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    public string Section => Change.SectionLabel;
    public string Who => Change.StaffName;
    public string What => Change.Label;
    /// <summary>One line per change, in words; an older change without detail says so.</summary>
    public IReadOnlyList<string> Lines => Change.Changes.Count > 0
        ? Change.Changes.Take(12).Select(c => c.Old == null
            ? $"{c.Field}: {Show(c.New)}"
            : $"{c.Field}: {Show(c.Old)} → {Show(c.New)}").ToList()
        : [string.IsNullOrEmpty(Change.Reason) ? "Saved as it was: nothing changed." : Change.Reason!];
    public bool HasLines => Lines.Count > 0;
    private static string Show(string? value) => string.IsNullOrEmpty(value) ? "(none)" : value.Length <= 80 ? value : value[..77] + "…";
}
