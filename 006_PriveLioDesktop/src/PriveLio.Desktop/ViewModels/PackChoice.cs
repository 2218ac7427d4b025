namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// How the counter describes a pack — "Dozen (12)", "Box of 20".
/// A pack whose name carries its size (<see cref="NameFor"/>) is described once.
/// </summary>
public sealed record PackChoice(string Code, string Name, int Pieces)
{
    public string Label => Code == "DZN" ? "Dozen (12)" : $"{Name} of {Pieces}";

    public static string NameFor(string name, int pieces)
        => name == "Dozen" && pieces == 12 ? name : $"{name} of {pieces}";
}
