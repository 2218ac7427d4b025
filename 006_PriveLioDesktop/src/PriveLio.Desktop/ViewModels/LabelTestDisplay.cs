namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The result of reading back a test print of a weight/price label: a headline, its tone, the facts
/// read from the label and any problem found.
/// </summary>
public sealed record LabelTest(string Headline, string Tone, IReadOnlyList<LabelFact> Facts, string Problem);

/// <summary>One part of a read label, with its value.</summary>
public sealed record LabelFact(string Label, string Value);
