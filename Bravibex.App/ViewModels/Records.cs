namespace Bravibex.App.ViewModels;

/// <summary>
/// KPI card header with optional delta chip.
/// </summary>
public sealed record KpiCard(
    string IconKey,         // icon key, e.g., "Clock"
    string Label,           // "TIEMPO PROMEDIO"
    string Value,           // "2d 18h"
    string? Unit,           // "por pedido" or null
    string? Delta,          // "↓ 12% vs mes previo"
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
