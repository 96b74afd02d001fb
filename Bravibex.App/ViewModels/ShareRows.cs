namespace Bravibex.App.ViewModels;

/// <summary>One row of a spend-share list: its name, brush key, dollars, percent, and bar fraction 0..1.</summary>
public sealed record ShareRow(string Name, string BrushKey, string Usd, string Pct, double Bar);

/// <summary>One slice of the token mix: its name, brush key, formatted count, and share 0..1.</summary>
public sealed record TokenTypeSlice(string Name, string BrushKey, string Tokens, double Fraction);

/// <summary>One bar of a KPI card's spark line: its height as a fraction 0..1 and its value as text.</summary>
public sealed record SparkBar(double Fraction, string Label);
