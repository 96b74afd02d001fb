namespace Bravibex.App.ViewModels;

/// <summary>One bar of the rhythm histogram: its height fraction, whether it is a long
/// one, and its tooltip text.</summary>
public sealed record RhythmHistogramBar(double Fraction, bool IsLong, string Tip);
