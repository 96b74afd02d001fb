namespace Bravibex.App.ViewModels;

/// <summary>One headline rhythm KPI card.
/// Pure formatted strings; the view shows Hint / Delta lines only when they're non-empty.</summary>
public sealed record RhythmKpi(
    string Label,
    string Value,
    string Unit,
    string Delta,
    bool DeltaUp,
    IReadOnlyList<SparkBar> Trend,
    string Hint = "",
    string Info = "")
{
    /// <summary>True when the card has a delta to show.</summary>
    public bool HasDelta => Delta.Length > 0;

    /// <summary>True when the card has a hint caption to show.</summary>
    public bool HasHint => Hint.Length > 0;
}
