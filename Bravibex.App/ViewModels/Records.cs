namespace Bravibex.App.ViewModels;

/// <summary>
/// KPI card header with optional delta chip.
/// </summary>
public sealed record KpiCard(
    string IconKey,         // icon key, e.g. "IconCoins"
    string Label,           // "Total spend"
    string Value,           // "$1,235"
    string? Unit,           // a unit after the value, or null
    string? Delta,          // "last 30 days"
    bool DeltaUp = false)
{
    /// <summary>
    /// Only null counts as no unit; an empty or blank Unit string still makes this true, so the
    /// unit slot would show.
    /// </summary>
    public bool HasUnit => Unit is not null;
}

/// <summary>
/// Label chip with a colored dot.
/// </summary>
public sealed record LeanChip(
    string DotBrushKey,
    string Label);
