using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The owner reads or sets which PCs a person may sign in on. Every PC the account has touched is listed with its rule,
/// and a switch limits the account to the PCs it is allowed on.</summary>
public sealed partial class PersonPcRulesDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Guid _staffId;
    private readonly string _name;
    private int _version;
    private bool _filling;

    public PersonPcRulesDialogViewModel(StoreApi api, Guid staffId, string name)
    {
        _api = api;
        _staffId = staffId;
        _name = name;
        Pcs = new ObservableCollection<PersonPcChoice>();
        RoleLabel = string.Empty;
        _fieldErrors = ErrorBag.Empty;
    }

    public override string Title => $"PCs for {_name}";

    public override double Width => 640;

    /// <summary>The account's name, for the screens behind this dialog.</summary>
    public string Name => _name;

    /// <summary>The PCs the account has touched. Empty until <see cref="LoadAsync"/> fills it.</summary>
    public ObservableCollection<PersonPcChoice> Pcs { get; }

    /// <summary>What the save answered once confirmed: the stored rules.</summary>
    public PersonPcRulesDto? Saved { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private bool _onlyAllowedPcs;

    [ObservableProperty]
    private string _roleLabel;

    [ObservableProperty]
    private ErrorBag _fieldErrors;

    [ObservableProperty]
    private bool _loaded;

    /// <summary>The restriction the account carries, described in words from the switch and every choice. Recounted as the switch
    /// and every choice changes.</summary>
    public string Summary => PersonPcRulesDto.Describe(OnlyAllowedPcs, Pcs.Select(p => p.ToDto(OnlyAllowedPcs)).ToList());

    /// <summary>Whether the account has PCs listed but is allowed on none of them. Recounted with <see cref="Summary"/>.</summary>
    public bool Nowhere => Pcs.Count > 0 && !Pcs.Any(p => p.Allowed);

    /// <summary>Reads the account's rules and fills the choices. Until it has worked the view is not laid out, so a read that fails
    /// leaves a clean message rather than empty switches the owner could mistake for "no rules".</summary>
    public async Task LoadAsync()
    {
        if (await TryAsync(async () => Fill(await _api.PersonPcRulesAsync(_staffId))))
        {
            Loaded = true;
        }
    }

    /// <summary>Lays the rules out: the restriction first, then every PC the account was met on.</summary>
    public void Fill(PersonPcRulesDto rules)
    {
        _filling = true;
        try
        {
            Pcs.Clear();
            var owner = rules.Role == "owner";
            foreach (var pc in rules.Pcs)
            {
                Pcs.Add(new PersonPcChoice(pc, owner, Recount));
            }

            OnlyAllowedPcs = rules.OnlyAllowedPcs;
            RoleLabel = StaffRoles.Label(rules.Role).TrimEnd('s');
            _version = rules.Version;
        }
        finally
        {
            _filling = false;
        }

        Recount();
    }

    partial void OnOnlyAllowedPcsChanged(bool value) => Recount();

    /// <summary>Decides each choice again under the restriction and recomposes the composed lines.</summary>
    private void Recount()
    {
        if (_filling)
        {
            return;
        }

        foreach (var pc in Pcs)
        {
            pc.Allowed = pc.Decide(OnlyAllowedPcs);
        }

        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(Nowhere));
    }

    /// <summary>What the next save sends: every choice, on <see cref="PersonPcChoice.Rule"/>, carrying the version this dialog read.</summary>
    public SavePersonPcRulesRequest Request() => new(
        OnlyAllowedPcs,
        Pcs.Select(p => new PersonPcRuleInput(p.DeviceId, p.Rule)).ToList(),
        _version);

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;
        if (await TryAsync(async () => Saved = await _api.SavePersonPcRulesAsync(_staffId, Request())))
        {
            Complete();
        }
    }

    protected override void OnFieldErrors(ApiException ex) => FieldErrors = ErrorBag.From(ex.Error.Details);
}
