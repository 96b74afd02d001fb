namespace Bravibex.App.ViewModels;

/// <summary>One labelled proportion row (top-projects share among the top-10, or the
/// busiest-time-of-day breakdown). Formatted strings plus the bar's fraction.</summary>
public sealed record RhythmBar(string Name, string Value, double Fraction, string Tip);
