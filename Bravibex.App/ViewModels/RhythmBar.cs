namespace Bravibex.App.ViewModels;

/// <summary>One labelled proportion row (one tool's calls in the tool mix).
/// Formatted strings plus the bar's fraction.</summary>
public sealed record RhythmBar(string Name, string Value, double Fraction, string Tip);
